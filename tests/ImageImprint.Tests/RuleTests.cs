/*
 * Checks the rules the imprints rest on by calling the library directly on byte arrays cut from a
 * generated JPEG. HeaderSegments splits the file into its segments before the scan. Segment, Join
 * and Merged then build variants with tables merged, reordered or mixed with comment and APP
 * segments, and every variant must give the same JPEG hash. Malformed variants must give the error
 * strings. Other tests pin how StandardOutput builds a line and how ImageMetadata renders property
 * values by type.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using DirectoryProcessor;
using Xunit;

namespace ImageImprint.Tests
{
    /// <summary>
    /// The rules the jobs rest on: the minimal rebuild, the output line and the metadata values.
    /// </summary>
    public class RuleTests : TestFolder
    {
        private static string JpegHash(byte[] jpeg)
        {
            // Hashes with MD5 and returns the imprint as hex text, or an "Error: Invalid Jpeg"
            // message when the bytes are rejected.
            return JpegImageImprint_V_1_0_0.jpegImageHash(new MemoryStream(jpeg), MD5.Create(), null, false, false);
        }

        private static byte[] Join(IEnumerable<byte[]> parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }

        /// <summary>
        /// Merges the tables of same-marker segments into one segment.
        /// </summary>
        private static byte[] Merged(IEnumerable<byte[]> segments)
        {
            // The marker comes from the first segment, so the sequence must be non-empty and hold
            // one marker. Skip(4) drops each segment's FF, marker and two length bytes, and
            // Segment writes a new length for the joined payloads.
            return Segment(segments.First()[1], Join(segments.Select(s => s.Skip(4).ToArray())));
        }

        [Fact]
        public void RebuildIgnoresHowTablesAreSplitOrderedAndInterleaved()
        {
            byte[] jpeg = File.ReadAllBytes(WriteJpeg("a.jpg"));
            byte[] scan;
            List<byte[]> segments = HeaderSegments(jpeg, out scan);
            int sof = segments.FindIndex(s => s[1] == 0xC0);
            List<byte[]> dqt = segments.Take(sof).Where(s => s[1] == 0xDB).ToList();
            List<byte[]> dht = segments.Skip(sof).Where(s => s[1] == 0xC4).ToList();
            // In the encoder's output, DQT segments come before the SOF and DHT segments after it.
            // More than one of each is needed for merging and reordering to test anything.
            Assert.True(dqt.Count > 1 && dht.Count > 1);
            byte[] soi = { 0xFF, 0xD8 };
            byte[] comment = Segment(0xFE, new byte[] { 7 });
            byte[] app = Segment(0xE3, new byte[] { 8, 9 });

            byte[] oneSegmentEach = Join(new[] { soi, Merged(dqt), segments[sof], Merged(dht), scan });
            List<byte[]> reordered = new List<byte[]> { soi };
            reordered.AddRange(dqt.AsEnumerable().Reverse().SelectMany(s => new[] { s, comment }));
            reordered.Add(segments[sof]);
            // Tables go in reverse order, with a comment after each DQT and an APP3 segment before
            // each DHT.
            reordered.AddRange(dht.AsEnumerable().Reverse().SelectMany(s => new[] { app, s }));
            reordered.Add(scan);

            string hash = JpegHash(jpeg);
            Assert.Matches("^[0-9A-F]{32}$", hash);
            Assert.Equal(hash, JpegHash(oneSegmentEach));
            Assert.Equal(hash, JpegHash(Join(reordered)));
            // Base64 text decoded through a CryptoStream yields the same bytes from a stream that
            // cannot seek.
            Stream unseekable = new CryptoStream(new MemoryStream(Encoding.ASCII.GetBytes(Convert.ToBase64String(jpeg))), new FromBase64Transform(), CryptoStreamMode.Read);
            Assert.Equal(hash, JpegImageImprint_V_1_0_0.jpegImageHash(unseekable, MD5.Create(), null, false, false));
        }

        [Fact]
        public void RebuildRejectsMisplacedAndUnsupportedSegments()
        {
            byte[] jpeg = File.ReadAllBytes(WriteJpeg("a.jpg"));
            byte[] scan;
            List<byte[]> segments = HeaderSegments(jpeg, out scan);
            byte[] soi = { 0xFF, 0xD8 };
            byte[] sof1 = (byte[])jpeg.Clone();
            // The index skips the SOI and every segment before the SOF, then adds one to reach its
            // marker byte. This turns SOF0 (0xC0) into SOF1 (0xC1), which is reported as frame
            // marker 193.
            sof1[2 + segments.TakeWhile(s => s[1] != 0xC0).Sum(s => s.Length) + 1] = 0xC1;

            // A segment placed before the SOI, a missing SOF so that SOS comes first, and an SOF1
            // frame each give their own error.
            Assert.Equal("Error: Invalid Jpeg. Reason: Found a segment marker but no SOI marker.", JpegHash(Segment(0xFE, new byte[] { 1 }).Concat(jpeg).ToArray()));
            Assert.StartsWith("Error: Invalid Jpeg. Reason: Invalid Jpeg File: SOS befor SOF marker.", JpegHash(Join(new[] { soi }.Concat(segments.Where(s => s[1] != 0xC0)).Concat(new[] { scan }))));
            Assert.StartsWith("Error: Invalid Jpeg. Reason: Frame type not yet supported. Frame Marker: 193", JpegHash(sof1));
        }

        [Fact]
        public void LineQuotesFieldsFlattensListsAndStopsAtNonStrings()
        {
            List<object> row = new List<object> { "a", null, new List<object> { "b\"c", "d" }, 5, "e" };

            // With the flags true, false and quote encapsulation, the null is skipped, the nested
            // list is flattened, the inner quote is doubled, and the line stops at 5. With true,
            // true, 5 and e are included. With the first flag false, the line ends after "a".
            Assert.Equal("\"a\",\"b\"\"c\",\"d\"", StandardOutput.compositLine(row, true, false, StandardOutput.EncapsulationMethod.EncapsulateQuotes, ","));
            Assert.Equal("a\tb\"c\td\t5\te", StandardOutput.compositLine(row, true, true, StandardOutput.EncapsulationMethod.EncapsulateNone, "\t"));
            Assert.Equal("a", StandardOutput.compositLine(row, false, false, StandardOutput.EncapsulationMethod.EncapsulateNone, ","));
            // A quoted null becomes two quote marks.
            Assert.Equal("\"\"", StandardOutput.encapsulateText(StandardOutput.EncapsulationMethod.EncapsulateQuotes, null));
        }

        private static PropertyItem Property(short type, params byte[] value)
        {
            // The object is made without running a constructor, so only the fields set below are
            // filled.
            PropertyItem item = (PropertyItem)FormatterServices.GetUninitializedObject(typeof(PropertyItem));
            item.Type = type;
            item.Len = value.Length;
            item.Value = value;
            return item;
        }

        [Fact]
        public void PropertyValuesAreRenderedByType()
        {
            Assert.Equal("Canon", ImageMetadata.propertyToString(Property(2, 0x43, 0x61, 0x6E, 0x6F, 0x6E, 0)));
            // Type 3 reads little-endian 16-bit values joined by colons: 1, 2 and 3 + 2×256 = 515.
            Assert.Equal("1:2:515", ImageMetadata.propertyToString(Property(3, 1, 0, 2, 0, 3, 2)));
            // Type 5 reads pairs of little-endian 32-bit numbers as fractions: 72/1 = 72 and 300/4
            // = 75.
            Assert.Equal("72:75", ImageMetadata.propertyToString(Property(5, 72, 0, 0, 0, 1, 0, 0, 0, 44, 1, 0, 0, 4, 0, 0, 0)));
            // A null item renders as null.
            Assert.Null(ImageMetadata.propertyToString(null));
        }
    }
}
