/*
 * Runs ffmpeg.exe as a child process, for one parameter string or for a chain of steps. A worker
 * thread reads standard error, collects it into the log and turns "time=" values into Done and
 * Progress. In chain mode, each step that exits with 0 and was not aborted starts the next from
 * exeThread's finally block. Finished is set when the last step ends or one fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;

namespace QuadaNor {
    /// <summary>
    /// One ffmpeg run: Parameter is the argument text, and Duration is the expected length used as
    /// the divisor for Progress.
    /// </summary>
    public class ffmpeg_step {
        public string Title { get; set; }
        public string Parameter { get; set; }
        public TimeSpan Duration { get; set; }
    }
    public class ffmpeg_steps : List<ffmpeg_step> {
    }

    public class ffmpegPgm : ffmpegBase {
        /// <summary>
        /// Joined with the base's path to build the executable location.
        /// </summary>
        string Exe = "ffmpeg.exe";

        /// <summary>
        /// Chain state set by Execute(ffmpeg_steps) and read in exeThread's finally block to start
        /// the next step.
        /// </summary>
        bool multiSteps;
        int indx;
        ffmpeg_steps steps;

        public ffmpegPgm() { }
        public override void Execute(ffmpeg_step step) {
            CurrentStep = step;
            DoneOfSteps = 0;
            NumberOfSteps = 1;

            this.Duration = step.Duration;
            this.Execute(step.Parameter);
        }

        /// <summary>
        /// A null or empty list starts nothing and leaves Finished as it was.
        /// </summary>
        public override void Execute(ffmpeg_steps _steps) {
            if (_steps != null &&
                _steps.Count > 0) {
                multiSteps = true;
                steps = _steps;
                indx = 0;
                CurrentStep = steps[indx];
                DoneOfSteps = 0;
                NumberOfSteps = steps.Count;

                this.Duration = steps[indx].Duration;
                this.Execute(steps[indx].Parameter);
            }
        }
        public override void Execute(string _param) {
            // Line breaks become spaces so multi-line parameter text forms one argument string.
            string argv = _param.Replace("\r\n", " ");

            this.Finished = false;
            this.Done = TimeSpanZero;
            this.Progress = 0;
            this.ExitCode = 0;

            this.process = new Process();
            this.StartInfo = process.StartInfo;
            this.StartInfo.FileName = Path.Combine(path, this.Exe);
            this.StartInfo.Arguments = argv;
            this.StartInfo.UseShellExecute = false;
            this.StartInfo.CreateNoWindow = true;
            this.StartInfo.RedirectStandardOutput = false;
            // Standard error is read because that is where ffmpeg writes its banner and progress
            // lines.
            this.StartInfo.RedirectStandardError = true;
            this.StartInfo.RedirectStandardInput = true;

            this.process.EnableRaisingEvents = false;
            this.process.Start();

            // Execute returns at once; reading the output and finishing happen on this thread.
            Thread thread = new Thread(this.exeThread);
            thread.Start();
        }

        protected virtual void exeThread() {
            Thread.Sleep(200);

            bool dummy = false;
            while (!dummy) {
                try {
                    // Reading Id throws while no process is associated, so the loop retries every
                    // second until it succeeds.
                    dummy = this.process.Id >= 0 ? true : false;
                    dummy = true;
                } catch { }
                if (!dummy) {
                    Thread.Sleep(1000);
                }
            }

            try {
                string line;
                bool tbatFlag = true;

                while (true) {
                    line = this.process.StandardError.ReadLine();

                    sbLog.AppendLine(line);

                    if (tbatFlag) {
                        // Lines before this prompt are only logged; progress parsing starts after
                        // it.
                        if (line.Contains("Press [q] to stop, [?] for help")) {
                            tbatFlag = false;
                        }
                    } else {
                        if (line.Contains("time=")) {
                            int pos = line.IndexOf("time=");
                            // From "frame=100 ... time=00:00:04.00 bitrate=..." this takes
                            // "00:00:04.00", which is 4 s; with a 20 s Duration, Progress becomes
                            // 20. A failed parse gives zero.
                            string timestr = line.Substring(pos + 5).Split(new char[] { ' ', '=' }, StringSplitOptions.RemoveEmptyEntries)[0];
                            TimeSpan.TryParse(timestr, out TimeSpan tctime);
                            this.Done = tctime;
                            if (this.duration != TimeSpanZero) {
                                this.Progress = (int)(this.done.TotalMilliseconds * 100 / this.duration.TotalMilliseconds);
                            }
                        } else {
                            // A line containing "video:" ends progress reading; the rest is
                            // drained below.
                            if (line.Contains("video:")) {
                                break;
                            }
                        }
                    }
                }
                Thread.Sleep(100);
                if (!this.process.StandardError.EndOfStream) {
                    while (!this.process.StandardError.EndOfStream) {
                        line = this.process.StandardError.ReadLine();

                        this.sbLog.AppendLine(line);
                    }
                }
            } catch (Exception ex) {
                this.Exception = ex;
            } finally {
                this.process.WaitForExit();
                if (this.multiSteps) {
                    if (this.process.ExitCode == 0 &&
                        !this.IsAbortCalled) {
                        // The next step starts a new process and thread, and this thread ends.
                        // Execute(string) does not clear sbLog, so the log gathers every step's
                        // output.
                        indx++;
                        if (indx < steps.Count) {
                            this.progress = 0; //強制的に仕向ける。
                            this.DoneOfSteps = indx;
                            this.Duration = steps[indx].Duration;
                            this.CurrentStep = steps[indx];
                            this.Execute(steps[indx].Parameter);
                        } else {
                            this.log = this.sbLog.ToString();
                            this.err = this.sbErr.ToString();
                            this.sbLog = null;
                            this.sbErr = null;
                            this.ExitCode = this.process.ExitCode;
                            this.Progress = 100;
                            this.DoneOfSteps = indx;
                            this.Finished = true;
                        }
                    } else {
                        // A failed or aborted step ends the chain with that step's exit code, and
                        // DoneOfSteps points at it.
                        this.log = this.sbLog.ToString();
                        this.err = this.sbErr.ToString();
                        this.sbLog = null;
                        this.sbErr = null;
                        this.ExitCode = this.process.ExitCode;
                        this.Progress = 100;
                        this.DoneOfSteps = indx;
                        this.Finished = true;
                    }
                } else {
                    this.log = this.sbLog.ToString();
                    this.err = this.sbErr.ToString();
                    this.sbLog = null;
                    this.sbErr = null;
                    this.ExitCode = this.process.ExitCode;
                    this.Progress = 100;
                    this.DoneOfSteps = 1;
                    this.Finished = true;
                }
            }
        }
    }
}
