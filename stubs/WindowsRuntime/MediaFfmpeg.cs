// Stand-in for the Windows Runtime media engine (Windows only): the media classes of this folder
// (Windows.Media.Editing, .MediaProperties, .Transcoding) hand their work on to Debian's ffprobe and ffmpeg programs.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;

namespace Windows.Media
{
    /// <summary>What ffprobe tells of a media file: its duration and its first video and audio streams.</summary>
    internal sealed class MediaProbe
    {
        public TimeSpan Duration;
        public Dictionary<string, string> Video;
        public Dictionary<string, string> Audio;

        public static MediaProbe Run(string path)
        {
            var probe = new MediaProbe();
            Dictionary<string, string> section = null;
            Ffmpeg.Run("ffprobe", "-v error -show_entries format=duration:stream=codec_type,width,height,avg_frame_rate,r_frame_rate,sample_rate,channels -of default " + Ffmpeg.Quote(path), line =>
            {
                if (line.StartsWith("[/"))
                {
                    string type;
                    section.TryGetValue("codec_type", out type);
                    if (type == "video" && probe.Video == null) probe.Video = section;
                    if (type == "audio" && probe.Audio == null) probe.Audio = section;
                    double seconds;
                    if (line == "[/FORMAT]" && double.TryParse(section["duration"], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                        probe.Duration = TimeSpan.FromSeconds(seconds);
                }
                else if (line.StartsWith("["))
                {
                    section = new Dictionary<string, string>();
                }
                else if (section != null && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    section[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            });
            return probe;
        }

        /// <summary>The video frame rate as ffmpeg writes it ("25/1"); 30 when the file gives none.</summary>
        public string FrameRate
        {
            get
            {
                foreach (string key in new[] { "avg_frame_rate", "r_frame_rate" })
                {
                    string rate;
                    if (Video.TryGetValue(key, out rate) && rate.Contains("/") && !rate.StartsWith("0")) return rate;
                }
                return "30";
            }
        }
    }

    /// <summary>Runs ffprobe/ffmpeg and renders a list of clips into one mp4 file of a profile.</summary>
    internal static class Ffmpeg
    {
        /// <summary>
        /// Renders the clips in order, each trimmed and scaled into the profile's frame (letterboxed when the
        /// aspect differs), and joins them. A profile without audio gives a file without an audio stream; clips
        /// without sound get silence. Progress goes 0-100 from ffmpeg's out_time against the total length.
        /// </summary>
        public static void Render(IList<MediaClip> clips, MediaEncodingProfile profile, string output, Action<double> progress)
        {
            if (clips.Count == 0) throw new InvalidOperationException("The composition holds no clips.");
            if (profile.Video == null) throw new ArgumentException("The encoding profile has no video.");

            VideoEncodingProperties video = profile.Video;
            AudioEncodingProperties audio = profile.Audio;
            string layout = audio != null && audio.ChannelCount == 1 ? "mono" : "stereo";
            var args = new StringBuilder("-nostdin -hide_banner -v error -y");
            var graph = new StringBuilder();
            var joins = new StringBuilder();
            TimeSpan total = TimeSpan.Zero;

            for (int i = 0; i < clips.Count; i++)
            {
                MediaClip clip = clips[i];
                TimeSpan length = clip.OriginalDuration - clip.TrimTimeFromStart - clip.TrimTimeFromEnd;
                if (clip.TrimTimeFromStart < TimeSpan.Zero || length <= TimeSpan.Zero)
                    throw new ArgumentException(string.Format("Clip {0} is trimmed to nothing.", i));
                total += length;

                if (clip.IsImage)
                    args.AppendFormat(" -loop 1 -framerate {0} -t {1} -i {2}", video.FrameRate, Seconds(length), Quote(clip.SourcePath));
                else
                    args.AppendFormat(" -ss {0} -t {1} -i {2}", Seconds(clip.TrimTimeFromStart), Seconds(length), Quote(clip.SourcePath));

                graph.AppendFormat("[{0}:v]scale={1}:{2}:force_original_aspect_ratio=decrease,pad={1}:{2}:(ow-iw)/2:(oh-ih)/2,setsar=1,fps={3},format=yuv420p,setpts=PTS-STARTPTS[v{0}];",
                    i, video.Width, video.Height, video.FrameRate);
                joins.AppendFormat("[v{0}]", i);
                if (audio != null)
                {
                    if (clip.HasAudio)
                        graph.AppendFormat("[{0}:a]aresample={1},aformat=sample_fmts=fltp:channel_layouts={2},asetpts=PTS-STARTPTS[a{0}];", i, audio.SampleRate, layout);
                    else
                        graph.AppendFormat("anullsrc=r={1}:cl={2},atrim=duration={3},aformat=sample_fmts=fltp[a{0}];", i, audio.SampleRate, layout, Seconds(length));
                    joins.AppendFormat("[a{0}]", i);
                }
            }
            graph.Append(joins).AppendFormat("concat=n={0}:v=1:a={1}[v]{2}", clips.Count, audio != null ? 1 : 0, audio != null ? "[a]" : "");

            args.Append(" -filter_complex ").Append(Quote(graph.ToString())).Append(" -map [v]");
            if (audio != null) args.AppendFormat(" -map [a] -c:a aac -ar {0}", audio.SampleRate);
            args.Append(" -c:v libx264 -preset veryfast -pix_fmt yuv420p -movflags +faststart -f mp4 -progress pipe:1 -nostats ").Append(Quote(output));

            Run("ffmpeg", args.ToString(), line =>
            {
                long us;
                if (line.StartsWith("out_time_us=") && long.TryParse(line.Substring("out_time_us=".Length), out us))
                    progress(Math.Max(0, Math.Min(100, us / 10000.0 / total.TotalSeconds)));
                else if (line == "progress=end")
                    progress(100);
            });
        }

        /// <summary>Runs a program, hands each line of its output on, and throws with its error text when it fails.</summary>
        public static void Run(string program, string arguments, Action<string> onLine)
        {
            var info = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            var errors = new StringBuilder();
            using (Process process = Process.Start(info))
            {
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
                process.BeginErrorReadLine();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null) onLine(line);
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new IOException(string.Format("{0} failed ({1}): {2}", program, process.ExitCode, errors.ToString().Trim()));
            }
        }

        public static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        static string Seconds(TimeSpan t) => t.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
