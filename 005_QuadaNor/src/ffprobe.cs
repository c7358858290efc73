/*
 * Runs ffprobe.exe and reads the stream properties of a media file from its JSON output.
 * ffprobePgm starts the hidden process like the other wrappers, and its exeThread copies all
 * standard output into the log before waiting for exit and setting Finished. ffprobeStreamPgm
 * builds the -show_streams command for one file, blocks by polling Finished, and on exit code 0
 * parses the JSON. The first values found in video streams fill Rotate, Framerate, Width, Height
 * and Length. isOK reports whether the four values besides rotation were all found, and Width and
 * Height are swapped for quarter-turn rotations.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace QuadaNor
{
    public class ffprobePgm : ffmpegBase
    {
        public ffprobePgm()
        {
        }

        private String Exe = "ffprobe.exe";

        /// <summary>
        /// The probe counts as one step: DoneOfSteps goes from 0 to 1 when exeThread finishes.
        /// </summary>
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
            // Each CRLF pair becomes a space so multi-line parameter text forms one command line.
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
            // Only standard output is read, since the printed stream data is what callers parse.
            StartInfo.RedirectStandardOutput = true;
            StartInfo.RedirectStandardError = false;
            StartInfo.RedirectStandardInput = true;
            process.EnableRaisingEvents = false;

            process.Start();

            Thread t1 = new Thread(new ThreadStart(exeThread));
            t1.Start();
        }

        protected virtual void exeThread()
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
                // No parsing happens here; every line is kept, so the complete output text ends up
                // in log.
                while (!process.StandardOutput.EndOfStream)
                {
                    String line = process.StandardOutput.ReadLine();
                    sbLog.AppendLine(line);
                }
            }
            catch (Exception ex)
            {
                Exception = ex;
            }
            finally
            {
                log = sbLog.ToString();
                err = sbErr.ToString();
                sbLog = null;
                sbErr = null;
                // End of stream can come before the process has exited, so it is waited for before
                // the exit code is read.
                process.WaitForExit();
                ExitCode = process.ExitCode;
                Progress = 100;
                DoneOfSteps = 1;
                Finished = true;
            }
        }
    }

    /// <summary>
    /// A blocking probe of one file whose public fields hold the results once Execute() returns. A
    /// value missing from the output leaves its field at 0 or null.
    /// </summary>
    public class ffprobeStreamPgm : ffprobePgm
    {

        private String fileName;

        /// <summary>
        /// Degrees from tags.rotate as written, or the negated rotation from side_data_list; 0 when
        /// neither is present.
        /// </summary>
        public Int32 Rotate;
        /// <summary>
        /// Kept as ffprobe's r_frame_rate text, e.g. "30000/1001", without conversion to a number.
        /// </summary>
        public String Framerate;
        public Int32 Width;
        public Int32 Height;
        public Double Length;

        /// <summary>
        /// True only when frame rate, width, height and duration were all found in video streams;
        /// rotation is not required.
        /// </summary>
        public Boolean isOK;

        /// <summary>
        /// The whole parsed document, for callers needing values not copied into the fields above.
        /// </summary>
        public JToken jToken;

        public ffprobeStreamPgm( String _fileName )
        {
            fileName = _fileName;
        }

        /// <summary>
        /// The caller is blocked until exeThread sets Finished, with a check every 100 ms.
        /// </summary>
        public void Execute()
        {
            // The file name is quoted so paths with spaces stay one argument. -print_format json
            // makes the output a single JSON document for analyze.
            Execute(String.Format(" -loglevel error -show_streams -print_format json \"{0}\"", fileName));
            while (!Finished)
            {
                Thread.Sleep(100);
            }
            // Parsing runs only on success. On a non-zero exit code, the result fields keep their
            // initial values, and isOK stays false on a new instance.
            if (ExitCode == 0)
            {
                analyze();
            }

            try
            {
                // Log is traced as an error or as information according to the exit code, and any
                // exception from tracing is ignored.
                if (ExitCode != 0)
                    Trace.TraceError("ffprobeStreamPgm ERROR\n" + Log);
                else
                    Trace.TraceInformation("ffprobeStreamPgm Info\n" + Log);
            }
            catch { }
        }

        private void analyze()
        {
            // JToken.Parse throws on text that is not valid JSON, and neither this method nor
            // Execute() catches it.
            JToken jsonData = JToken.Parse(Log);
            JToken streams = jsonData["streams"];

            // Without a streams array no field is read and isOK is not set, but the rotation swap
            // and jToken assignment still run.
            if (streams != null && streams is JArray)
            {
                bool isOK_rotate = false;
                bool isOK_framerate = false;
                bool isOK_width = false;
                bool isOK_height = false;
                bool isOK_length = false;

                // Each flag guards its value, so the first video stream that has a key supplies it
                // and later streams cannot overwrite it. Streams whose codec_type is not "video"
                // are passed over by both checks.
                foreach (JToken stream in streams)
                {
                    // Rotation is in tags.rotate or side_data_list
                    if (stream["codec_type"] != null && stream["codec_type"].Type == JTokenType.String && stream["codec_type"].Value<String>() == "video")
                    {
                        // tags.rotate may be a string or an integer and is used as is, e.g. "90"
                        // gives Rotate 90. A rotate key of another JSON type still sets the flag
                        // but leaves Rotate unchanged.
                        if (!isOK_rotate && stream["tags"] != null)
                        {
                            JToken qj = stream["tags"];
                            if (qj["rotate"] != null)
                            {
                                JToken qj2 = qj["rotate"];
                                if (qj2.Type == JTokenType.String)
                                {
                                    Rotate = Int32.Parse(qj2.Value<String>());
                                }
                                else if (qj2.Type == JTokenType.Integer)
                                {
                                    Rotate = qj2.Value<Int32>();
                                }
                                isOK_rotate = true;
                            }
                        }

                        // Consulted only when tags gave no rotation. When side_data_list is an
                        // array, its first object with a rotation key is used. The value is
                        // negated, e.g. rotation -90 becomes Rotate 90.
                        if (!isOK_rotate && stream["side_data_list"] != null)
                        {
                            JToken qj = stream["side_data_list"];
                            if (qj is JArray)
                                qj = qj.FirstOrDefault(sd => sd is JObject && sd["rotation"] != null);
                            if (qj != null && qj["rotation"] != null)
                            {
                                JToken qj2 = qj["rotation"];
                                if (qj2.Type == JTokenType.String)
                                {
                                    Rotate = -Int32.Parse(qj2.Value<String>());
                                }
                                else if (qj2.Type == JTokenType.Integer)
                                {
                                    Rotate = -qj2.Value<Int32>();
                                }
                                isOK_rotate = true;
                            }
                        }
                    }


                    // framerate, width, height, duration
                    if (stream["codec_type"] != null && stream["codec_type"].Type == JTokenType.String && stream["codec_type"].Value<String>() == "video")
                    {
                        // An integer r_frame_rate is stored as its string form, so Framerate is
                        // always text.
                        if (!isOK_framerate && stream["r_frame_rate"] != null)
                        {
                            if (stream["r_frame_rate"].Type == JTokenType.String)
                            {
                                Framerate = stream["r_frame_rate"].Value<String>();
                            }
                            else if (stream["r_frame_rate"].Type == JTokenType.Integer)
                            {
                                Framerate = stream["r_frame_rate"].Value<Int32>().ToString();
                            }
                            isOK_framerate = true;
                        }
                        // Width and height given as strings go through Int32.Parse, which throws
                        // on non-numeric text.
                        if (!isOK_width && stream["width"] != null)
                        {
                            if (stream["width"].Type == JTokenType.String)
                            {
                                Width = Int32.Parse(stream["width"].Value<String>());
                            }
                            else if (stream["width"].Type == JTokenType.Integer)
                            {
                                Width = stream["width"].Value<Int32>();
                            }
                            isOK_width = true;
                        }
                        if (!isOK_height && stream["height"] != null)
                        {
                            if (stream["height"].Type == JTokenType.String)
                            {
                                Height = Int32.Parse(stream["height"].Value<String>());
                            }
                            else if (stream["height"].Type == JTokenType.Integer)
                            {
                                Height = stream["height"].Value<Int32>();
                            }
                            isOK_height = true;
                        }
                        if (!isOK_length && stream["duration"] != null)
                        {
                            if (stream["duration"].Type == JTokenType.String)
                            {
                                // The invariant culture makes "12.345" parse as 12.345 whatever
                                // the system's decimal separator.
                                Length = Double.Parse(stream["duration"].Value<String>(), CultureInfo.InvariantCulture);
                            }
                            else if (stream["duration"].Type == JTokenType.Float)
                            {
                                Length = stream["duration"].Value<Double>();
                            }
                            isOK_length = true;
                        }
                    }
                    // The remaining streams are skipped only after all five values, rotation
                    // included, are found. Without a rotation the loop visits every stream.
                    if( isOK_rotate & isOK_framerate & isOK_width & isOK_height & isOK_length )
                    {
                        break;
                    }
                }
                isOK = isOK_framerate & isOK_width & isOK_height & isOK_length;
            }

            // Quarter-turn rotations swap the two sizes so they describe the frame after rotation,
            // e.g. a 1920x1080 stream with Rotate 90 ends as Width 1080, Height 1920.
            if (Rotate == 90 || Rotate == 270 || Rotate == -90 || Rotate == -270)
            {
                Int32 w = this.Width;
                this.Width = this.Height;
                this.Height = w;
            }

            // Assigned only after parsing and field extraction completed without an exception.
            jToken = jsonData;
        }
    }
}
