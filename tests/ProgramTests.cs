/*
 * xUnit tests that run the pptCompress program in-process through its entry point. Each test
 * builds a zip package from named entries in its own temp directory and runs the program with an
 * input path, an output path and "50". It then reads entries back to check that images were
 * re-encoded, XML was trimmed or kept, or no output was written. Tests share Environment.ExitCode,
 * so a test that sets it must reset it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using ImageMagick;
using Xunit;

namespace pptCompress.Tests
{
    // 每個測試用自己的輸入檔名, 因為程式把暫存檔以輸入檔名放在自己的組件旁邊
    public class ProgramTests
    {
        /// <summary>
        /// A new GUID per test instance keeps each test's files apart. The directory is never
        /// deleted.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pptCompress-" + Guid.NewGuid())).FullName;

        private static void Run(params string[] args)
        {
            // The args array is wrapped as the single argument of the entry point. An exception
            // thrown by the program therefore reaches the test as a TargetInvocationException.
            Assembly.Load("pptCompress").EntryPoint.Invoke(null, new object[] { args });
        }

        private static byte[] Noise(MagickFormat format)
        {
            // A plasma render with random noise, saved at quality 100, is large and hard to
            // compress, so re-encoding it at quality 50 should make it smaller.
            using (var image = new MagickImage("plasma:", 120, 120))
            {
                image.AddNoise(NoiseType.Random);
                image.Quality = 100;
                return image.ToByteArray(format);
            }
        }

        private string MakeDocument(string name, params (string Name, byte[] Data)[] entries)
        {
            var path = Path.Combine(dir, name);
            // Disposing the ZipOutputStream finishes the archive's directory and closes the
            // underlying file.
            using (var zip = new ZipOutputStream(File.Create(path)))
            {
                foreach (var entry in entries)
                {
                    zip.PutNextEntry(new ZipEntry(entry.Name));
                    zip.Write(entry.Data, 0, entry.Data.Length);
                }
            }
            return path;
        }

        private static byte[] Read(string path, string entryName)
        {
            // Copies the whole named entry into memory. The entry is expected to exist.
            using (var zip = new ZipFile(path))
            using (var stream = zip.GetInputStream(zip.GetEntry(entryName)))
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        private static string Text(string path, string entryName) => Encoding.UTF8.GetString(Read(path, entryName));

        [Fact]
        public void CompressReencodesEveryImageAndWritesOutput()
        {
            byte[] jpg = Noise(MagickFormat.Jpeg), png = Noise(MagickFormat.Png);
            var input = MakeDocument("job1.pptx", ("ppt/media/image2.jpg", jpg), ("ppt/media/image3.jpeg", jpg), ("ppt/media/image4.png", png));
            var output = Path.Combine(dir, "job1-small.pptx");
            var original = File.ReadAllBytes(input);

            Run(input, output, "50");

            // The input file must come back byte-for-byte unchanged.
            Assert.Equal(original, File.ReadAllBytes(input));
            Assert.True(File.Exists(output));
            Assert.True(Read(output, "ppt/media/image2.jpg").Length < jpg.Length);
            Assert.True(Read(output, "ppt/media/image3.jpeg").Length < jpg.Length);
            var newPng = Read(output, "ppt/media/image4.png");
            // The PNG is checked for changed content and an unchanged 120-pixel width rather than
            // a smaller size.
            Assert.NotEqual(png, newPng);
            using (var image = new MagickImage(newPng))
            {
                Assert.Equal(120u, image.Width);
            }
        }

        [Fact]
        public void LeavesNoOutputWhenAnImageCannotBeRead()
        {
            var input = MakeDocument("job1-bad.pptx", ("ppt/media/image2.jpg", Encoding.UTF8.GetBytes("not a jpeg")));
            var output = Path.Combine(dir, "job1-bad-small.pptx");

            Run(input, output, "50");

            // A file that is not a valid image is reported through exit code 1, not by an
            // exception. The code is reset so later tests see 0.
            Assert.Equal(1, Environment.ExitCode);
            Environment.ExitCode = 0;
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void TrimsXmlWhenThereIsNoPhoto()
        {
            var types = "  <Types> </p><p> x </Types>  ";
            var input = MakeDocument("job2.pptx", ("[Content_Types].xml", Encoding.UTF8.GetBytes(types)),
                ("ppt/slides/slide1.xml", Encoding.UTF8.GetBytes("  <p:sld> a </p><p> b <p></p></p:sld>  ")), ("ppt/empty.xml", new byte[0]));
            var output = Path.Combine(dir, "job2-small.pptx");

            Run(input, output, "50");

            // The slide loses its outer spaces and the empty "<p></p>" pair.
            Assert.Equal("<p:sld> a </p><p> b </p:sld>", Text(output, "ppt/slides/slide1.xml"));
            // [Content_Types].xml must stay unchanged even though it holds the same patterns, and
            // the empty entry must stay empty.
            Assert.Equal(types, Text(output, "[Content_Types].xml"));
            Assert.Empty(Read(output, "ppt/empty.xml"));
        }

        [Fact]
        public void KeepsXmlWhenThereIsAPhotoBackground()
        {
            var xml = "  <w:doc> a </p><p> b </w:doc>  ";
            var jpg = Noise(MagickFormat.Jpeg);
            var input = MakeDocument("job3.docx", ("word/document.xml", Encoding.UTF8.GetBytes(xml)), ("word/media/image1.jpg", jpg));
            var output = Path.Combine(dir, "job3-small.docx");

            Run(input, output, "50");

            // When the package contains a photo, XML is left as it was while the image still
            // shrinks.
            Assert.Equal(xml, Text(output, "word/document.xml"));
            Assert.True(Read(output, "word/media/image1.jpg").Length < jpg.Length);
        }

        [Fact]
        public void ReturnsQuietlyWithoutArgumentsOrInput()
        {
            var output = Path.Combine(dir, "job4-small.pptx");

            Run();
            Run(Path.Combine(dir, "job4.pptx"), output, "50");

            // Neither a call with no arguments nor one with a missing input may create any file in
            // the directory.
            Assert.Empty(Directory.GetFiles(dir));
        }
    }
}
