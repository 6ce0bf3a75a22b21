/*
 * Opens a file for reading and returns the stream, or null if opening fails for any reason; the
 * caller must close it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using DirectoryProcessor;

namespace ImageImprint
{
    public class ImageImprintHelpers
    {
        public static Stream openReadStream(FileInfo file)
        {
            Stream stream = null;
            try
            {
                stream = file.OpenRead();
            }
            catch (Exception)
            {
            }
            return stream;
        }
    }
}
