/*
 * Records a rectangle of the desktop to an H.264 file by running ffmpeg.exe with the gdigrab
 * input. Execute(fn, area, ...) saves its arguments on first use, builds the option list in
 * generateCapture and passes it to Execute(String), which starts the hidden process and a thread
 * running exeThread. That thread reads ffmpeg's standard error, tracks the encoded time in Done
 * until the closing summary, and then waits for exit. If ffmpeg failed with a capture-area
 * message, ffmpeg_bug_retry shrinks the saved rectangle and runs once more. Otherwise the log,
 * start and exit times are stored and Finished is set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;

namespace QuadaNor
{
    public class VideoCapture : ffmpegBase
    {
        /// <summary>
        /// Set by the first retry. Afterwards, Execute no longer overwrites the saved arguments,
        /// and ffmpeg_bug_retry refuses further retries.
        /// </summary>
        protected bool retried=false;

        private String Exe = "ffmpeg.exe";

        public VideoCapture()
        {
        }

        /// <summary>
        /// Returns false without running anything when a retry has already been made, so a second
        /// capture-area failure is finished normally. Otherwise it shrinks the saved area by 2 in
        /// each dimension and rebuilds the arguments from the saved fields. For example, 801x601
        /// becomes 799x599, which generateCapture rounds to 798x598. It then starts ffmpeg again,
        /// and returning true tells exeThread to leave Finished for the new run.
        /// </summary>
        protected virtual bool ffmpeg_bug_retry()
        {
            if (retried)
            {
                try { Trace.TraceError("maybe ffmpeg_bug : Nested!"); }
                catch { }
                return false;
            }
            _area.Width = _area.Width - 2;
            _area.Height = _area.Height - 2;

            retried = true;
            String param = generateCapture( _fn, _area, _duration, _showCursor, _scale, _maxWH );

            // The failed run's output is cleared so the retried run's log stands alone.
            sbLog.Clear();
            sbErr.Clear();
            Execute(param);
            return true;
        }

        /// <summary>
        /// Arguments of the first Execute call, kept so ffmpeg_bug_retry can rebuild the command
        /// with a smaller area.
        /// </summary>
        private String _fn;
        private Rect _area;
        private int _duration;
        private bool _showCursor;
        private bool _scale;
        private int _maxWH;

        /// <summary>
        /// When scale is true, maxWH caps the longer output side. The duration value is passed to
        /// ffmpeg's -t option.
        /// </summary>
        public void Execute( String fn, Rect area, int duration, bool showCursor = true, bool scale = true, int maxWH = 1280 )
        {
            // Once retried is set, the saved arguments are left unchanged.
            if (!retried)
            {
                _fn = fn;
                _area = area;
                _duration = duration;
                _showCursor = showCursor;
                _scale = scale;
                _maxWH = maxWH;
            }

            String param = generateCapture( fn, area, duration, showCursor, scale, maxWH );
            Execute(param);
        }
        private String generateCapture(String fn, Rect area, int duration, bool showCursor, bool scale, int maxWH)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int offset_x = (int)area.Left;
            int offset_y = (int)area.Top;
            int video_size_x = (int)area.Width;
            int video_size_y = (int)area.Height;
            // Masking off bit 0 rounds each size down to an even number, which yuv420p needs, e.g.
            // 1023 becomes 1022. The mask also clears the top four bits.
            video_size_x = video_size_x & 0x0FFFFFFE;
            video_size_y = video_size_y & 0x0FFFFFFE;

            // Each option is appended on its own line, and Execute(String) later joins them by
            // replacing the line breaks with spaces.
            sb.AppendLine("-hide_banner");
            sb.AppendLine("-f gdigrab");
            sb.AppendLine("-probesize 100M");
            sb.AppendLine("-framerate 10");
            sb.AppendLine(String.Format("-draw_mouse {0}", showCursor ? 1:0 ));
            sb.AppendLine(String.Format("-video_size {0}x{1}", video_size_x, video_size_y));
            sb.AppendLine(String.Format("-offset_x {0}", offset_x));
            sb.AppendLine(String.Format("-offset_y {0}", offset_y));
            sb.AppendLine("-i desktop");
            sb.AppendLine("-y");
            sb.AppendLine("-vcodec libx264");
            sb.AppendLine("-pix_fmt yuv420p");
            sb.AppendLine("-preset:v ultrafast");//libx264
            sb.AppendLine("-profile:v baseline");
            sb.AppendLine("-tune stillimage");
            if (scale)
            {
                bool IsChanged = false;
                // Only the longer side is compared with maxWH, and the other side is scaled by the
                // same ratio and rounded down to even. Example: 1920x1080 with maxWH 1280 gives
                // 1080*1280/1920 = 720, so the filter is scale=w=1280:h=720. A capture within the
                // cap adds no filter.
                if (video_size_x > video_size_y)
                {
                    if (video_size_x > maxWH)
                    {
                        video_size_y = (int)((double)video_size_y * maxWH / video_size_x);
                        video_size_y = video_size_y & 0x0FFFFFFE;
                        video_size_x = maxWH;
                        IsChanged = true;
                    }
                }
                else
                {
                    if (video_size_y > maxWH)
                    {
                        video_size_x = (int)((double)video_size_x * maxWH / video_size_y);
                        video_size_x = video_size_x & 0x0FFFFFFE;
                        video_size_y = maxWH;
                        IsChanged = true;
                    }
                }

                if (IsChanged)
                    sb.AppendLine(String.Format("-vf scale=w={0}:h={1}", video_size_x, video_size_y));
            }
            // This expression forces a key frame every two seconds of output time.
            sb.AppendLine("-force_key_frames expr:gte(t,n_forced*2)");
            sb.AppendLine("-segment_time 2");
            sb.AppendLine(String.Format("-t {0}", duration));
            // Quoting the output name keeps a path with spaces as one argument.
            sb.AppendLine(String.Format("\"{0}\"", fn));
            return sb.ToString();
        }
        /// <summary>
        /// Filled from the process start and exit times when the final run ends.
        /// </summary>
        public virtual DateTime StarTime { get; protected set; }
        public virtual DateTime FinishTime { get; protected set; }

        public override void Execute(ffmpeg_step step)
        {
            CurrentStep = step;
            DoneOfSteps = 0;
            NumberOfSteps = 1;
            Duration = step.Duration;
            Execute(step.Parameter);
        }

        public override void Execute(ffmpeg_steps _steps)
        {
        }

        public override void Execute(String _param)
        {
            String param = _param.Replace("\r\n", " ");

            Finished = false;
            Done = TimeSpanZero;
            Progress = 0;
            ExitCode = 0;

            process = new System.Diagnostics.Process();
            StartInfo = process.StartInfo;
            StartInfo.FileName = Path.Combine(path, Exe);
            StartInfo.Arguments = param;
            StartInfo.UseShellExecute = false;
            StartInfo.CreateNoWindow = true;
            // Only standard error is redirected, because ffmpeg writes its banner, status lines
            // and summary there.
            StartInfo.RedirectStandardOutput = false;
            StartInfo.RedirectStandardError = true;
            StartInfo.RedirectStandardInput = true;
            process.EnableRaisingEvents = false;

            process.Start();

            Thread t1 = new Thread(new ThreadStart(exeThread));
            t1.Start();
        }

        private void exeThread()
        {
            Thread.Sleep(200);
            bool isStarted = false;
            while (!isStarted)
            {
                try
                {
                    int id = process.Id;
                    isStarted = true;
                }
                catch
                {
                }
                if (!isStarted) Thread.Sleep(1000);
            }

            try
            {
                String line;
                bool prelog = true;
                // Lines up to the "Press [q] to stop" banner are only logged. After that, each
                // status line's time= value updates Done, and the loop ends at the first line
                // containing "video:".
                while (true)
                {
                    // If the stream ends before a "video:" line, ReadLine returns null, and the
                    // Contains call throws into the catch.
                    line = process.StandardError.ReadLine();
                    sbLog.AppendLine(line);

                    if (prelog)
                    {
                        if (line.Contains("Press [q] to stop, [?] for help"))
                            prelog = false;
                        continue;
                    }

                    if (line.Contains("time="))
                    {
                        int i = line.IndexOf("time=");
                        // Example: "frame=34 ... time=00:00:03.40 bitrate=..." yields the token
                        // 00:00:03.40, parsed as 3.4 seconds. A token that fails to parse sets
                        // Done to TimeSpan.Zero.
                        string[] parts = line.Substring(i + "time=".Length).Split(new char[] { ' ', '=' }, StringSplitOptions.RemoveEmptyEntries);
                        TimeSpan ts;
                        TimeSpan.TryParse(parts[0], out ts);
                        Done = ts;
                    }
                    else if (line.Contains("video:"))
                    {
                        break;
                    }
                }

                // After the summary line, the thread waits briefly and then drains the remaining
                // lines into the log until end of stream.
                Thread.Sleep(100);
                if(!process.StandardError.EndOfStream )
                {
                    while (!process.StandardError.EndOfStream)
                    {
                        line = process.StandardError.ReadLine();
                        sbLog.AppendLine(line);
                    }
                }
            }
            catch (Exception ex)
            {
                Exception = ex;
            }
            finally
            {
                // The log is scanned for the capture-area message only on a non-zero exit code,
                // and the first matching line flags the run for a retry.
                bool ffmpeg_bug = false;
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    foreach (string l in sbLog.ToString().Split('\n'))
                    {
                        if (l.Contains("Capture area") && l.Contains("extends outside window area"))
                        {
                            ffmpeg_bug = true;
                            try { Trace.TraceError("maybe ffmpeg_bug " + sbLog.ToString()); } catch { }
                            break;
                        }
                    }
                }
                // When a retry starts, a new process and thread take over, so this thread leaves
                // log, times and Finished for that run to fill.
                if (ffmpeg_bug && ffmpeg_bug_retry())
                {
                    try { Trace.TraceError("maybe ffmpeg_bug : Retried"); } catch { }
                }
                else
                {
                    log = sbLog.ToString();
                    err = sbErr.ToString();
                    sbLog = null;
                    sbErr = null;
                    if (retried && process.ExitCode == 0)
                    {
                        try { Trace.TraceError("maybe ffmpeg_bug : Retry OK : " + log); } catch { }
                    }
                    // After a retry, these times describe only the retried process.
                    StarTime = process.StartTime;
                    FinishTime = process.ExitTime;
                    Finished = true;
                }
            }
        }
    }
}
