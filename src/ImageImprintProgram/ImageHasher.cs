/*
 * Computes hash strings for image files with a settable HashAlgorithm that defaults to MD5. It
 * offers a whole-file hash, a JPEG hash over the image data or only its scan data, and a generic
 * image hash, each delegated to a helper class. For the JPEG hashes it can also hand the helper an
 * output stream for a file under OutputDirectory, keeping each file's path relative to
 * BaseDirectory. Settings are read on each call, so changing a property affects only later hashes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using DirectoryProcessor;
using ImageImprint;

namespace ImageImprintProgram
{
    class ImageHasher
    {
        /// <summary>
        /// Copied from the JPEG helper when the object is created.
        /// </summary>
        string jpegHashVersion = JpegImageImprint_V_1_0_0.JpegHashVersion;
        public string JpegHashVersion
        {
            get
            {
                return this.jpegHashVersion;
            }
        }

        /// <summary>
        /// Setting HashAlgorithm to null makes each hash method that checks it return an empty
        /// string.
        /// </summary>
        HashAlgorithm hashAlgorithm = new MD5CryptoServiceProvider();

        public HashAlgorithm HashAlgorithm
        {
            set
            {
                this.hashAlgorithm = value;
            }
            get
            {
                return this.hashAlgorithm;
            }
        }

        /// <summary>
        /// Passed negated to the JPEG helper, so false here sets that helper's flag to true.
        /// </summary>
        private bool multiFrame = true;
        public bool MultiFrame
        {
            set
            {
                this.multiFrame = value;
            }
            get
            {
                return this.multiFrame;
            }
        }

        private bool verifyImage = true;
        public bool VerifyImage
        {
            set
            {
                this.verifyImage = value;
            }
            get
            {
                return this.verifyImage;
            }
        }

        private string baseDirectory = "";
        /// <summary>
        /// Only works on full base directory, but will create a match with the full file path automatically stripping this out
        /// </summary>
        public string BaseDirectory
        {
            set
            {
                this.baseDirectory = value;
            }
            get
            {
                return this.baseDirectory;
            }
        }

        private string outputDirectory = "";
        public string OutputDirectory
        {
            set
            {
                this.outputDirectory = value;
            }
            get
            {
                return this.outputDirectory;
            }
        }

        #region Hashing Functions

        public string fileHash(FileInfo info)
        {
            string result = "";

            if (this.HashAlgorithm != null)
            {
                result = StandardAttributes.hash(info, this.HashAlgorithm);
            }

            return result;
        }

        public string jpegImageHash(FileInfo info)
        {
            return this.jpegImageHash(info, false);
        }

        public string jpegSosImageHash(FileInfo info)
        {
            return this.jpegImageHash(info, true);
        }

        private string jpegImageHash(FileInfo info, bool useSosOnly)
        {
            string result = "";

            string outputPath = "";
            string outputFile = "";
            Stream inputStream = null;
            Stream outputStream = null;

            // decode output directory
            // strip directory path to create relative path if able
            if (this.BaseDirectory != null && this.OutputDirectory != "")
            {
                // An output file is opened only when BaseDirectory is not null and OutputDirectory
                // is non-empty. For example, BaseDirectory C:\photos, file C:\photos\trip\a.jpg
                // and OutputDirectory D:\out leave \trip\a.jpg, which is trimmed to trip\a.jpg, so
                // output goes to D:\out\trip\a.jpg.
                string infoPath = Path.GetFullPath(info.FullName);
                if (this.BaseDirectory != "" && infoPath.StartsWith(this.BaseDirectory, StringComparison.CurrentCultureIgnoreCase))
                {
                    outputFile = infoPath.Remove(0, this.BaseDirectory.Length);
                    outputFile = outputFile.Trim(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
                    outputPath = Path.Combine(this.OutputDirectory, outputFile);
                }
                else
                {
                    // A file outside BaseDirectory, or any file when BaseDirectory is empty, goes
                    // straight into OutputDirectory under its bare name.
                    outputPath = Path.Combine(this.OutputDirectory, Path.GetFileName(infoPath));
                }

                if (outputPath != "")
                {
                    if (useSosOnly)
                    {
                        // Adding ".sos" to the whole name keeps scan-only output apart from full
                        // image output of the same file, and from files differing only in extension.
                        outputPath = outputPath + ".sos";
                    }
                }

                // create output stream
                if ( outputPath != "" )
                {
                    try
                    {
                        // ensure directory is created
                        if (!Directory.Exists(Path.GetDirectoryName(outputPath)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
                        }

                        // if created, attempt
                        if (Directory.Exists(Path.GetDirectoryName(outputPath)))
                        {
                            FileInfo outputInfo = new FileInfo(outputPath);
                            // FileMode.Create truncates an existing file of that name. Any failure
                            // creating the directory or file is swallowed, and hashing goes ahead
                            // with no output stream.
                            outputStream = outputInfo.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.None);                            
                        }
                    }
                    catch
                    {
                    }
                }
            }
            
            // perform hash
            if (this.HashAlgorithm != null)
            {
                inputStream = ImageImprintHelpers.openReadStream(info);
                if (inputStream != null)
                {
                    // With no readable input, the result stays an empty string.
                    result = JpegImageImprint_V_1_0_0.jpegImageHash(inputStream, this.HashAlgorithm, outputStream, !this.multiFrame, useSosOnly);
                    inputStream.Close();
                }
            }

            if (outputStream != null)
            {
                // cleanup
                try
                {
                    // Length is read before Close because it cannot be read from a closed stream.
                    // An output that received no bytes is deleted, which also removes the file
                    // created when HashAlgorithm is null.
                    long outputLength = outputStream.Length;
                    outputStream.Close();

                    // remove empty files on close
                    if (outputLength == 0 && File.Exists(outputPath))
                    {
                        File.Delete(outputPath);
                    }
                }
                catch
                {
                }
            }

            return result;
        }

        public string debugJpegImageHash(FileInfo info)
        {
            // Uses neither HashAlgorithm nor the output settings.
            return JpegImageImprint_V_1_0_0.debugMinimalJpeg(info);
        }

        public string imageHash(FileInfo info)
        {
            string result = "";

            if (this.HashAlgorithm != null)
            {
                // VerifyImage is passed straight through to GenericImageImprint.
                result = GenericImageImprint.imageHash(info, this.HashAlgorithm, this.VerifyImage);
            }

            return result;
        }

        #endregion Hashing Functions
    }
}
