using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using MediaEditUwp;
using Xunit;

namespace QuadaNor.Tests
{
    /// <summary>Makes a 3 s 160x120 video with sound and a still image with ffmpeg, once for the class.</summary>
    public class MediaEditUwpFixture : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "mediaedituwp-" + Guid.NewGuid().ToString("N"));
        public string Video => Path.Combine(Folder, "in.mp4");
        public string Image => Path.Combine(Folder, "pic.jpg");

        public MediaEditUwpFixture()
        {
            Directory.CreateDirectory(Folder);
            Run("ffmpeg", $"-v error -y -f lavfi -i testsrc=size=160x120:rate=25 -f lavfi -i sine=sample_rate=44100 -t 3 -c:v libx264 -pix_fmt yuv420p -c:a aac \"{Video}\"");
            Run("ffmpeg", $"-v error -y -f lavfi -i color=c=red:size=100x150 -frames:v 1 \"{Image}\"");
        }

        public static string Run(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }

        /// <summary>One ffprobe entry of the file, e.g. "format=duration" or "stream=width".</summary>
        public static string Probe(string file, string entry, string streams = "v:0")
        {
            return Run("ffprobe", $"-v error -select_streams {streams} -show_entries {entry} -of csv=p=0 \"{file}\"").Trim();
        }

        public void Dispose() => Directory.Delete(Folder, true);
    }

    public class MediaEditUwpTests : IClassFixture<MediaEditUwpFixture>
    {
        readonly MediaEditUwpFixture media;

        public MediaEditUwpTests(MediaEditUwpFixture media) { this.media = media; }

        string Output(string name) => Path.Combine(media.Folder, name);

        [Fact]
        public void ClipAndImageAreJoinedIntoOneMp4()
        {
            string output = Output("joined.mp4");
            int rc = new MyMediaEdit(new[] { media.Video, output, "-clip", "00:00:01", "00:00:03", "-image", media.Image, "00:00:02" }).process();

            Assert.Equal(0, rc);
            double seconds = double.Parse(MediaEditUwpFixture.Probe(output, "format=duration"), CultureInfo.InvariantCulture);
            Assert.InRange(seconds, 3.8, 4.2);
            Assert.Equal("160,120", MediaEditUwpFixture.Probe(output, "stream=width,height"));
            Assert.Equal("audio", MediaEditUwpFixture.Probe(output, "stream=codec_type", "a:0"));
        }

        [Fact]
        public void ResizeAloneTranscodesTheInputAndAQuarterTurnSwapsTheSize()
        {
            string output = Output("resized.mp4");
            int rc = new MyMediaEdit(new[] { media.Video, output, "-resize", "96", "64", "-rotate", "90" }).process();

            Assert.Equal(0, rc);
            Assert.Equal("64,96", MediaEditUwpFixture.Probe(output, "stream=width,height"));
            double seconds = double.Parse(MediaEditUwpFixture.Probe(output, "format=duration"), CultureInfo.InvariantCulture);
            Assert.InRange(seconds, 2.8, 3.2);
        }

        [Fact]
        public void MuteAloneKeepsTheWholeVideoWithoutSound()
        {
            string output = Output("muted.mp4");
            int rc = new MyMediaEdit(new[] { media.Video, output, "-mute" }).process();

            Assert.Equal(0, rc);
            double seconds = double.Parse(MediaEditUwpFixture.Probe(output, "format=duration"), CultureInfo.InvariantCulture);
            Assert.InRange(seconds, 2.8, 3.2);
            Assert.Equal("", MediaEditUwpFixture.Probe(output, "stream=codec_type", "a"));
        }

        [Fact]
        public void BadClipTimeExits3()
        {
            string output = Output("badtime.mp4");
            Assert.Equal(3, new MyMediaEdit(new[] { media.Video, output, "-clip", "00:00:xx", "00:00:02" }).process());
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void MissingImageExits6()
        {
            string output = Output("noimage.mp4");
            Assert.Equal(6, new MyMediaEdit(new[] { media.Video, output, "-image", Output("missing.jpg"), "00:00:01" }).process());
            Assert.False(File.Exists(output));
        }
    }
}
