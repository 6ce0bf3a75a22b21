/*
 * Calls the DirectoryProcessor library and the imprint classes in-process, as another program
 * would, against files made in the per-test folder. Most tests build a DirectoryProcessHandler,
 * add filters and actions as delegates, and call process on the folder or on one file. They then
 * read back getCompiledOutput, which Rows turns into string arrays so that rows compare by value.
 * One test checks the library's MD5 imprints against the fields the built program prints for the
 * same file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DirectoryProcessor;
using Xunit;

namespace ImageImprint.Tests
{
    /// <summary>
    /// The libraries' jobs, called as another program calls them.
    /// </summary>
    public class LibraryTests : TestFolder
    {
        private static string[][] Rows(DirectoryProcessHandler handler)
        {
            // Each cell becomes its ToString text and null cells stay null, so a row of mixed
            // objects compares with plain string arrays.
            return handler.getCompiledOutput().Select(row => row.Select(o => o == null ? null : o.ToString()).ToArray()).ToArray();
        }

        [Fact]
        public void HandlerFiltersActsOnFoldersAndWritesCompiledRows()
        {
            WriteText("a.txt", "a");
            WriteText("b.skip", "b");
            WriteText("sub/c.txt", "c");
            WriteText("skipdir/d.txt", "d");
            DirectoryProcessHandler handler = new DirectoryProcessHandler();
            MemoryStream live = new MemoryStream();
            handler.StandardOutput.StandardOutputStream = live;
            // This filter drops b.skip, and the next one drops skipdir with its d.txt, so neither
            // reaches an action.
            handler.FileFilters += f => f.Extension != ".skip";
            handler.DirectoryFilters += d => d.Name != "skipdir";
            handler.FileActions += StandardAttributes.filename;
            handler.DirectoryActions += d => "dir:" + d.Name;

            // The expected rows show a folder's files before its subfolders, with the subfolder's
            // own action row just ahead of its files: a.txt, then dir:sub, then c.txt.
            handler.process(Dir, true);

            Assert.Equal(new[] { new[] { "a.txt" }, new[] { "dir:sub" }, new[] { "c.txt" } }, Rows(handler));
            MemoryStream all = new MemoryStream();
            handler.StandardOutput.StandardOutputStream = all;
            handler.StandardOutput.writeAllOutput(handler.getCompiledOutput());
            // Every field is wrapped in double quotes and each row ends with CRLF. The stream set
            // before the walk receives the same text as the rows written afterwards in one call.
            string expected = "\"a.txt\"\r\n\"dir:sub\"\r\n\"c.txt\"\r\n";
            Assert.Equal(expected, Encoding.UTF8.GetString(all.ToArray()));
            Assert.Equal(expected, Encoding.UTF8.GetString(live.ToArray()));
        }

        [Fact]
        public void ExternalApplicationReturnsOutputAndOptionallyErrors()
        {
            string a = WriteText("a.txt", "hello");
            string b = WriteText("b.txt", "hi");
            ExternalApplicationFiles count = new ExternalApplicationFiles("wc");
            // [filename] is replaced with the file path, so wc prints the byte count and the path.
            // The row keeps that output with its newline: 5 for "hello" and 2 for "hi".
            count.ProcessArguments = "-c [filename]";
            DirectoryProcessHandler handler = new DirectoryProcessHandler();
            handler.ActionOutput = null;
            handler.FileActions += count.run;

            handler.process(Dir, false);

            Assert.Equal(new[] { new[] { "5 " + a + "\n" }, new[] { "2 " + b + "\n" } }, Rows(handler));

            ExternalApplicationFiles shell = new ExternalApplicationFiles("sh");
            shell.ProcessArguments = "-c \"cat '[filename]'; echo oops >&2\"";
            // With CaptureError off, only standard output comes back; with it on, " Error:" and
            // the error text, without its line end, follow it.
            shell.CaptureError = false;
            Assert.Equal("hello", shell.run(new FileInfo(a)));
            shell.CaptureError = true;
            Assert.Equal("hello Error:oops", shell.run(new FileInfo(a)));
        }

        [Fact]
        public void MetadataIsReadFromExifOrMarkedNotImage()
        {
            // A little-endian TIFF block whose first IFD holds EquipMake and EquipModel as ASCII.
            List<byte> exif = new List<byte>(Encoding.ASCII.GetBytes("Exif\0\0II*\0"));
            exif.AddRange(new byte[] { 8, 0, 0, 0, 2, 0 });
            exif.AddRange(new byte[] { 0x0F, 0x01, 2, 0, 8, 0, 0, 0, 38, 0, 0, 0 });
            exif.AddRange(new byte[] { 0x10, 0x01, 2, 0, 9, 0, 0, 0, 46, 0, 0, 0 });
            exif.AddRange(new byte[] { 0, 0, 0, 0 });
            exif.AddRange(Encoding.ASCII.GetBytes("TestCam\0Model X1\0"));
            // The TIFF block goes in as an APP1 (0xE1) segment right after the SOI of an otherwise
            // plain JPEG.
            string jpeg = Write("a.jpg", WithSegment(File.ReadAllBytes(WriteJpeg("plain.jpg")), 0xE1, exif.ToArray()));
            string text = WriteText("b.txt", "text");
            ExtractImageMetadata extract = new ExtractImageMetadata(new[] { (int)ImageMetadata.PropertyId.EquipMake, (int)ImageMetadata.PropertyId.EquipModel });

            Assert.Equal(new object[] { "TestCam", "Model X1" }, extract.getMetadata(new FileInfo(jpeg)));
            // A file that is not an image yields "Not Image." once per requested property, and an
            // empty list of ids yields null rather than an empty array.
            Assert.Equal(new object[] { "Not Image.", "Not Image." }, extract.getMetadata(new FileInfo(text)));
            Assert.Null(new ExtractImageMetadata(new int[0]).getMetadata(new FileInfo(jpeg)));
        }

        [Fact]
        public void Md5HashesOfAFileMatchTheProgramsAndLeaveItClosed()
        {
            string jpeg = WriteJpeg("a.jpg");
            FileInfo info = new FileInfo(jpeg);

            string[] hashes = { JpegImageImprint_V_1_0_0.jpegImageHashMd5(info), JpegImageImprint_V_1_0_0.jpegSosImageHashMd5(info), GenericImageImprint.imageHashMd5(info) };
            // Opening the file for writing right after the three hash calls checks that they left
            // no handle blocking writers; nothing is written.
            File.OpenWrite(jpeg).Close();

            // The program prints its fields in flag order, so -j, -sos and -i line up with the
            // three library calls.
            Assert.Equal(Fields(Run("-j", "-sos", "-i"), jpeg), hashes);
        }

        [Fact]
        public void CounterCountsFilesAndFolders()
        {
            WriteText("a.txt", "a");
            WriteText("sub/b.txt", "b");
            WriteText("sub/deeper/c.txt", "c");
            FileCounter counter = new FileCounter();
            DirectoryProcessHandler handler = new DirectoryProcessHandler();
            handler.ActionOutput = null;
            handler.FileActions += counter.incrementFileCount;
            handler.DirectoryActions += counter.incrementDirectoryCount;

            handler.process(Dir, true);

            Assert.Equal(3, counter.FileCount);
            // Two folders are counted, sub and sub/deeper; the folder handed to process is not.
            Assert.Equal(2, counter.DirectoryCount);
        }

        [Fact]
        public void AttributesDescribeTheFile()
        {
            string path = WriteText("photos/IMG_0042.jpg", "data");
            DirectoryProcessHandler handler = new DirectoryProcessHandler();
            handler.ActionOutput = null;
            handler.FileActions += StandardAttributes.filename;
            handler.FileActions += StandardAttributes.filenameSerial;
            handler.FileActions += StandardAttributes.filenameSerialDigits;
            handler.FileActions += StandardAttributes.immediateDirectory;
            handler.FileActions += StandardAttributes.extension;
            handler.FileActions += StandardAttributes.md5;

            handler.process(path);

            // For IMG_0042.jpg the serial comes back as _0042 and its digits as 0042. The
            // immediate directory is the file's own folder name, and md5 is the content hash in
            // uppercase hex.
            Assert.Equal(new[] { new[] { "IMG_0042.jpg", "_0042", "0042", "photos", ".jpg", Md5(path) } }, Rows(handler));
        }
    }
}
