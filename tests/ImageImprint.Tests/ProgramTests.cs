/*
 * Runs the built ImageImprintProgram.exe under mono, as a user would, and checks what it prints.
 * Run starts it in the test folder with -np and standard input closed. Fields finds the output
 * line that starts with a file's path and a tab, and returns the tab-separated values after it in
 * the order the hash flags were given. Expected values come from hashing the bytes in the test
 * with MD5 or SHA1, or from a second run with other flags, so tests check whether imprints stay
 * equal or change when the file is edited. Two tests start the program through other commands, to
 * get a terminal or to leave out -np.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace ImageImprint.Tests
{
    /// <summary>
    /// The program's jobs, run as a user runs them: the built exe under mono.
    /// </summary>
    public class ProgramTests : TestFolder
    {
        [Fact]
        public void HelpPrintsUsageAndBadValuesStopTheRun()
        {
            foreach (string help in new[] { "-h", "/?", "help" })
            {
                // Each of the three help forms prints the usage text, found here by one of its
                // option lines.
                Assert.Contains("-hash {algorithm}", Run(help));
            }

            string file = WriteText("a.txt", "text");
            string[][] bad =
            {
                new[] { "-d", Dir, "-f", "-hash", "sha256" },
                new[] { "-d", PathOf("missing"), "-f" },
                new[] { "-file", PathOf("missing.txt"), "-f" },
            };
            string[] messages =
            {
                "Hash algorithm specifed is not valid.",
                "Invalid directory to process (not specified or does not exist).",
                "Invalid file to process (not specified or does not exist).",
            };
            // Each bad set prints its own message and the usage, and the existing a.txt never
            // appears, so the run stops before processing anything. sha256 is not an accepted name
            // for -hash.
            for (int i = 0; i < bad.Length; i++)
            {
                string output = Run(bad[i]);
                Assert.Contains(messages[i], output);
                Assert.Contains("Usage:", output);
                Assert.DoesNotContain(file, output);
            }
        }

        [Fact]
        public void LicencePrintsTheLicence()
        {
            Assert.Contains("GNU General Public License", Run("-l"));
            Assert.Contains("GNU General Public License", Run("licence"));
        }

        [Fact]
        public void VersionsArePrinted()
        {
            string output = Run("-qv");
            Assert.Contains("Program Version: ", output);
            Assert.Contains("Latest JPEG Imprint Version: 1.0.0", output);
            // -qv prints the program version and the JPEG imprint version, while -v prints only a
            // placeholder.
            Assert.Contains("Reserved for future use", Run("-v"));
        }

        [Fact]
        public void FolderWalkPrintsEveryFileInPathOrder()
        {
            string[] files = { WriteText("b.txt", "b"), WriteText("a.txt", "a"), WriteText("sub/c.txt", "c") };

            // Paths are printed in full and sorted ordinally across folders: a.txt, b.txt, then
            // sub/c.txt. -nr leaves out sub/c.txt.
            Assert.Equal(files.OrderBy(f => f, System.StringComparer.Ordinal), Lines(Run("-d", Dir)));
            Assert.Equal(new[] { files[1], files[0] }, Lines(Run("-nr", "-d", Dir)));
        }

        [Fact]
        public void SingleFilePrintsJustThatFile()
        {
            WriteText("a.txt", "a");
            string file = WriteText("b.txt", "b");

            // With -file, the other file in the folder is not printed.
            Assert.Equal(new[] { file }, Lines(Run("-file", file)));
        }

        [Fact]
        public void FullHashIsTheFilesMd5OrSha1()
        {
            string file = WriteJpeg("a.jpg");
            byte[] bytes = File.ReadAllBytes(file);

            // The default hash is MD5, printed as uppercase hex with no separators, like Hex.
            // -hash sha1 switches to SHA1.
            Assert.Equal(new[] { Hex(MD5.Create(), bytes) }, Fields(Run("-f"), file));
            Assert.Equal(new[] { Hex(SHA1.Create(), bytes) }, Fields(Run("-hash", "sha1", "-f"), file));
        }

        [Fact]
        public void JpegHashIgnoresMetadataAndReportsBrokenFiles()
        {
            string plain = WriteJpeg("a.jpg");
            byte[] bytes = File.ReadAllBytes(plain);
            // A comment segment (0xFE) and an APP5 segment (0xE5) are inserted after the SOI. With
            // -f -j, the first field is the full-file hash and the second the JPEG hash.
            string withComment = Write("b.jpg", WithSegment(bytes, 0xFE, new byte[] { 1, 2, 3 }));
            string withApp = Write("c.jpg", WithSegment(bytes, 0xE5, new byte[] { 4, 5 }));
            string text = WriteText("d.txt", "not a jpeg");
            byte[] scan;
            HeaderSegments(bytes, out scan);
            // Cutting off everything from the SOS on leaves headers only, which the JPEG hash
            // reports as an error.
            string truncated = Write("e.jpg", bytes.Take(bytes.Length - scan.Length).ToArray());
            // A second, different picture is appended to the first; its own file sits in a
            // subfolder, so -nr keeps it out of the walk.
            string joined = Write("f.jpg", bytes.Concat(File.ReadAllBytes(WriteJpeg("other/g.jpg", 2))).ToArray());

            string output = Run("-nr", "-f", "-j");
            string hash = Fields(output, plain)[1];
            foreach (string file in new[] { withComment, withApp })
            {
                Assert.Equal(hash, Fields(output, file)[1]);
                // Metadata segments change the full-file hash but not the JPEG hash.
                Assert.NotEqual(Fields(output, plain)[0], Fields(output, file)[0]);
            }
            // A file that is not a JPEG gets an empty JPEG field, not an error.
            Assert.Equal("", Fields(output, text)[1]);
            Assert.StartsWith("Error: Invalid Jpeg. Reason: ", Fields(output, truncated)[1]);
            Assert.NotEqual(hash, Fields(output, joined)[1]);
            // With -jffo the appended second picture is ignored, and the hash equals the plain
            // file's.
            Assert.Equal(new[] { hash }, Fields(Run("-jffo", "-file", joined, "-j"), joined));
        }

        [Fact]
        public void SosHashIgnoresMetadataAndDiffersFromJpegHash()
        {
            string plain = WriteJpeg("a.jpg");
            string withComment = Write("b.jpg", WithSegment(File.ReadAllBytes(plain), 0xFE, new byte[] { 1, 2, 3 }));

            string output = Run("-sos", "-j");
            Assert.Equal(Fields(output, plain), Fields(output, withComment));
            // The comment changes neither the -sos nor the -j field, yet for one file the two
            // imprints differ from each other.
            Assert.NotEqual(Fields(output, plain)[0], Fields(output, plain)[1]);
        }

        [Fact]
        public void ImageHashDependsOnlyOnThePixels()
        {
            string jpeg = WriteJpeg("a.jpg");
            string png = PathOf("b.png");
            using (System.Drawing.Bitmap decoded = new System.Drawing.Bitmap(jpeg))
            {
                // Saving the decoded pixels as PNG gives a file with different bytes but the same
                // pixels.
                decoded.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            }
            string text = WriteText("c.txt", "not an image");

            string output = Run("-i");
            Assert.Matches("^[0-9A-F]{32}$", Fields(output, jpeg)[0]);
            Assert.Equal(Fields(output, jpeg), Fields(output, png));
            // -i hashes the decoded pixels, so the JPEG and the PNG match. A non-image gets a
            // message in its field, and adding -nv leaves the hash unchanged.
            Assert.Equal("Not a valid image file.", Fields(output, text)[0]);
            Assert.Equal(Fields(output, jpeg), Fields(Run("-nv", "-i"), jpeg));
        }

        [Fact]
        public void SizeIsTheByteCount()
        {
            string file = WriteText("a.txt", "12345");

            Assert.Equal(new[] { "5" }, Fields(Run("-fs"), file));
        }

        [Fact]
        public void WriteOutSavesEachMinimalJpegUnderItsRelativePath()
        {
            string input = PathOf("in/");
            string jpeg = WriteJpeg("in/sub/a.jpg");
            string text = WriteText("in/b.txt", "text");
            WriteText("in/sub/a.xmp", "sidecar");
            string output = PathOf("out/");

            string run = Run("-d", input, "-w", output, "-sos");
            string written = Path.Combine(output, "sub", "a.jpg");
            Assert.True(File.Exists(Path.Combine(output, "sub", "a.jpg.sos")));
            Assert.Equal(new[] { "sub" }, Directory.GetFileSystemEntries(output).Select(Path.GetFileName));
            // The written a.jpg has a full MD5 equal to the -sos field of its source, so the SOS
            // imprint is the MD5 of the minimal JPEG that -w saves. A .sos file is written beside
            // it, and b.txt does not reach the output folder's top level.
            Assert.Equal(Fields(run, jpeg)[0], Fields(Run("-file", written, "-f"), written)[0]);

            // With -J and -w, the source line has just one field.
            Assert.Single(Fields(Run("-d", input, "-J", "-w", output), jpeg));
            // Using the test folder as input is refused, because out/ lies inside it.
            Assert.Contains("The input directory must not contain or be the same as the writeout directory.", Run("-d", Dir, "-w", output));
        }

        [Fact]
        public void LogAppendsQuotedLinesAndConsoleShowsStatus()
        {
            string file = WriteText("in/a.txt", "a");
            string log = PathOf("log.csv");
            // script runs the command in a pseudo-terminal with a 120-column width so the console
            // status appears. -np is passed here because Start does not add it.
            string command = "stty cols 120; mono '" + Exe + "' -np -d '" + PathOf("in/") + "' -s '" + log + "' -f";

            string console = Start("script", Dir, "-qec", command, "/dev/null");
            // A second identical run shows that the log is appended to rather than rewritten.
            Start("script", Dir, "-qec", command, "/dev/null");

            Assert.Contains("SPF: ", console);
            Assert.Contains(file, console);
            string line = "\"" + file + "\",\"" + Md5(file) + "\"";
            // Log lines quote each field and separate them with commas: the path, then the MD5.
            Assert.Equal(new[] { line, line }, File.ReadAllLines(log));
        }

        [Fact]
        public void DebugChecksTheMinimalJpeg()
        {
            string jpeg = WriteJpeg("a.jpg");
            string text = WriteText("b.txt", "text");

            string output = Run("-debug");
            // -debug prints a success note for a JPEG and a note that no hash was made for other
            // files.
            Assert.Equal(new[] { "Debug: Sucess" }, Fields(output, jpeg));
            Assert.Equal(new[] { "Debug: No hash generated." }, Fields(output, text));
        }

        [Fact]
        public void NoArgumentsHashesTheWorkingFolderFourWays()
        {
            string jpeg = WriteJpeg("a.jpg");

            // Started without arguments, and so without -np, in the folder that holds the JPEG.
            string output = Start("mono", Dir, Exe);
            string[] expected = Fields(Run("-f", "-j", "-sos", "-i"), jpeg);
            Assert.Equal(4, expected.Length);
            Assert.Equal(expected, Fields(output, jpeg));
            // The no-argument run gives the same four fields as -f -j -sos -i and ends with the
            // exit prompt.
            Assert.EndsWith("Press Any Key To Exit.", output);
        }
    }
}
