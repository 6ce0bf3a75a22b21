using System;
using System.IO;
using System.Drawing;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;

namespace ImageImprint
{
    public class GenericImageImprint
    {
        public static string imageHashMd5(FileInfo file)
        {
            using (HashAlgorithm md5 = new MD5CryptoServiceProvider())
            {
                return imageHash(file, md5, true);
            }
        }

        /// <summary>
        /// Hash the actual data of the image. Does not verify that the image is vaild this will depend on whether the image can be opened with the .net image class (for example an image by definition is wrong of the offsets are wrong etc).
        /// </summary>
        /// <param name="file">The file to open.</param>
        /// <param name="hash">The hash algorithm to use.</param>
        /// <returns>The hash of the image as an upper case hexadecimal string (or an error message if thermain things went wrong).</returns>
        public static string imageHash(FileInfo file, HashAlgorithm hash, bool validateImageData)
        {
            // A null stream means the file could not be opened, reported as a message rather than
            // an exception.
            Stream stream = ImageImprintHelpers.openReadStream(file);
            if (stream !=null)
            {
                using (stream)
                {
                    return imageHash(stream, hash, validateImageData);
                }
            }
            return "Unable to load file.";
        }

        /// <summary>
        /// Hash the actual data of the image. Does not verify that the image is vaild this will depend on whether the image can be opened with the .net image class (for example an image by definition is wrong of the offsets are wrong etc).
        /// </summary>
        /// <param name="stream">The stream to open the file from.</param>
        /// <param name="hash">The hash algorithm to use.</param>
        /// <returns>The hash of the image as an upper case hexadecimal string (or an error message if thermain things went wrong).</returns>
        public static string imageHash(Stream stream, HashAlgorithm hash, bool validateImageData)
        {
            Image image = null;
            Bitmap bitmap = null;
            try
            {
                // Converting to a new Bitmap gives a decoded pixel grid, so the hash depends on
                // picture content and not on metadata or file layout.
                image = Image.FromStream(stream, false, validateImageData);
                bitmap = new Bitmap(image);
            }
            catch (Exception)
            {
                if (image != null)
                {
                    image.Dispose();
                }
                // Any failure to load or decode returns a message in place of a hash, so callers
                // see text in that column rather than an exception.
                return "Not a valid image file.";
            }

            try
            {
                if (bitmap != null)
                {
                    Rectangle rectangle = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
                    // Locking as 24bpp RGB makes every source format yield the same 3 bytes per
                    // pixel.
                    BitmapData bitmapData = bitmap.LockBits(rectangle, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

                    //What is bitmap data worth to set the size? For memory use with allocated variable sizes.
                    long totalBitmapDataLength = bitmap.Width * bitmap.Height * 3;
                    byte[] rgbBytes = new byte[totalBitmapDataLength];

                    // Rows are copied one at a time because Stride may include padding past
                    // Width*3; skipping it keeps padding bytes out of the hash.
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        Marshal.Copy(new IntPtr(bitmapData.Scan0.ToInt64() + y * bitmapData.Stride), rgbBytes, y * (bitmap.Width * 3), bitmap.Width * 3);
                    }

                    bitmap.UnlockBits(bitmapData);

                    string hashString = "";
                    byte[] imageHash = hash.ComputeHash(rgbBytes);
                    // The digest becomes uppercase hex with the dashes removed, e.g. "0A1B".
                    hashString = System.BitConverter.ToString(imageHash);
                    hashString = hashString.Replace("-", "");

                    return hashString;
                }
                return "Error converting image into bitmaped data.";
            }
            catch (System.Exception e)
            {
                return "Error: " + e.Message;
            }
            finally
            {
                bitmap.Dispose();
                image.Dispose();
            }
        }
    }
}
