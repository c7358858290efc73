using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Pdf2ImgUwp;
using Xunit;

namespace QuadaNor.Tests
{
    public class Pdf2ImgUwpTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "pdf2imguwp-" + Guid.NewGuid().ToString("N"));

        public Pdf2ImgUwpTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void WritesOneImagePerPageFittedToMaxSize()
        {
            // 720x1440 points are 960x1920 pixels at 96 dpi, halved and encoded as JPEG; 300x150 points
            // (400x200 pixels) fit, so the page is rendered as JPEG and copied as it is.
            string pdf = TestPdf.Write(dir, new[] { "0 0 720 1440", "0 0 300 150" }, null);
            string output = Path.Combine(dir, "out");

            Assert.Equal(0, new MyPdf2Img(new[] { pdf, output }).process());

            Assert.Equal(new[] { "001.jpeg", "002.jpeg" }, Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(n => n));
            using (var page1 = Image.FromFile(Path.Combine(output, "001.jpeg")))
            using (var page2 = Image.FromFile(Path.Combine(output, "002.jpeg")))
            {
                Assert.Equal(new Size(480, 960), page1.Size);
                Assert.Equal(ImageFormat.Jpeg, page1.RawFormat);
                Assert.Equal(new Size(400, 200), page2.Size);
                Assert.Equal(ImageFormat.Jpeg, page2.RawFormat);
            }
        }

        [Fact]
        public void WrongPasswordGives102()
        {
            string pdf = TestPdf.Write(dir, new[] { "0 0 300 150" }, "secret");

            Assert.Equal(102, new MyPdf2Img(new[] { pdf, Path.Combine(dir, "out"), "-password", "wrong" }).process());
        }

        [Theory]
        [InlineData("-from 3 -to 3", 106)]
        [InlineData("-to 3", 107)]
        public void PageRangeBeyondTheDocumentIsRefused(string range, int rc)
        {
            string pdf = TestPdf.Write(dir, new[] { "0 0 300 150", "0 0 300 150" }, null);
            string output = Path.Combine(dir, "out");

            Assert.Equal(rc, new MyPdf2Img(new[] { pdf, output }.Concat(range.Split(' ')).ToArray()).process());
            Assert.Empty(Directory.GetFiles(output));
        }
    }
}
