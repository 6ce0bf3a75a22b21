/*
 * Writes rows of objects as delimited text lines, by default CSV-style with quoted fields, comma
 * separators and CRLF line ends. Instance properties hold the format settings and the target
 * streams, which are opened on the console when the object is created. writeOutput and
 * writeAllOutput pass these settings to the static writeOutputCustom and writeAllOutputCustom
 * methods, which can also be called directly with any settings. compositLine turns each row into
 * one string, using encapsulateText for each field and recursing into nested lists, and the line
 * is then written with the item separator and flushed.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DirectoryProcessor
{
    public class StandardOutput
    {
        /// <summary>
        /// Console output stream opened with the object; writeOutput and writeAllOutput write to
        /// it, and setting it to null makes those calls write nothing.
        /// </summary>
        private Stream standardOutputStream = Console.OpenStandardOutput();
        public Stream StandardOutputStream { get { return standardOutputStream; } set { standardOutputStream = value; } }

        /// <summary>
        /// Console error stream opened with the object; no method in this class writes to it.
        /// </summary>
        private Stream standardErrorStream = Console.OpenStandardError();
        public Stream StandardErrorStream { get { return standardErrorStream; } set { standardErrorStream = value; } }

        // Defaults
        private const bool defaultOutputUnwrapLists = true;
        public const bool DefaultSkipOutputNonStringObjects = false;
        public const EncapsulationMethod DefaultEncapsulation = EncapsulationMethod.EncapsulateQuotes;
        public const String DefaultFieldSeperator = ",";
        public const String DefaultItemSeperator = "\r\n";

        /// <summary>
        /// When true, a nested List&lt;Object&gt; inside a row is written as further fields of the
        /// same line.
        /// </summary>
        private bool outputUnwrapLists = defaultOutputUnwrapLists;
        public bool OutputUnwrapLists { get { return outputUnwrapLists; } set { outputUnwrapLists = value; } }

        /// <summary>
        /// When true, non-string elements are written as their ToString text; when false, the first
        /// non-string element ends the line.
        /// </summary>
        private bool skipOutputNonStringObjects = DefaultSkipOutputNonStringObjects;
        public bool SkipOutputNonStringObjects { get { return skipOutputNonStringObjects; } set { skipOutputNonStringObjects = value; } }

        private EncapsulationMethod encapsulation = DefaultEncapsulation;
        public EncapsulationMethod Encapsulation { get { return encapsulation; } set { encapsulation = value; } }

        private String fieldSeperator = DefaultFieldSeperator;
        public String FieldSeperator { get { return fieldSeperator; } set { fieldSeperator = value; } }

        private String itemSeperator = DefaultItemSeperator;
        public String ItemSeperator { get { return itemSeperator; } set { itemSeperator = value; } }

        public enum EncapsulationMethod { EncapsulateNone, EncapsulateQuotes }

        public void writeOutput(List<Object> data)
        {
            writeOutputCustom(data, StandardOutputStream, OutputUnwrapLists, SkipOutputNonStringObjects, Encapsulation, FieldSeperator, ItemSeperator);
        }

        public void writeAllOutput(List<List<Object>> fileData)
        {
            writeAllOutputCustom(fileData, StandardOutputStream, OutputUnwrapLists, SkipOutputNonStringObjects, Encapsulation, FieldSeperator, ItemSeperator);
        }

        /// <summary>
        /// Quotes mode doubles every embedded quote and wraps the value, so He said "hi" becomes
        /// "He said ""hi""". A null value gives two quote characters in quotes mode and null in
        /// none mode; an unknown method gives an empty string.
        /// </summary>
        public static String encapsulateText(EncapsulationMethod method, String data)
        {
            String ret = "";

            switch (method)
            {
                case EncapsulationMethod.EncapsulateNone: ret = data; break;

                case EncapsulationMethod.EncapsulateQuotes:
                    ret = data;
                    if (ret != null)
                    {
                        ret = ret.Replace("\"", "\"\"");
                    }
                    ret = "\"" + ret + "\"";
                    break;

                default: ret = "";  break;
            }

            return ret;
        }

        /// <summary>
        /// Null elements are skipped without adding a separator, nested lists are flattened
        /// recursively with the same separator, and the loop stops at the first element that is
        /// neither a string nor an unwrapped list unless skipNonStringObjects is true. Example with
        /// "," and quotes: ["a", null, ["b","c"], 5] gives "a","b","c" when skipNonStringObjects is
        /// false and "a","b","c","5" when it is true.
        /// </summary>
        public static String compositLine(List<Object> data, bool unwrapLists, bool skipNonStringObjects, EncapsulationMethod encapsulation, String fieldSeperator)
        {
            bool isFirstElement = true;
            String buffer = "";

            if (data != null)
            {
                foreach (Object o in data)
                {
                    if (o != null)
                    {
                        // Check for end
                        if (!((o is List<Object> && unwrapLists != false) ||
                            o is String ||
                            skipNonStringObjects != false))
                        {
                            break;
                        }

                        // write seperator
                        if (isFirstElement == true)
                        {
                            isFirstElement = false;
                        }
                        else
                        {
                            buffer += fieldSeperator;
                        }

                        // An empty nested list still costs a separator, so ["a", [], "b"] gives
                        // "a",,"b".
                        if (o is List<Object> && unwrapLists != false)
                        {
                            buffer += compositLine((List<Object>)o, unwrapLists, skipNonStringObjects, encapsulation, fieldSeperator);
                        }
                        else
                        {
                            buffer += encapsulateText(encapsulation, o.ToString());
                        }
                    }
                }
            }

            return buffer;
        }

        /// <summary>
        /// Wraps the stream in a new StreamWriter on every call; the TextWriter overload flushes
        /// it, and the writer is not disposed, so the stream stays open.
        /// </summary>
        public static void writeOutputCustom(List<Object> data, Stream output, bool unwrapLists, bool skipNonStringObjects, EncapsulationMethod encapsulation, String fieldSeperator, String itemSeperator)
        {
            if (output != null)
            {
                TextWriter tw = new StreamWriter(output);

                writeOutputCustom(data, tw, unwrapLists, skipNonStringObjects, encapsulation, fieldSeperator, itemSeperator);
            }
        }

        /// <summary>
        /// Writes nothing when the row or the writer is null; otherwise it writes one composed line
        /// plus the item separator and flushes at once.
        /// </summary>
        public static void writeOutputCustom(List<Object> data, TextWriter output, bool unwrapLists, bool skipNonStringObjects, EncapsulationMethod encapsulation, String fieldSeperator, String itemSeperator)
        {
            if (data != null && output != null)
            {
                String buffer = compositLine(data, unwrapLists, skipNonStringObjects, encapsulation, fieldSeperator);

                output.Write(buffer + itemSeperator);
                output.Flush();
            }
        }

        public static void writeAllOutputCustom(List<List<Object>> data, Stream output, bool unwrapLists, bool skipNonStringObjects, EncapsulationMethod encapsulation, String fieldSeperator, String itemSeperator)
        {
            if (output != null)
            {
                TextWriter tw = new StreamWriter(output);

                writeAllOutputCustom(data, tw, unwrapLists, skipNonStringObjects, encapsulation, fieldSeperator, itemSeperator);
            }
        }

        /// <summary>
        /// Writes one line per inner list, in order; a null inner list writes nothing, not even the
        /// item separator.
        /// </summary>
        public static void writeAllOutputCustom(List<List<Object>> data, TextWriter output, bool unwrapLists, bool skipNonStringObjects, EncapsulationMethod encapsulation, String fieldSeperator, String itemSeperator)
        {
            if (data != null && output != null)
            {
                foreach (List<Object> d in data)
                {
                    writeOutputCustom(d, output, unwrapLists, skipNonStringObjects, encapsulation, fieldSeperator, itemSeperator);
                }
            }
        }
    }
}
