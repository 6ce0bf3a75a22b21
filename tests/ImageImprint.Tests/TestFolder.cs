using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace ImageImprint.Tests
{
    /// <summary>
    /// Gives each test its own temporary folder and the inputs it makes there, and starts the
    /// built program under mono.
    /// </summary>
    public abstract class TestFolder : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "ImageImprintTests", Guid.NewGuid().ToString("N"));

        protected static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImageImprintProgram.exe");

        protected TestFolder()
        {
            Directory.CreateDirectory(Dir);
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }

        protected string PathOf(string relative)
        {
            string path = Path.Combine(Dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        protected string Write(string relative, byte[] data)
        {
            string path = PathOf(relative);
            File.WriteAllBytes(path, data);
            return path;
        }

        protected string WriteText(string relative, string text)
        {
            return Write(relative, System.Text.Encoding.ASCII.GetBytes(text));
        }

        /// <summary>
        /// Saves a small gradient picture, different for each seed, as a JPEG.
        /// </summary>
        protected string WriteJpeg(string relative, int seed = 1)
        {
            string path = PathOf(relative);
            using (Bitmap bitmap = new Bitmap(24, 16))
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        bitmap.SetPixel(x, y, Color.FromArgb((x * 10 + seed * 40) % 256, (y * 15) % 256, (x * y * seed) % 256));
                    }
                }
                bitmap.Save(path, ImageFormat.Jpeg);
            }
            return path;
        }

        /// <summary>
        /// Puts a segment with the given marker and payload right after the SOI.
        /// </summary>
        protected static byte[] WithSegment(byte[] jpeg, byte marker, byte[] payload)
        {
            return jpeg.Take(2).Concat(Segment(marker, payload)).Concat(jpeg.Skip(2)).ToArray();
        }

        protected static byte[] Segment(byte marker, byte[] payload)
        {
            int length = payload.Length + 2;
            return new byte[] { 0xFF, marker, (byte)(length >> 8), (byte)length }.Concat(payload).ToArray();
        }

        /// <summary>
        /// Splits a JPEG into its segments before the first SOS, SOI left out; scan is the rest.
        /// </summary>
        protected static List<byte[]> HeaderSegments(byte[] jpeg, out byte[] scan)
        {
            List<byte[]> segments = new List<byte[]>();
            int i = 2;
            while (jpeg[i + 1] != 0xDA)
            {
                int length = 2 + (jpeg[i + 2] << 8 | jpeg[i + 3]);
                segments.Add(jpeg.Skip(i).Take(length).ToArray());
                i += length;
            }
            scan = jpeg.Skip(i).ToArray();
            return segments;
        }

        protected static string Hex(HashAlgorithm hash, byte[] data)
        {
            return BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "");
        }

        protected static string Md5(string path)
        {
            return Hex(MD5.Create(), File.ReadAllBytes(path));
        }

        /// <summary>
        /// Runs the program in the test folder with -np, standard input closed.
        /// </summary>
        protected string Run(params string[] args)
        {
            return Start("mono", Dir, new[] { Exe, "-np" }.Concat(args).ToArray());
        }

        protected static string Start(string program, string workDir, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a + "\"")));
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = workDir;
            using (Process process = Process.Start(info))
            {
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        protected static string[] Lines(string output)
        {
            return output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// The fields after the path on the output line of that file, or null when it has none.
        /// </summary>
        protected static string[] Fields(string output, string path)
        {
            string line = Lines(output).FirstOrDefault(l => l.StartsWith(path + "\t"));
            return line == null ? null : line.Split('\t').Skip(1).ToArray();
        }
    }
}
