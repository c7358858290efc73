using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace QuadaNor.Tests
{
    /// <summary>QuadaNor's wrappers start the tools from the ffmpeg folder beside QuadaNor.dll, as 005 calls them.</summary>
    public class WrapperTests : IClassFixture<MediaEditUwpFixture>, IDisposable
    {
        readonly MediaEditUwpFixture media;
        readonly string dir = Path.Combine(Path.GetTempPath(), "wrapper-" + Guid.NewGuid().ToString("N"));

        public WrapperTests(MediaEditUwpFixture media)
        {
            this.media = media;
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>Starts the tool and waits for Finished, as the callers' polling loops do.</summary>
        static T Run<T>(T pgm, Action<T> execute) where T : ffmpegBase
        {
            execute(pgm);
            var watch = Stopwatch.StartNew();
            while (!pgm.Finished && watch.Elapsed < TimeSpan.FromMinutes(2))
            {
                Thread.Sleep(200);
            }
            Assert.True(pgm.Finished);
            Assert.Null(pgm.Exception);
            return pgm;
        }

        [Theory]
        [InlineData(typeof(Pdf2ImgW7Pgm))]
        [InlineData(typeof(Pdf2ImgUwpPgm))]
        public void PdfBecomesOneJpegPerPage(Type wrapper)
        {
            // convertPdfToImage: the -pdfinfo check for the page count, then the conversion.
            string param = "\"" + TestPdf.Write(dir, new[] { "0 0 300 150", "0 0 150 300" }, null) + "\"" + " \"" + Path.Combine(dir, "out") + "\"";
            var info = Run((ffmpegBase)Activator.CreateInstance(wrapper), p => p.Execute(param + " -pdfinfo"));
            Assert.Equal(0, info.ExitCode);
            Assert.Contains("PDF-Info: TotalPagesCount: 2", info.Log.Split('\n'));

            var convert = Run((ffmpegBase)Activator.CreateInstance(wrapper), p => p.Execute(param));
            Assert.Equal(0, convert.ExitCode);
            Assert.Equal(100, convert.Progress);
            Assert.Equal(new[] { "001.jpeg", "002.jpeg" }, Directory.GetFiles(Path.Combine(dir, "out")).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Theory]
        [InlineData(typeof(Pdf2ImgW7Pgm))]
        [InlineData(typeof(Pdf2ImgUwpPgm))]
        public void WrongPdfPasswordGives102(Type wrapper)
        {
            string param = "\"" + TestPdf.Write(dir, new[] { "0 0 300 150" }, "secret") + "\"" + " \"" + Path.Combine(dir, "out") + "\"" + " -password \"wrong\"" + " -pdfinfo";

            Assert.Equal(102, Run((ffmpegBase)Activator.CreateInstance(wrapper), p => p.Execute(param)).ExitCode);
        }

        [Fact]
        public void MediaEditUwpPgmCutsAClip()
        {
            // VideoSnapshotWindow.createVideoCutParameterForUWP: 0:00:01 to 0:00:03.
            string output = Path.Combine(dir, "cut.mp4");
            var pgm = Run(new MediaEditUwpPgm(), p => p.Execute(string.Format("\"{0}\" \"{1}\" -clip {2:g} {3:g}", media.Video, output, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3))));

            Assert.Equal(0, pgm.ExitCode);
            Assert.Equal(100, pgm.Progress);
            Assert.Contains("Creating file... Progress:", pgm.Log);
            double seconds = double.Parse(MediaEditUwpFixture.Probe(output, "format=duration"), CultureInfo.InvariantCulture);
            Assert.InRange(seconds, 1.8, 2.2);
        }

        [Fact]
        public void FfprobeReportsDurationAndSize()
        {
            // VideoEditWindow: new ffprobeStreamPgm(file).Execute() blocks until the probe has finished.
            var probe = new ffprobeStreamPgm(media.Video);
            probe.Execute();

            Assert.True(probe.isOK);
            Assert.Equal(160, probe.Width);
            Assert.Equal(120, probe.Height);
            Assert.Equal("25/1", probe.Framerate);
            Assert.InRange(probe.Length, 2.9, 3.1);
        }

        [Fact]
        public void FfmpegPgmExtractsAStillFrame()
        {
            // VideoSnapshotWindow.createExtractImageParameterForFFmpeg, run as one ffmpeg_step.
            string image = Path.Combine(dir, "frame.png");
            string param = string.Format("-y -ss {0:g} -i \"{1}\" -vframes 1 -f image2 \"{2}\"", TimeSpan.FromSeconds(1.5), media.Video, image);
            var pgm = Run(new ffmpegPgm(), p => p.Execute(new ffmpeg_step { Parameter = param }));

            Assert.Equal(0, pgm.ExitCode);
            using (var frame = Image.FromFile(image))
            {
                Assert.Equal(new Size(160, 120), frame.Size);
            }
        }
    }
}
