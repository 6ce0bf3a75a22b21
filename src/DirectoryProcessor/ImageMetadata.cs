/*
 * Reads property items such as camera make, model or timestamp from an image through
 * System.Drawing and turns each into a string. The FileInfo overload opens and decodes the file,
 * then hands the Image to the Image overload. That overload collects either the requested property
 * ids or every item the image carries, and formats each with propertyToString. Multi-value
 * properties are joined with arraySeperator. Missing or unreadable data shows up as null entries
 * or a null list rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace DirectoryProcessor
{
    public class ImageMetadata
    {
        /// <summary>
        /// Placed between the values of a multi-value property; for example, two Short values 1 and
        /// 2 become "1:2".
        /// </summary>
        static string arraySeperator = ":";

        public enum PropertyId
        {
            EquipMake = 0x010f,
            EquipModel = 0x0110,
            Orientation = 0x0112,
            SoftwareUsed = 0x0131,
            DateTime = 0x0132
        }

        /// <summary>
        /// Mirrors the type codes System.Drawing reports in PropertyItem.Type; propertyToString
        /// chooses how to decode a value by these codes.
        /// </summary>
        private enum PropertyTagType : short
        {
            None = 0,
            Byte = 1,
            ASCII = 2,
            Short = 3,
            Long = 4,
            Rational = 5,
            Undefined = 7,
            SLong = 9,
            SRational = 10
        }

        /// <summary>
        /// Returns null when the file can't be opened or decoded, since every exception is
        /// swallowed; the stream and image are closed either way.
        /// </summary>
        public static List<string> getProperties(FileInfo file, int[] reqiredPropertiesIds, bool validateImageData)
        {
            List<string> properties = null;
            Image image = null;
            FileStream stream = null;
            try
            {
                stream = file.OpenRead();
                // The second argument turns off embedded colour management; the third controls
                // whether image data is validated while loading.
                image = Image.FromStream(stream, false, validateImageData);
                properties = getProperties(image, reqiredPropertiesIds);
            }
            catch
            {
            }
            finally
            {
                // The image is disposed before the stream is closed, because an Image loaded from
                // a stream needs that stream open for its whole lifetime.
                if (image != null)
                {
                    image.Dispose();
                }
                if (stream != null)
                {
                    stream.Close();
                }
            }

            return properties;
        }

        public static List<string> getProperties(Image image, int[] reqiredPropertiesIds)
        {
            List<string> properties = null;

            List<PropertyItem> propertyItems = new List<PropertyItem>();

            if (image != null)
            {
                // populate propertyItems
                if (reqiredPropertiesIds != null)
                {
                    // One entry is added per requested id, in request order, so the output
                    // positions line up with reqiredPropertiesIds.
                    foreach (int propertyId in reqiredPropertiesIds)
                    {
                        PropertyItem pi = null;
                        try
                        {
                            // GetPropertyItem throws when the image lacks the id, so the entry
                            // stays null and propertyToString turns it into a null string. For
                            // example, requesting EquipMake and DateTime from an image carrying
                            // only DateTime gives [null, value].
                            pi = image.GetPropertyItem(propertyId);
                        }
                        catch (Exception)
                        {
                        }
                        propertyItems.Add(pi);
                    }
                }
                else
                {
                    PropertyItem[] pia = image.PropertyItems;
                    propertyItems = new List<PropertyItem>(pia);
                }

                // properties is created only once there is at least one item, so an empty id array
                // or an image with no properties gives null, not an empty list.
                foreach (PropertyItem property in propertyItems)
                {
                    if (properties == null)
                    {
                        properties = new List<string>();
                    }
                    properties.Add(propertyToString(property));
                }
            }

            return properties;
        }

        public static string propertyToString(PropertyItem p)
        {
            string s = null;

            if (p != null)
            {
                byte[] v = p.Value;
                int l = p.Len;
                // The multi-value cases step through Len bytes by the size of one value and read
                // with BitConverter in the machine's byte order.
                switch ((PropertyTagType)p.Type)
                {
                    case PropertyTagType.Byte:
                        // BitConverter.ToString gives hyphen-separated hex pairs; for example,
                        // bytes 0A FF become "0A-FF".
                        s = BitConverter.ToString(v);
                        break;
                    case PropertyTagType.ASCII:
                        ASCIIEncoding encoding = new ASCIIEncoding();
                        // Len counts the trailing terminator byte, so one byte fewer is decoded.
                        s = encoding.GetString(v, 0, l - 1); // don't read the nul terminator
                        break;
                    case PropertyTagType.Short:
                        s = "";
                        // Reads two bytes per value; for example, Len 4 with bytes 01 00 02 00
                        // yields "1:2" on a little-endian machine.
                        for (int i = 0; i < l; i += 2)
                        {
                            s += (s != "" ? arraySeperator : "");
                            s += BitConverter.ToUInt16(v, i);
                        }
                        break;
                    case PropertyTagType.Long:
                        s = "";
                        for (int i = 0; i < l; i += 4)
                        {
                            s += (s != "" ? arraySeperator : "");
                            s += BitConverter.ToUInt32(v, i);
                        }
                        break;
                    case PropertyTagType.Rational:
                        s = "";
                        for (int i = 0; i < l; i += 8)
                        {
                            s += (s != "" ? arraySeperator : "");
                            // Each rational is two unsigned 32-bit values, numerator then
                            // denominator, written out as their double quotient. For example, 72
                            // over 1 gives "72", and a zero denominator gives infinity or NaN from
                            // double division.
                            ulong num = BitConverter.ToUInt32(v, i);
                            ulong den = BitConverter.ToUInt32(v, i + 4);
                            s += ((double)num / (double)den);
                        }
                        break;
                    case PropertyTagType.Undefined:
                        s = BitConverter.ToString(v);
                        break;
                    case PropertyTagType.SLong:
                        s = "";
                        for (int i = 0; i < l; i += 4)
                        {
                            s += (s != "" ? arraySeperator : "");
                            s += BitConverter.ToInt32(v, i);
                        }
                        break;
                    case PropertyTagType.SRational:
                        s = "";
                        for (int i = 0; i < l; i += 8)
                        {
                            s += (s != "" ? arraySeperator : "");
                            // Same as Rational, but the two parts are signed 32-bit values.
                            long num = BitConverter.ToInt32(v, i);
                            long den = BitConverter.ToInt32(v, i + 4);
                            s += ((double)num / (double)den);
                        }
                        break;
                    default:
                        // Any type code not handled by the cases above produces this fixed text
                        // instead of a value.
                        s = "Debug Error: Unknown property type. Exaime this further (ImageMetadata.propertyToString()).";
                        break;
                }
            }

            return s;
        }

        private static string bytesToHexString(byte[] bytes)
        {
            string hex = "";

            if (bytes != null)
            {
                foreach (byte b in bytes)
                {
                    // Prepending each byte's hex puts the last byte first; for example, bytes 12
                    // AB give "0xAB12". Null input returns an empty string without the prefix.
                    hex = b.ToString("X") + hex;
                }

                hex = "0x" + hex;
            }

            return hex;
        }
    }
}
