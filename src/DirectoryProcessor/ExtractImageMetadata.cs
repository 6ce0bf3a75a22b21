/*
 * Reads a fixed list of image property values for one file and returns them as a row, one entry
 * per requested property id. The file is loaded with System.Drawing. If loading throws, the row is
 * filled with "Not Image." entries instead. Values come from ImageMetadata.getProperties, with
 * null strings turned into empty strings. The row is then padded so it is never shorter than the
 * requested id list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;

namespace DirectoryProcessor
{
    public class ExtractImageMetadata
    {
        /// <summary>
        /// Property ids handed to ImageMetadata.getProperties; their count also sets the minimum
        /// length of the returned row.
        /// </summary>
        private int[] properties;
        public int[] Properties { get { return properties; } set { properties = value; } }

        public ExtractImageMetadata(int[] props)
        {
            Properties = props;
        }

        /// <summary>
        /// Returns null only when nothing was read and no ids are set. Example: three ids on a file
        /// that can't be loaded give three "Not Image." entries, and two values read for three ids
        /// give those two values plus "".
        /// </summary>
        public List<Object> getMetadata(FileInfo f)
        {
            bool isImage = false;
            List<Object> ret = null;
            Image imageInfo = null;

            // Get Image
            try
            {
                // Any exception while loading, such as a missing file or an unreadable format,
                // leaves isImage false, which selects the "Not Image." padding below.
                imageInfo = Image.FromFile(f.FullName);
                isImage = true;
            }
            catch (Exception)
            {
                // Ignored
            }

            // Error or invalid image
            if (isImage == true)
            {
                try
                {
                    // Get Properties; null when there are none to read
                    List<string> properties = ImageMetadata.getProperties(imageInfo, Properties);

                    // Remove all null strings
                    foreach (string str in properties ?? new List<string>())
                    {
                        if (ret == null)
                        {
                            ret = new List<Object>();
                        }

                        // Can't take null into account
                        if (str == null)
                        {
                            ret.Add("");
                        }
                        else
                        {
                            ret.Add(str);
                        }
                    }
                }
                finally
                {
                    // Cleanup Image
                    imageInfo.Dispose();
                }
            }

            // Make sure all propteries are include
            if (Properties != null && Properties.Length > 0)
            {
                if (ret == null)
                {
                    ret = new List<Object>();
                }

                for (int i = ret.Count; i < Properties.Length; i++)
                {
                    if (isImage == true)
                    {
                        ret.Add("");
                    }
                    else
                    {
                        ret.Add("Not Image.");
                    }
                }
            }

            return ret;
        }    
    }
}
