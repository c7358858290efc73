/*
 * Runs mediaedituwp.exe from the inherited path folder as a hidden child process and turns its
 * standard output into a percent value in Progress. Execute(ffmpeg_step) records the step as a
 * single unit of work and passes its Parameter to Execute(String). Execute(String) resets the
 * status fields, starts the process and starts a thread running exeThread. That thread logs each
 * output line and reads the number after the "Creating file... Progress:" prefix into Progress.
 * When the stream ends it waits for exit, stores the exit code and sets Finished, which callers
 * poll.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace QuadaNor
{
    public class MediaEditUwpPgm : ffmpegBase
    {
        public MediaEditUwpPgm()
        {
        }

        private String Exe = "mediaedituwp.exe";

        public override void Execute(ffmpeg_step step)
        {
            CurrentStep = step;
            DoneOfSteps = 0;
            NumberOfSteps = 1;
            Duration = step.Duration;
            Execute(step.Parameter);
        }

        public override void Execute(ffmpeg_steps steps)
        {
        }

        public override void Execute(String _param)
        {
            // Parameters may be written one option per line, so each CRLF pair becomes a space and
            // the whole text forms one command line.
            String param = _param.Replace("\r\n", " ");

            Finished = false;
            Done = TimeSpanZero;
            Progress = 0;
            ExitCode = 0;

            process = new Process();

            StartInfo = process.StartInfo;
            StartInfo.FileName = Path.Combine(path, Exe);
            StartInfo.Arguments = param;
            StartInfo.UseShellExecute = false;
            StartInfo.CreateNoWindow = true;
            StartInfo.RedirectStandardOutput = true;
            StartInfo.RedirectStandardError = false;
            StartInfo.RedirectStandardInput = true;
            process.EnableRaisingEvents = false;

            // Start returns without waiting for the program to finish; the outcome is known only
            // once exeThread sets Finished.
            process.Start();

            Thread t1 = new Thread(new ThreadStart(exeThread));
            t1.Start();
        }

        char[] SplitChars = new char[] { ' ' };

        protected virtual void exeThread()
        {
            Thread.Sleep(200);
            bool isStarted = false;
            // Reading process.Id throws when no process is associated, so the loop retries once a
            // second until the read succeeds.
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
                while (!process.StandardOutput.EndOfStream)
                {
                    String line = process.StandardOutput.ReadLine();
                    sbLog.AppendLine(line);
                    
                    if (line.StartsWith("Creating file... Progress:"))
                    {
                        String p = line.Substring("Creating file... Progress:".Length);
                        int i;
                        // The first space-separated token after the prefix is parsed, so " 42 %"
                        // gives 42; a non-numeric token leaves Progress unchanged. A line with
                        // nothing after the prefix gives an empty split, and indexing [0] then
                        // throws into the catch.
                        if (Int32.TryParse(p.Split(SplitChars, StringSplitOptions.RemoveEmptyEntries)[0], out i))
                        {
                            Progress = i;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Exception = ex;
            }
            finally
            {
                // Runs after a normal end and after an exception alike. The buffers are copied to
                // log and err and released, then Progress is forced to 100, and Finished is set
                // after ExitCode.
                log = sbLog.ToString();
                err = sbErr.ToString();
                sbLog = null;
                sbErr = null;
                process.WaitForExit();
                ExitCode = process.ExitCode;
                Progress = 100;
                DoneOfSteps = 1;
                Finished = true;
            }
        }
    }
}
