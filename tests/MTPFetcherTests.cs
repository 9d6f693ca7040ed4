/*
 * Runs the fetcher's commands against a phone built as a folder tree under a fresh temporary
 * folder, which WPDMTP_DEVICES names. Each test writes files with Put, using the Png and Jpeg
 * builders for image bytes, then calls Run and checks the parsed JSON answer. A file's handle is
 * looked up by name through getfilelist, so most tests rely on that command working. The
 * environment variable is process-wide, so the tests run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

// The tests point WPDMTP_DEVICES at a phone of their own, for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MTPFetcher.Tests
{
    public class MTPFetcherTests : IDisposable
    {
        /// <summary>
        /// Each file's last-write time is this fixed local time plus some days, so a date check can
        /// compare exact values.
        /// </summary>
        static readonly DateTime Modified = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Local);

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own random devices
        /// folder.
        /// </summary>
        readonly string devices = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string storage;

        public MTPFetcherTests()
        {
            // One phone, "Phone", with one storage, "Internal Storage".
            storage = Path.Combine(devices, "Phone", "Internal Storage");
            Directory.CreateDirectory(storage);
            Environment.SetEnvironmentVariable("WPDMTP_DEVICES", devices);
        }

        public void Dispose()
        {
            // Recursive delete removes the phone and everything the test wrote.
            Directory.Delete(devices, true);
        }

        // The file's bytes as written under the storage, the given days after Modified
        byte[] Put(string path, byte[] content, int days = 0)
        {
            // Forward slashes in the relative paths work with Path.Combine on both Windows and
            // Unix.
            string full = Path.Combine(storage, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllBytes(full, content);
            // The days offset lets selection tests decide which config file is newest.
            File.SetLastWriteTime(full, Modified.AddDays(days));
            return content;
        }

        static byte[] Png(int width, int height)
        {
            // Width and height go in the low bytes of IHDR's big-endian fields at offsets 16 and
            // 20, so each must be below 256.
            byte[] data = { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R',
                0, 0, 0, (byte)width, 0, 0, 0, (byte)height, 8, 2, 0, 0, 0 };
            return data;
        }

        // A JPEG with a comment before its SOF0 header
        static byte[] Jpeg(int width, int height)
        {
            // SOI, then a 4-byte comment segment, then SOF0 at offset 8 with height at 13-14 and
            // width at 15-16. A parser must skip the comment to find the size; the whole array is
            // 23 bytes, the size the tests expect.
            byte[] data = { 0xFF, 0xD8, 0xFF, 0xFE, 0, 4, (byte)'h', (byte)'i', 0xFF, 0xC0, 0, 11, 8, 0, (byte)height, 0, (byte)width, 1, 1, 0x11, 0, 0xFF, 0xD9 };
            return data;
        }

        static JToken Run(params string[] args)
        {
            using (StreamReader reader = new StreamReader(new MTPFetcher().Execute(args)))
            {
                return JToken.Parse(reader.ReadToEnd());
            }
        }

        static string Param(params uint[] handleIds)
        {
            return new JObject(new JProperty("handle_id", handleIds)).ToString();
        }

        uint Handle(string fileName)
        {
            // Single throws unless exactly one listed file has the name.
            return (uint)Run("getfilelist").Single(f => (string)f["file_name"] == fileName)["handle_id"];
        }

        [Fact]
        public void GetFileListListsNonEmptyImagesBelowDCIM()
        {
            Put("DCIM/a.JPG", Jpeg(4, 3));
            Put("DCIM/100ANDRO/b.png", Png(2, 2));
            Put("DCIM/empty.png", new byte[0]);
            Put("DCIM/notes.txt", new byte[] { 1, 2 });
            Put("Pictures/c.jpg", Jpeg(4, 3));

            JToken list = Run("getfilelist");

            // a.JPG matches despite its upper-case extension, and b.png is found in a subfolder.
            // The empty file, the text file and the image outside DCIM are left out.
            Assert.Equal(new[] { "a.JPG", "b.png" }, list.Select(f => (string)f["file_name"]));
            Assert.Equal(23, (long)list[0]["file_size"]);
            // date_modified is milliseconds since the Unix epoch, in UTC.
            Assert.Equal((long)(Modified.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalMilliseconds, (long)list[0]["date_modified"]);
            Assert.NotEqual((uint)list[0]["handle_id"], (uint)list[1]["handle_id"]);
        }

        [Fact]
        public void GetFileInfoAnswersKnownHandlesOnly()
        {
            Put("DCIM/a.jpg", Jpeg(40, 30));
            Put("DCIM/b.png", Png(20, 10));

            // 12345 is expected to match no file, so its entry is dropped and two answers remain.
            JToken infos = Run("getfileinfo", "-p", Param(Handle("a.jpg"), 12345, Handle("b.png")));

            Assert.Equal(2, infos.Count());
            Assert.Equal("a.jpg", (string)infos[0]["Filename"]);
            Assert.Equal(new[] { 40, 30, 23 }, new[] { "ImagePixWidth", "ImagePixHeight", "ObjectCompressedSize" }.Select(k => (int)infos[0][k]));
            Assert.Equal(new[] { 20, 10 }, new[] { "ImagePixWidth", "ImagePixHeight" }.Select(k => (int)infos[1][k]));
            // DateModified is the local write time as yyyyMMddTHHmmss, the stub's ObjectInfo
            // string.
            Assert.Equal("20200102T030405", (string)infos[1]["DateModified"]);
        }

        [Fact]
        public void DeleteFileRemovesTheFile()
        {
            Put("DCIM/a.jpg", Jpeg(4, 3));
            Put("DCIM/b.jpg", Jpeg(4, 3));
            uint handle = Handle("b.jpg");

            JToken answer = Run("deletefile", "-p", Param(handle, 12345));

            // del_flag comes back as the strings "true" and "false", one entry per handle in
            // request order.
            Assert.Equal(new[] { "true", "false" }, answer.Select(d => (string)d["del_flag"]));
            Assert.False(File.Exists(Path.Combine(storage, "DCIM/b.jpg")));
            Assert.Equal(handle, (uint)answer[0]["handle_id"]);
            Assert.Equal("a.jpg", (string)Run("getfilelist").Single()["file_name"]);
        }

        [Fact]
        public void GetFileAnswersTheImagesBytes()
        {
            byte[] jpeg = Put("DCIM/a.jpg", Jpeg(40, 30));
            byte[] png = Put("DCIM/b.png", Png(20, 10));
            Put("DCIM/c.jpg", Encoding.ASCII.GetBytes("not an image"));

            JToken files = Run("getfile", "-p", Param(Handle("a.jpg"), Handle("b.png"), Handle("c.jpg"), 12345));

            // c.jpg is listed by its name but is not an image, so it answers null with size 0,
            // like the unknown handle.
            Assert.Equal(new[] { Convert.ToBase64String(jpeg), Convert.ToBase64String(png), null, null }, files.Select(f => (string)f["file_image"]));
            Assert.Equal(new[] { jpeg.Length, png.Length, 0, 0 }, files.Select(f => (int)f["data_size"]));
            Assert.Equal(12345u, (uint)files[3]["handle_id"]);
        }

        [Fact]
        public void GetThumbnailAnswersThePhonesThumbnail()
        {
            byte[] png = Put("DCIM/b.png", Png(20, 10));

            JToken thumbnails = Run("getthumbnail", "-p", Param(Handle("b.png"), 12345));

            // The stub keeps no separate thumbnails, so a file's thumbnail is its own bytes.
            Assert.Equal(Convert.ToBase64String(png), (string)thumbnails[0]["file_image"]);
            Assert.Null((string)thumbnails[1]["file_image"]);
            Assert.Equal(12345u, (uint)thumbnails[1]["handle_id"]);
        }

        [Fact]
        public void GetSelectedFileListOfAnAndroidPhoneReadsItsNewestSelection()
        {
            Put("DCIM/a.jpg", Jpeg(4, 3));
            Put("DCIM/b.png", Png(2, 2));
            Put("DCIM/c.jpg", Jpeg(4, 3));
            Assert.Empty(Run("getselectedfilelist"));

            Put("DCIM/old.bmp", Encoding.ASCII.GetBytes("haokan\nc.jpg\n"));
            // The file dated one day later wins. Its CRLF lines match B.PNG case-insensitively and
            // drop missing.jpg, and the result keeps the file's line order with the config file
            // last.
            Put("DCIM/new.bmp", Encoding.ASCII.GetBytes("haokan\r\nB.PNG\r\nmissing.jpg\r\na.jpg\r\n"), 1);

            JToken selected = Run("getselectedfilelist");

            Assert.Equal(new[] { "b.png", "a.jpg", "new.bmp" }, selected.Select(f => (string)f["file_name"]));
            Assert.Equal(new[] { "false", "false", "true" }, selected.Select(f => (string)f["config_file"]));
        }

        [Fact]
        public void GetSelectedFileListOfAnIPhoneReadsItsTwoNewestFolders()
        {
            // The stub trims the trailing newline, giving the manufacturer "Apple Inc.".
            File.WriteAllText(Path.Combine(devices, "Phone", "manufacturer"), "Apple Inc.\n");
            Put("DCIM/100APPLE/IMG_1.jpg", Jpeg(4, 3));
            Put("DCIM/100APPLE/late.bmp", Encoding.ASCII.GetBytes("haokan\nIMG_1.jpg\n"), 2);
            Put("DCIM/101APPLE/IMG_2.jpg", Jpeg(4, 3));
            Put("DCIM/101APPLE/select.bmp", Encoding.ASCII.GetBytes("haokan\nIMG_2.jpg\nIMG_3.jpg\n"), 1);
            Put("DCIM/102APPLE/IMG_3.jpg", Jpeg(4, 3));
            string[] oldestFirst = { "100APPLE", "102APPLE", "101APPLE" };
            // Folder times are set after Put because writing files changes a folder's last-write
            // time. This makes 101APPLE newest and 102APPLE second.
            for (int i = 0; i < oldestFirst.Length; i++)
            {
                Directory.SetLastWriteTime(Path.Combine(storage, "DCIM", oldestFirst[i]), Modified.AddDays(i));
            }

            JToken selected = Run("getselectedfilelist");

            // 100APPLE is skipped even though late.bmp has the newest file time, while IMG_3 is
            // found in the other chosen folder.
            Assert.Equal(new[] { "IMG_2.jpg", "IMG_3.jpg", "select.bmp" }, selected.Select(f => (string)f["file_name"]));
            Assert.Equal("true", (string)selected[2]["config_file"]);
        }

        [Fact]
        public void ErrorsAnswerAnErrorCode()
        {
            Put("DCIM/a.jpg", Jpeg(4, 3));

            Assert.Equal(uint.MaxValue, (uint)Run("nosuchverb")["error_code"]);
            // getfile without -p is an error, like an unknown verb.
            Assert.Equal(uint.MaxValue, (uint)Run("getfile")["error_code"]);

            Environment.SetEnvironmentVariable("WPDMTP_DEVICES", null);
            Assert.Equal(1u, (uint)Run("getfilelist")["error_code"]);
            // DCIM has no subfolders, so again no phone is found.
            Environment.SetEnvironmentVariable("WPDMTP_DEVICES", Path.Combine(storage, "DCIM"));
            Assert.Equal(1u, (uint)Run("getfileinfo", "-p", Param(1))["error_code"]);
        }
    }
}
