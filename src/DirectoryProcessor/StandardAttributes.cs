/*
 * Static helpers that each read one property of a file or directory, or derive a value from its
 * name or content, and return it as a string or a typed value for output. The AsString variants
 * use the default ToString, so dates follow the current culture. The hash helper turns any failure
 * to read the content into a text message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO;

namespace DirectoryProcessor
{
    /// <summary>
    /// Just some very basic functions for getting the standard attributes off the file system and clumping into a string, useful for output. Testing functionality and good for use in the CSV example.
    /// </summary>
    public class StandardAttributes
    {
        public static string fullPath(FileSystemInfo info)
        {
            return info.FullName;
        }

        public static string filename(FileSystemInfo info)
        {
            return info.Name;
        }


        public static string filenameSerial(FileSystemInfo info)
        {
            // Removes every letter and keeps digits, punctuation and spaces, so IMG_0042.jpg gives
            // _0042. The index only moves on when nothing was removed, because Remove shifts the
            // next character into position i.
            string v = Path.GetFileNameWithoutExtension(info.Name);
            int i=0;
            while (i<v.Length){
                if(Char.IsLetter(v,i)){
                    v = v.Remove(i,1);
                }else{
                    i++;
                }
            }
            return v;
        }

        public static string filenameSerialDigits(FileSystemInfo info)
        {
            // Keeps only digits, so IMG_0042.jpg gives 0042 and a name with no digits gives an
            // empty string.
            string v = Path.GetFileNameWithoutExtension(info.Name);
            int i = 0;
            while (i < v.Length)
            {
                if (!Char.IsDigit(v, i))
                {
                    v = v.Remove(i, 1);
                }
                else
                {
                    i++;
                }
            }
            return v;
        }


        public static string immediateDirectory(FileSystemInfo info)
        {
            // Returns the name of the folder that holds the entry. For a root path GetParent
            // returns null, and reading Name then throws.
            return Directory.GetParent(info.FullName).Name;
        }

        public static string extension(FileSystemInfo info)
        {
            return info.Extension;
        }

        public static string sizeAsString(FileInfo info)
        {
            return info.Length.ToString();
        }

        public static long size(FileInfo info)
        {
            return info.Length;
        }

        public static string creationTimeUtcAsString(FileSystemInfo info)
        {
            return info.CreationTimeUtc.ToString();
        }

        public static DateTime creationTimeUtc(FileSystemInfo info)
        {
            return info.CreationTimeUtc;
        }

        public static string creationTimeAsString(FileSystemInfo info)
        {
            return info.CreationTime.ToString();
        }

        public static DateTime creationTime(FileSystemInfo info)
        {
            return info.CreationTime;
        }

        public static string lastWriteTimeUtcAsString(FileSystemInfo info)
        {
            return info.LastWriteTimeUtc.ToString();
        }

        public static DateTime lastWriteTimeUtc(FileSystemInfo info)
        {
            return info.LastWriteTimeUtc;
        }

        public static string lastWriteTimeAsString(FileSystemInfo info)
        {
            return info.LastWriteTime.ToString();
        }

        public static DateTime lastWriteTime(FileSystemInfo info)
        {
            return info.LastWriteTime;
        }

        public static string md5(FileInfo info)
        {
            return hash(info, new MD5CryptoServiceProvider());
        }

        /// <summary>
        /// Returns upper-case hex with BitConverter's dashes stripped, so bytes 0A FF become 0AFF.
        /// It returns an empty string when hasher is null, and the text Error Generating Hash when
        /// opening or reading the file throws.
        /// </summary>
        public static string hash(FileInfo info, HashAlgorithm hasher)
        {
            string hash = "";
            try
            {
                if (hasher != null)
                {
                    using (FileStream fs = info.OpenRead())
                    {
                        byte[] hashBuffer = hasher.ComputeHash(fs);
                        hash = System.BitConverter.ToString(hashBuffer);
                        hash = hash.Replace("-", "");
                    }
                }
            }
            catch (Exception)
            {
                hash = "Error Generating Hash";
            }
            return hash;
        }
    }

}
