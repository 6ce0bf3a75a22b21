/*
 * Fingerprints a JPEG by rebuilding a reduced copy that keeps only the segments defining the
 * picture, then hashing those bytes, so skipped segments such as metadata do not change the
 * result. jpegImageHash makes the input seekable, runs generateMinimalJPEG into an output stream,
 * and returns the hash as hex or an "Error: " message. generateMinimalJPEG walks the input one
 * segment at a time. parseJpegSegment finds the marker at the current position and its full length
 * without moving the stream, and each case must consume exactly that length so the next call lands
 * on the following marker. Quantization, Huffman and restart-interval segments are buffered,
 * merged, sorted into a fixed order and written just before the next SOF or SOS.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace ImageImprint
{
    public class JpegImageImprint_V_1_0_0
    {
        /// <summary>
        /// Version string of this hashing scheme; the 1.0.1 subclass hides it with its own value.
        /// </summary>
        public static string JpegHashVersion
        {
            get { return "1.0.0"; }
        }

        /// <summary>
        /// Self-check that returns a "Debug: " status string. It hashes the file while capturing
        /// the reduced JPEG, then re-hashes that reduced copy and requires the same hash, so
        /// reducing its own output must change nothing. It then requires
        /// GenericImageImprint.imageHash to give the same value for the original stream and the
        /// reduced copy. One MD5 instance serves every hash call.
        /// </summary>
        public static String debugMinimalJpeg(FileInfo file)
        {
            MD5CryptoServiceProvider md5Provider = new MD5CryptoServiceProvider();
            Stream fileStream = ImageImprintHelpers.openReadStream(file);
            MemoryStream memStream = new MemoryStream();

            if (fileStream == null)
            {
                return "Debug: Unable to open file.";
            }

            // Parsing starts at the current position, so the stream is rewound before the first
            // pass.
            fileStream.Seek(0, SeekOrigin.Begin);

            string hashOfFile = JpegImageImprint_V_1_0_0.jpegImageHash(fileStream, md5Provider, memStream, false, false);
            
            if (hashOfFile == "" || memStream.Length <= 0)
            {
                fileStream.Close();
                return "Debug: No hash generated.";
            }

            // The first pass left memStream at its end; rewinding makes the second pass start at
            // its SOI.
            memStream.Seek(0, SeekOrigin.Begin);

            string hashOfMem = JpegImageImprint_V_1_0_0.jpegImageHash(memStream, md5Provider, null, false, false);

            if (hashOfFile != hashOfMem)
            {
                fileStream.Close();
                return "Debug: Fail - Hash rerun fail.";
            }

            string imageHashOfFile = GenericImageImprint.imageHash(fileStream, md5Provider, false);
            fileStream.Close();

            // The second pass moved memStream's position, so it is rewound again.
            memStream.Seek(0, SeekOrigin.Begin);

            string imageHashOfMem = GenericImageImprint.imageHash(memStream, md5Provider, false);

            GC.Collect();

            if (imageHashOfMem != imageHashOfFile)
            {
                return "Debug: Fail - Image different.";
            }

            return "Debug: Sucess";
        }

        /// <summary>
        /// Hashes the reduced JPEG with a new MD5 instance, later images in the file included, and
        /// disposes the stream afterwards. Returns the hex hash, an "Error: " message, an empty
        /// string when nothing was produced, or "Unable to load file." when the file can't be
        /// opened.
        /// </summary>
        public static string jpegImageHashMd5(FileInfo file)
        {
            Stream fileStream = ImageImprintHelpers.openReadStream(file);
            if (fileStream != null)
            {
                using (fileStream)
                {
                    return jpegImageHash(fileStream, new MD5CryptoServiceProvider(), null, false, false);
                }
            }
            return "Unable to load file.";
        }

        /// <summary>
        /// Same as jpegImageHashMd5, but with useSosOnly only the scan segments reach the hash,
        /// each header with its entropy-coded data; SOI, EOI, tables and frame headers are left
        /// out.
        /// </summary>
        public static string jpegSosImageHashMd5(FileInfo file)
        {
            Stream fileStream = ImageImprintHelpers.openReadStream(file);
            if (fileStream != null)
            {
                using (fileStream)
                {
                    return jpegImageHash(fileStream, new MD5CryptoServiceProvider(), null, false, true);
                }
            }
            return "Unable to load file.";
        }

        /// <summary>
        /// Returns the hash of the reduced JPEG as uppercase hex without dashes, so bytes 0A FF
        /// give "0AFF". Parser errors come back as "Error: Invalid Jpeg. Reason: ..." and
        /// exceptions as "Error: " plus their message. An input that yields no output and no error,
        /// such as one not starting with a marker, returns "". With firstImageOnly the parse stops
        /// at the first EOI; otherwise later images are appended to the same output.
        /// </summary>
        public static string jpegImageHash(Stream streamIn, HashAlgorithm hash, Stream streamOut, bool firstImageOnly, bool useSosOnly)
        {
            string hashResult = "";

            // Without a caller stream, the reduced JPEG goes to a private MemoryStream that is
            // only hashed; debugMinimalJpeg passes its own stream so it can read the bytes back.
            if (streamOut == null)
            {
                streamOut = new MemoryStream();
            }

            try
            {
                // Parsing seeks back and forth, so a stream that can't seek is first copied into
                // memory.
                streamIn = createSeekableReadStream(streamIn);

                if (streamIn != null)
                {
                    string error = generateMinimalJPEG(streamIn, streamOut, firstImageOnly, useSosOnly);

                    if (error == "")
                    {
                        if (streamOut.Length > 0)
                        {
                            streamOut.Seek(0, SeekOrigin.Begin);

                            byte[] hashValue = hash.ComputeHash(streamOut);
                            hashResult = BitConverter.ToString(hashValue);
                            hashResult = hashResult.Replace("-", "");

                            return hashResult;
                        }
                    }
                    else
                    {
                        return "Error: " + error;
                    }
                }
                else
                {
                    return "Error: Unable to read file.";
                }
            }
            catch (Exception e)
            {
                return "Error: " + e.Message;
            }

            return "";
        }

        /// <summary>
        /// Selects the table-length rule in orderDxt; the values equal the marker bytes of the two
        /// table segments.
        /// </summary>
        private enum DxtTableType
        { 
            DHT = 0xc4,
            DQT = 0xdb
        }

        /// <summary>
        /// Second byte of a JPEG marker, the one following 0xFF, as assigned by the JPEG standard.
        /// </summary>
        private enum JPEGMarker : byte
        {
            // Frame Markers
            SOF0 = 0xC0,       // Start of Frame 0
            SOF1 = 0xC1,       // Start of Frame 1
            SOF2 = 0xC2,       // Start of Frame 2
            SOF3 = 0xC3,       // Start of Frame 3
            SOF5 = 0xC5,       // Start of Frame 5
            SOF6 = 0xC6,       // Start of Frame 6
            SOF7 = 0xC7,       // Start of Frame 7
            JPGEXT = 0xC8,       // Jpeg Extension Frame
            SOF9 = 0xC9,       // Start of Frame 9
            SOF10 = 0xCA,       // Start of Frame 10
            SOF11 = 0xCB,       // Start of Frame 11
            SOF13 = 0xCD,       // Start of Frame 13
            SOF14 = 0xCE,       // Start of Frame 14
            SOF15 = 0xCF,       // Start of Frame 15
            
            // Marker Types
            DHT = 0xC4,       // Define Huffman Table
            DAC = 0xCC,       // Define Arythmetic coding conditioning

            RST0 = 0xD0,       // ReSTart Wih Modulo 8 Remainders (0 - 7)
            RST1 = 0xD1,
            RST2 = 0xD2,
            RST3 = 0xD3,
            RST4 = 0xD4,
            RST5 = 0xD5,
            RST6 = 0xD6,
            RST7 = 0xD7,

            SOI = 0xD8,       // Start of Image
            EOI = 0xD9,       // End of Image
            SOS = 0xDA,       // Start of Scan
            DQT = 0xDB,       // Define Quantization Tables
            DNL = 0xDC,       // Define Number of Lines
            DRI = 0xDD,       // Define Restart Interval
            
        }

        /// <summary>
        /// Copies the picture-defining segments of streamIn to streamOut and returns "" on success,
        /// or an "Invalid Jpeg. Reason: " message listing every problem found. The loop ends on an
        /// error, on the first EOI when firstImageOnly is set, or when the bytes at the current
        /// position are not a marker. In useSosOnly mode only SOS segments are written.
        /// </summary>
        private static string generateMinimalJPEG(Stream streamIn, Stream streamOut, bool firstImageOnly, bool useSosOnly)
        {
            // Setup Return things
            byte[] pictureStartMarker = { 0xFF, 0xD8 };
            byte[] pictureEndMarker = { 0xFF, 0xD9 };
            String error = "";

            // Track States
            bool hasSoiMarker = false;
            bool hasSofMarker = false;
            bool eoiFound = false;
            bool wroteSoi = false;
            bool wroteEoi = false;
            
            // Misc values
            byte[] dataDQT = null;
            byte[] dataDHT = null;
            byte[] dataDRI = null;

            // Check that the JPEG provided is valid
            bool sosProcessed = false;
            bool sofProcessed = false;

            bool dhtProcessed = false;
            bool dqtProcessed = false;

            // Read variables
            byte marker = 0;
            long segmentLength = 0;

            // Parse until there is an error
            while (error == "" && (!eoiFound || !firstImageOnly) && parseJpegSegment(streamIn, out marker, out segmentLength))
            {
                // Check that the first marker given is an SOI
                if (hasSoiMarker == false && marker != (byte)JPEGMarker.SOI)
                {
                    error += "Found a segment marker but no SOI marker.";
                }
                else
                {
                    switch (marker)
                    {
                        case (byte)JPEGMarker.SOI:   // Start of Image
                            if (hasSoiMarker == false)
                            {
                                wroteSoi = true;
                                hasSoiMarker = true;

                                if (!useSosOnly)
                                {
                                    writeSegmentToStream(streamOut, pictureStartMarker);
                                }
                            }
                            else
                            {
                                error += "Multiple nested SOI markers found.";
                            }

                            readJpegSegment(streamIn, null, segmentLength, 0);
                            break;

                        case (byte)JPEGMarker.EOI:   // End of Image
                            readJpegSegment(streamIn, null, segmentLength, 0);

                            if (hasSoiMarker == true)
                            {
                                if (!useSosOnly)
                                {
                                    writeSegmentToStream(streamOut, pictureEndMarker);
                                }
                                wroteEoi = true;

                                if (!firstImageOnly)
                                {
                                    // Skips whatever follows the EOI up to the next SOI or the end
                                    // of the stream, so trailing bytes are not parsed as segments.
                                    seekToSOI(streamIn);
                                }
                            }

                            // Reset so that a following image must bring its own SOI and SOF.
                            hasSoiMarker = false;
                            hasSofMarker = false;

                            eoiFound = true;

                            break;

                        case (byte)JPEGMarker.DQT:   // Define Quantization Tables
                            // A table counts, and is kept, only when it appears inside an image;
                            // copyMiscSegment skips it otherwise.
                            dqtProcessed |= hasSoiMarker;
                            error += copyMiscSegment(streamIn, ref dataDQT, segmentLength, hasSoiMarker, true);
                            break;

                        case (byte)JPEGMarker.DHT:   // Define Huffman Table
                            dhtProcessed |= hasSoiMarker;
                            error += copyMiscSegment(streamIn, ref dataDHT, segmentLength, hasSoiMarker, true);
                            break;

                        case (byte)JPEGMarker.DRI:   // Define Restart Interval
                            // Restart intervals are not merged: a later DRI replaces the buffered
                            // one. The return value is ignored because copyMiscSegment always
                            // returns "".
                            copyMiscSegment(streamIn, ref dataDRI, segmentLength, hasSoiMarker, false);
                            break;

                        // Baseline (SOF0) and progressive (SOF2) frames are the only frame types
                        // accepted.
                        case (byte)JPEGMarker.SOF0:
                        case (byte)JPEGMarker.SOF2:
                            if (hasSoiMarker && !hasSofMarker)
                            {
                                // So far so good
                                hasSofMarker = true;
                                sofProcessed = true;

                                if (!useSosOnly)
                                {
                                    // Tables seen so far go ahead of the frame header in the order
                                    // DQT, DHT, DRI, whatever their order in the input.
                                    writeMiscSegmentsToStream(streamOut, ref dataDQT, ref dataDHT, ref dataDRI);
                                }

                                if (!useSosOnly)
                                {
                                    copySegment(streamIn, streamOut, segmentLength);
                                }
                                else
                                {
                                    readJpegSegment(streamIn, null, segmentLength, 0);
                                }
                            }
                            else
                            {
                                // error
                                readJpegSegment(streamIn, null, segmentLength, 0);

                                if (hasSoiMarker == false)
                                {
                                    error += "Invalid Jpeg File: SOF but no SOI marker.";
                                }
                                else if (hasSofMarker)
                                {
                                    error += "Invalid Jpeg File: Multiple nested SOF segments found. ";
                                }
                            }
                            break;

                        case (byte)JPEGMarker.SOS:
                            // A scan is accepted once this image has a frame header. Its length
                            // from parseJpegSegment covers the SOS header and the entropy-coded
                            // data up to the next marker that is not a restart marker.
                            if(hasSofMarker == true)
                            {
                                sosProcessed = true;
                                if (!useSosOnly)
                                {
                                    // Tables defined between the frame header and this scan are
                                    // flushed here so they precede it.
                                    writeMiscSegmentsToStream(streamOut, ref dataDQT, ref dataDHT, ref dataDRI);
                                }

                                copySegment(streamIn, streamOut, segmentLength);
                            }
                            else
                            {
                                error = "Invalid Jpeg File: SOS befor SOF marker.";

                                readJpegSegment(streamIn, null, segmentLength, 0);
                            }
                            break;

                        case (byte)JPEGMarker.DNL:   // Define Number of Lines
                            readJpegSegment(streamIn, null, segmentLength, 0);

                            error = "DNL not supported yet (no files to test with).";
                            break;

                        case (byte)JPEGMarker.RST0:
                        case (byte)JPEGMarker.RST1:
                        case (byte)JPEGMarker.RST2:
                        case (byte)JPEGMarker.RST3:
                        case (byte)JPEGMarker.RST4:
                        case (byte)JPEGMarker.RST5:
                        case (byte)JPEGMarker.RST6:
                        case (byte)JPEGMarker.RST7:
                            // Scan lengths already include their restart markers, so this case
                            // only sees those met between segments; they are copied only inside an
                            // image and outside SOS-only mode.
                            if (hasSoiMarker && useSosOnly == false)
                            {
                                copySegment(streamIn, streamOut, segmentLength);
                            }
                            else
                            {
                                 readJpegSegment(streamIn, null, segmentLength, 0);
                            }
                            break;

                        // Unsupported cases
                        case (byte)JPEGMarker.SOF1:  // Start of Frame 1
                        case (byte)JPEGMarker.SOF3:  // Start of Frame 3
                        case (byte)JPEGMarker.SOF5:  // Start of Frame 5
                        case (byte)JPEGMarker.SOF6:  // Start of Frame 6
                        case (byte)JPEGMarker.SOF7:  // Start of Frame 7
                        case (byte)JPEGMarker.JPGEXT:// JPG (Jpeg Extension)
                        case (byte)JPEGMarker.SOF9:  // Start of Frame 9
                        case (byte)JPEGMarker.SOF10: // Start of Frame 10
                        case (byte)JPEGMarker.SOF11: // Start of Frame 11
                        case (byte)JPEGMarker.SOF13: // Start of Frame 13
                        case (byte)JPEGMarker.SOF14: // Start of Frame 14
                        case (byte)JPEGMarker.SOF15: // Start of Frame 15
                            readJpegSegment(streamIn, null, segmentLength, 0);

                            error = "Frame type not yet supported. Frame Marker: " + marker;
                            break;

                        default:
                            // Any other marker, including application and comment segments, is
                            // skipped and so has no effect on the hash.
                            readJpegSegment(streamIn, null, segmentLength, 0);
                            break;
                    }
                }
            }

            // Ensure a full jpeg was read
            if (wroteSoi == true)
            {
                if (dqtProcessed == false)
                {
                    error += "Didn't find a vaild DQT segment.";
                }

                if (dhtProcessed == false)
                {
                    error += "Didn't find a vaild DHT segment.";
                }

                if (sofProcessed == false)
                {
                    error += "Didn't find a vaild SOF segment.";
                }

                if (sosProcessed == false)
                {
                    error += "Didn't find a vaild SOS segment.";
                }

                // A missing EOI is supplied so the output always ends with one; SOS-only output
                // has none.
                if (wroteEoi == false && !useSosOnly)
                {
                    writeSegmentToStream(streamOut, pictureEndMarker);
                }
            }

            if (error != "")
            {
                error = "Invalid Jpeg. Reason: " + error;
            }

            // Flushed but not closed, because the caller still reads streamOut.
            streamOut.Flush();

            return error;
        }


        /// <summary>
        /// Reads the whole segment, marker bytes included, into a buffer and writes it out
        /// unchanged.
        /// </summary>
        private static void copySegment(Stream streamIn, Stream streamOut, long length)
        {
            byte[] data;
            data = new byte[length];

            readJpegSegment(streamIn, data, length, 0);
            writeSegmentToStream(streamOut, data);
        }

        private static void writeSegmentToStream(Stream stream, byte[] data)
        {
            if (stream != null && data != null && data.Length > 0)
            {
                stream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Buffers a DQT, DHT or DRI segment with its marker and length field; outside an image the
        /// bytes are only skipped. With conjoin, a second segment of the same type is merged into
        /// the buffered one by combineDXT; without it the new segment replaces the old one. Always
        /// returns "".
        /// </summary>
        private static String copyMiscSegment(Stream streamIn, ref byte[] data, long length, bool inImage, bool conjoin)
        {
            String ret = "";

            if (inImage)
            {
                // If this is the first segment of this type we have seen we need to create it
                if (data == null || !conjoin)
                {
                    data = new byte[length];
                    readJpegSegment(streamIn, data, length, 0);
                }
                // We have seen this type before and can conjoin them
                else
                {
                    byte[] newData = new byte[length];
                    readJpegSegment(streamIn, newData, length, 0);

                    // Combine the two segments
                    data = combineDXT(data, newData);
                }
            }
            else
            {
                readJpegSegment(streamIn, null, length, 0);
            }

            return ret;
        }

        /// <summary>
        /// Writes the buffered tables in the fixed order DQT, DHT, DRI, with the tables inside DQT
        /// and DHT sorted by orderDxt. Each written buffer is set to null through its ref
        /// parameter, so the next SOF or SOS does not write it again.
        /// </summary>
        private static void writeMiscSegmentsToStream(Stream stream, ref byte[] dqt, ref byte[] dht, ref byte[] dri)
        {
            if (stream != null)
            {
                // Write DQT
                if (dqt != null && dqt.Length > 0)
                {
                    // Order DQT so that it is consistent
                    dqt = orderDxt(dqt, DxtTableType.DQT);
                    stream.Write(dqt, 0, dqt.Length);
                    dqt = null;
                }

                // Write DHT
                if (dht != null && dht.Length > 0)
                {
                    dht = orderDxt(dht, DxtTableType.DHT);
                    stream.Write(dht, 0, dht.Length);
                    dht = null;
                }

                // Write DRI (no need to order these)
                if (dri != null && dri.Length > 0)
                {
                    stream.Write(dri, 0, dri.Length);
                    dri = null;
                }
            }
        }

        /// <summary>
        /// Returns the input itself when it can read and seek, a rewound MemoryStream copy when it
        /// can only read, and null when it can't read. The copy is filled in 4096-byte chunks until
        /// Read returns 0, and the caller's stream is left open.
        /// </summary>
        public static Stream createSeekableReadStream(Stream streamIn)
        {
            Stream seekableStream = null;

            if (streamIn != null)
            {
                if (streamIn.CanSeek && streamIn.CanRead)
                {
                    seekableStream = streamIn;
                }
				else if(streamIn.CanRead)
                {
                    seekableStream = new MemoryStream();
                    byte[] buffer = new byte[4096];
                    int bytesRead = 0;

                    bytesRead = streamIn.Read(buffer, 0, buffer.Length);
                    while (bytesRead > 0)
                    {
                        seekableStream.Write(buffer, 0, bytesRead);
                        bytesRead = streamIn.Read(buffer, 0, buffer.Length);
                    }
                    seekableStream.Seek(0, SeekOrigin.Begin);

                    long streamInLen = 0;
                    long seekableStreamLen = 0;

                    // Length of a stream that can't seek normally throws; the catch then leaves
                    // both lengths at zero, and the comparison below is skipped.
                    try
                    {
                        streamInLen = streamIn.Length;
                        seekableStreamLen = seekableStream.Length;
                    }
                    catch
                    {

                    }

                    // Check for Errors
                    if (streamInLen > 0 && seekableStreamLen > 0 &&
                        streamInLen != seekableStreamLen)
                    {
                        throw new Exception("Unable to read full stream.");
                    }
                }            
            }

            return seekableStream;
        }

        /**
        * Place data from jpeg into data;
        */
        private static void readJpegSegment(Stream jpeg, byte[] data, long length, long offset)
        {
            if (jpeg.CanSeek && length > 0)
            {
                if (data != null)
                {
                    if (length > jpeg.Length - jpeg.Position)
                    {
                        length = jpeg.Length - jpeg.Position;
                    }

                    // Make sure we have enough space
                    if (length > data.Length)
                    {
                        return;
                    }

                    long bytesRead = 1;
                    long totalBytesRead = 0;

                    while (totalBytesRead < length && bytesRead > 0)
                    {
                        long remainingBytes = length - totalBytesRead;
                        int bytesToReadThisTime = 0;
                        if (remainingBytes <= Int32.MaxValue)
                        {
                            bytesToReadThisTime = (int)remainingBytes;
                        }
                        else
                        {
                            bytesToReadThisTime = Int32.MaxValue;
                        }

                        // Stream.Read takes an int offset, so buffer positions past Int32.MaxValue
                        // can't be addressed.
                        if ((offset + totalBytesRead) > Int32.MaxValue)
                        {
                            throw new Exception("Stupid .Net Not Using Longs.");
                        }

                        bytesRead = jpeg.Read(data, (int)(offset + totalBytesRead), bytesToReadThisTime);

                        totalBytesRead += bytesRead;
                    }
                }
                else
                {
                    jpeg.Seek(length, SeekOrigin.Current);
                }
            }

            return;
        }

        /// <summary>
        /// Returns true when a marker starts at the current position, setting type to its second
        /// byte and length to the segment's full size, from the marker's 0xFF through its payload.
        /// The stream is left at the marker, past any 0xFF fill bytes, so the caller reads or skips
        /// exactly length bytes. isSegmentValid is true when no marker was found or the stream is
        /// null or can't seek, and the method returns its negation.
        /// </summary>
        private static bool parseJpegSegment(Stream jpeg, out byte type, out long length)
        {
            long markerPosition = 0;
            bool isSegmentValid = false;

            type = 0;
            length = 0;

            if (jpeg == null || !jpeg.CanRead || !jpeg.CanSeek)
            {
                isSegmentValid = true;
            }
            else
            {
                isSegmentValid = !isSegmentMarker(jpeg, ref type, ref markerPosition);

                if (!isSegmentValid)
                {
                    // Read the marker
                    length = 2;
                    jpeg.Seek(markerPosition + length, SeekOrigin.Begin);

                    // If the type is one without a length reader else read the length
                    switch (type)
                    {
                        case (byte)JPEGMarker.SOI: // Start of Image
                            length = 2;
                            break;

                        case (byte)JPEGMarker.EOI: // End of Image
                            length = 2;
                            break;

                        case (byte)JPEGMarker.SOS: // Start of Scan
                            // Example: an SOS header whose length field is 12 gives 2 + 12 = 14.
                            // The entropy-coded bytes after the header, up to the 0xFF of the next
                            // non-restart marker, are then added.
                            length += readJpegSegmentLength(jpeg);
                            jpeg.Seek(markerPosition + length, SeekOrigin.Begin);
                            length += findJpegSegmentLength(jpeg, true);
                            break;

                        case (byte)JPEGMarker.RST0: // Restart
                        case (byte)JPEGMarker.RST1: // Restart
                        case (byte)JPEGMarker.RST2: // Restart
                        case (byte)JPEGMarker.RST3: // Restart
                        case (byte)JPEGMarker.RST4: // Restart
                        case (byte)JPEGMarker.RST5: // Restart
                        case (byte)JPEGMarker.RST6: // Restart
                        case (byte)JPEGMarker.RST7: // Restart
                            // Restart markers have no length field; their data runs to the next
                            // marker, another restart marker included.
                            length += findJpegSegmentLength(jpeg, false);
                            break;

                        default: // Standard with Length 
                            long warningLocation = jpeg.Position;
                            
                            // The length field counts itself but not the marker, so a DQT field of
                            // 67 gives 69, and the next marker is expected at markerPosition + 69.
                            length += readJpegSegmentLength(jpeg);
                            jpeg.Seek(markerPosition + length, SeekOrigin.Begin);

                            // There is a well known bug with interpreting tables using the length
                            //   This checks that the next reasonable segment marker is where 
                            //   we seek to at the end
                            byte guessMarker = 0;
                            long guessPosition = 0;

                            // When no marker sits at the declared end, the length field is ignored
                            // and the segment is measured by scanning from just after the marker
                            // bytes, with restart markers treated as data.
                            if (!isSegmentMarker(jpeg, ref guessMarker, ref guessPosition))
                            {
                                // Oh well, read the file the slow way
                                jpeg.Seek(warningLocation, SeekOrigin.Begin);
                                length = 2 + findJpegSegmentLength(jpeg, true);
                            }
                            break;
                    }

                    // Always leave the jpeg pointing at the current segment incase we want to read it
                    jpeg.Seek(markerPosition, SeekOrigin.Begin);
                }
            }

            return !isSegmentValid;
        }

        /// <summary>
        /// Moves the stream to the 0xFF of the next SOI marker, or to the end of the stream when
        /// there is none. Each 0xFF found is tested with isSegmentMarker, which leaves the position
        /// unchanged. On any marker other than SOI the stream steps one byte past that 0xFF and the
        /// search continues. A null, non-readable or non-seekable stream is left as it is.
        /// </summary>
        private static void seekToSOI(Stream jpeg)
        {
            byte marker = 0;

            if (jpeg != null && jpeg.CanRead && jpeg.CanSeek)
            {
                while (marker != (byte)JPEGMarker.SOI)
                {
                    // Speed optimization to minimize the number of ReadByte calls made
                    int byteread = jpeg.ReadByte();
                    while (byteread != 0xFF && byteread != -1) // Specific to Read Byte to advance to next segment
                    {
                        byteread = jpeg.ReadByte();
                    }

                    // Check for EOF
                    if (byteread == -1)
                    {
                        // Didn't find another image
                        return;
                    }

                    // Move character back
                    jpeg.Seek(-1, SeekOrigin.Current);

                    // Setup for call
                    long seekStart = 0;

                    // Call
                    isSegmentMarker(jpeg, ref marker, ref seekStart);

                    // Only move if not SOI (no reason to move on a SOI
                    if (marker != (byte)JPEGMarker.SOI)
                    {
                        jpeg.Seek(1, SeekOrigin.Current);
                    }
                }
            }
        }

        /// <summary>
        /// Checks for a 0xFF at the current position, any further 0xFF fill bytes, then a byte that
        /// is neither 0x00 nor the end of the stream. On success, type gets that byte and
        /// actualMarkerPosition the position of the last 0xFF before it. The position is restored
        /// in every case, so this only peeks. Example: FF FF D8 at position 10 gives type 0xD8 and
        /// position 11, while FF 00 is stuffed data and gives false.
        /// </summary>
        private static bool isSegmentMarker(Stream jpeg, ref byte type, ref long actualMarkerPosition)
        {
            bool valid = false;

            // If stream doesn't exist or we can't accomplish the task return false
            if (jpeg != null && jpeg.CanRead && jpeg.CanSeek)
            {
                // Save position so we can go back at end of function
                long savedPos = jpeg.Position;

                // Load first byte
                int byteread = jpeg.ReadByte();

                // Check for an 0xFF
                if (byteread == 0xFF && byteread != -1)
                {
                    // Skip any extra 0xFFs (any number allowed)
                    while (byteread == 0xFF)
                    {
                        byteread = jpeg.ReadByte();
                    }

                    // Check for not 0xFF and not 0x00
                    //   JPG segments never start with 0xFF, 00 or FF and byte 00 is a byte stuffing operator in the ECS (Entropy Coded Segment)
                    if (byteread != 0 && byteread != -1)
                    {
                        valid = true;
                        type = (byte)byteread;

                        // byteread is located at current position and we would have -2 if we had not read the bytes at the start
                        actualMarkerPosition = jpeg.Position - 2;
                    }
                }

                // Return where we were so that the starting position is retained
                jpeg.Seek(savedPos, SeekOrigin.Begin);
            }

            return valid;
        }

        /// <summary>
        /// Counts bytes from the current position up to, but not including, the 0xFF of the next
        /// marker, reading past that marker's two bytes, so callers re-seek afterwards. FF 00 pairs
        /// count as data, and so do restart markers FF D0 to FF D7 when dontBreakRST is true.
        /// Example: 12 34 FF 00 56 FF D9 gives 5. When the stream ends first, the count is every
        /// byte that remained.
        /// </summary>
        private static long findJpegSegmentLength(Stream jpeg, bool dontBreakRST)
        {
            long length = 0;

            int byteTwo = 0;

            do
            {
                // Find a series 0xff and then a byteOne != 0x00
                //   JPG segments never start with 0xFF, 00 or FF and byte 00 is a byte stuffing operator in the ECS (Entropy Coded Segment)
                while (byteTwo != -1 && byteTwo != 0xff)
                {
                    byteTwo = jpeg.ReadByte();
                    length++;
                }

                // Check for EOF
                if (byteTwo == -1)
                {
                    length--;
                    return length;
                }

                byteTwo = jpeg.ReadByte();
                length++;

                // Check for EOF
                if (byteTwo == -1)
                {
                    length--;
                    return length;
                }

            } while (byteTwo == 0 || ((dontBreakRST == true) &&             // If we are not trying to see if the marker is a 0xff (preceeding a marker)
                                      (byteTwo >= (byte)JPEGMarker.RST0) && // Check if marker is Restart marker
                                      (byteTwo <= (byte)JPEGMarker.RST7)));

            // This works out to move us to the 0xff before the next marker (we add one back in the return function)
            length -= 2;

            return length;
        }

        /// <summary>
        /// Reads the two-byte big-endian length field at the current position; returns 0 if the
        /// stream ends before the first byte and 1 if it ends before the second.
        /// </summary>
        private static long readJpegSegmentLength(Stream jpeg)
        {
            long length = 0;

            // Load length
            int length1 = 0;
            int length2 = 0;

            length1 = jpeg.ReadByte();

            // Check for EOF
            if (length1 != -1)
            {
                length2 = jpeg.ReadByte();

                // Check for EOF
                if (length2 != -1)
                {
                    length = convertJpegSegmentLength((byte)length1, (byte)length2);
                }
                else
                {
                    // Error
                    length = 1;
                }
            }

            return length;
        }

        /// <summary>
        /// Combines the bytes as big-endian whatever the machine's byte order, so 0x00 and 0x43
        /// give 67.
        /// </summary>
        private static int convertJpegSegmentLength(byte firstByte, byte secondByte)
        {
            byte[] twoBytes = new byte[2];
            int us = 0;
            int them = 1;

            if (BitConverter.IsLittleEndian)
            {
                us = 1;
                them = 0;
            }

            twoBytes[us] = firstByte;
            twoBytes[them] = secondByte;

            return BitConverter.ToUInt16(twoBytes, 0);
        }

        /// <summary>
        /// Inverse of the byte overload, written big-endian: 132 gives 00 84, and lengths above
        /// 65535 give 00 00.
        /// </summary>
        private static byte[] convertJpegSegmentLength(long length)
        {
            ushort shortLength = 0;
            byte[] twoBytes = null;

            if (length <= UInt16.MaxValue)
            {
                shortLength = (ushort)length;
            }

            twoBytes = BitConverter.GetBytes(shortLength);

            // Segment lengths are stored big-endian
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoBytes);
            }

            return twoBytes;
        }

        /// <summary>
        /// Reads the length field of a buffered segment, which holds 0xFF, the marker byte, then
        /// the field; arrays shorter than 4 bytes return their own size.
        /// </summary>
        private static int getDXTLength(byte[] data)
        {
            int lengthFound = 0;

            if (data != null)
            {
                if (data.Length >= 4)
                {
                    lengthFound = convertJpegSegmentLength(data[2], data[3]);
                }
                else
                {
                    lengthFound = data.Length;
                }
            }

            return lengthFound;
        }

        /// <summary>
        /// Merges two buffered segments of one marker into the first segment's marker, a new length
        /// field, the first segment's tables, then the second's. Each array must hold exactly one
        /// whole segment (length field equal to array size minus 2, more than 4 bytes), with
        /// matching marker bytes; otherwise null is returned. Example: two 69-byte DQT segments
        /// give 2 + 2 + 65 + 65 = 134 bytes with length field 132.
        /// </summary>
        private static byte[] combineDXT(byte[] data1, byte[] data2)
        {
            byte[] combinedData = null;

            int lengthOne = getDXTLength(data1);
            int lengthTwo = getDXTLength(data2);

            // Check if they passed data correctly
            if (lengthOne == (data1.Length - 2) &&
                lengthTwo == (data2.Length - 2) &&
                data1.Length > 4 &&
                data2.Length > 4 &&
                data1[0] == data2[0] &&
                data1[1] == data2[1])
            {
                // if we are here the data was good
                combinedData = new byte[2 + 2 + (lengthOne - 2) + (lengthTwo - 2)];
                Array.Copy(data1, combinedData, 2);

                byte[] length = convertJpegSegmentLength(combinedData.Length - 2);

                if (length != null && length.Length == 2)
                {
                    Array.Copy(length, 0, combinedData, 2, 2);
                }

                Array.Copy(data1, 4, combinedData, 4, data1.Length - 4);
                // The second segment's tables start right after the first's, at index
                // data1.Length.
                Array.Copy(data2, 4, combinedData, data1.Length, data2.Length - 4);
            }

            return combinedData;
        }

        /// <summary>
        /// Pairs a table with its position in the segment, so tables with equal sort keys keep
        /// their input order; List.Sort alone is not stable.
        /// </summary>
        private class StableSortDxt
        {
            private int originalIndex;
            private byte[] data;

            public int OriginalIndex { get { return originalIndex; } }
            public byte[] Data { get { return data; } }

            public StableSortDxt(int i, byte[] d) { originalIndex = i; data = d; }
        }

        // DXT order arranged in the order of thier id (4 low bits of first byte) 
        private static byte[] orderDxt(byte[] dataIn, DxtTableType tableType)
        {
            // Splits the segment body after its 4-byte marker and length header into single
            // tables, using the length rule for the table type. It sorts them with dxtComparison
            // and writes them back after the original header, into an array of the input's size.
            // Splitting stops at the first table whose length comes out as 0.
            byte[] ret = null;

            if (dataIn != null)
            {
                ret = new byte[dataIn.Length];
                System.Collections.Generic.List<StableSortDxt> sortedDtx = new System.Collections.Generic.List<StableSortDxt>();

                // Index 4 is the first table, after 0xFF, the marker byte and the two-byte length.
                int i = 4;
                int originalIndex = 0;
                while (i < dataIn.Length)
                {
                    int dxtLength = 0;
                    switch (tableType)
                    {
                        case DxtTableType.DHT: dxtLength = getHuffmanTableLength(dataIn, i); break;
                        case DxtTableType.DQT: dxtLength = getQuantizationTableLength(dataIn, i); break;
                        default: throw new Exception("Table type not supported.");
                    }
                    if (dxtLength == 0)
                    {
                        break;
                    }

                    byte[] dxtData = new byte[dxtLength];

                    Array.Copy(dataIn, i, dxtData, 0, dxtLength);

                    sortedDtx.Add(new StableSortDxt(originalIndex++, dxtData));

                    i += dxtLength;
                }

                sortedDtx.Sort(dxtComparison);

                // Copy combinded dxt into the array
                Array.Copy(dataIn, ret, 4);
                i = 4;
                foreach (StableSortDxt dxt in sortedDtx)
                {
                    Array.Copy(dxt.Data, 0, ret, i, dxt.Data.Length);
                    i += dxt.Data.Length;
                }
            }

            return ret;
        }

        /// <summary>
        /// Orders tables by id (the low 4 bits of the first byte), then by the whole first byte,
        /// which brings in the high 4 bits, then by original position; null or empty tables sort
        /// first. Example: DHT tables starting 0x10, 0x01 and 0x00 are ordered 0x00, 0x10, 0x01.
        /// </summary>
        private static int dxtComparison(StableSortDxt x, StableSortDxt y)
        {
            if (x != null && x.Data != null && x.Data.Length >= 1)
            {
                if (y != null && y.Data != null && y.Data.Length >= 1)
                {
                    // Compare Ids
                    byte xid = (byte)(x.Data[0] & 0x0F);
                    byte yid = (byte)(y.Data[0] & 0x0F);

                    if (xid == yid)
                    {
                        int ret = x.Data[0].CompareTo(y.Data[0]);
                        return (ret == 0) ? x.OriginalIndex - y.OriginalIndex : ret;
                    }
                    else
                    {
                        return xid - yid;
                    }
                }
                else
                {
                    // Larger
                    return 1;
                }
            }
            else
            {
                // If this is valid it is larger
                if (y != null && y.Data != null && y.Data.Length >= 1)
                {
                    // Smaller
                    return -1;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Length of one Huffman table at start: one class and id byte, 16 count bytes, and as many
        /// value bytes as the counts add up to. Example: counts summing to 12 give 1 + 16 + 12 =
        /// 29. Returns 0 when fewer than 17 bytes are available or the table would run past the
        /// array.
        /// </summary>
        private static int getHuffmanTableLength(byte[] data, int start)
        {
            int huffLength = 0;

            if (data != null && start >= 0 && (start + 1 + 16) <= data.Length)
            {
                // Move up start
                start++;
                huffLength++;

                // Main 16 Lengths
                huffLength += 16;

                // Circulate through 16 values to get total length of ValueTables
                for (int i = 0; i < 16; i++)
                {
                    huffLength += data[start + i];
                }

                // Check for erronous data
                if ((start - 1 + huffLength) > data.Length)
                {
                    huffLength = 0;
                }
            }

            return huffLength;
        }

        private static int getQuantizationTableLength(byte[] data, int start)
        {
            int length = 0;

            if (data != null && start >= 0 && (start + 1) <= data.Length)
            {
                // Find the higher of the two values (4 high bits)
                int top = (data[start] & 0xF0) >> 4;

                // The high 4 bits give the precision: 0 means 64 one-byte values, 65 bytes with
                // the id byte, and 1 means 64 two-byte values, 129 bytes.
                length = 1 + (64 * (1 + top));
            }

            return length;
        }
    }
}
