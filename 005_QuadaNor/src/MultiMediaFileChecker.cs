/*
 * Gathers facts about one media file by running two probes side by side. The first is an external
 * ffprobe run whose JSON stream listing Probe_PropertyChanged parses for rotation, frame rate,
 * size and duration. The second is a muted WPF MediaPlayer that opens the file to learn whether it
 * has audio or video and its natural duration, and that renders one still frame about a second
 * into the video. The player's event handlers set the opened, ended and failed flags, which the
 * wait loops in SetUp and SetUpAsync poll. Results are exposed through read-only properties. A
 * set-up run that reaches its end waits for ffprobe to finish before returning.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QuadaNor.Model;

namespace QuadaNor
{
    public class MultiMediaFileChecker
    {
        /// <summary>
        /// Player used only while SetUp or SetUpAsync runs; it is closed and set to null on every
        /// exit path that opened it.
        /// </summary>
        private MediaPlayer mediaPlayer;
        /// <summary>
        /// Set by the MediaOpened, MediaEnded and MediaFailed handlers and polled by the wait
        /// loops; nothing in this class resets them between runs.
        /// </summary>
        private bool opened;
        private bool ended;
        private bool failed;

        public bool HasAudio { get; private set; }
        public bool HasVideo { get; private set; }
        public bool HasTimeSpan { get; private set; }
        public TimeSpan TimeSpan { get; private set; }
        public BitmapSource ImageData { get; private set; }
        public long FileLength { get; private set; }

        /// <summary>
        /// Set when the player reports failure or does not open within five seconds; a timeout also
        /// sets IsTooShort.
        /// </summary>
        public bool IsOpenErr { get; private set; }
        /// <summary>
        /// Also set when the media opens with audio or video but NaturalDuration has no time span.
        /// </summary>
        public bool IsTooShort { get; private set; }

        /// <summary>
        /// Set only when the failure is an InvalidWmpVersionException.
        /// </summary>
        public bool NoMediaPlayer { get; private set; }

        /// <summary>
        /// Parsed ffprobe output; it stays null unless the probe process exited with code 0.
        /// </summary>
        public JToken JTokenFfprobe { get; private set; }

        /// <summary>
        /// Degrees taken from the first video stream: tags.rotate as given, or the side-data
        /// rotation negated.
        /// </summary>
        public int Rotate { get; private set; }
        /// <summary>
        /// Kept as text because ffprobe gives r_frame_rate as a fraction such as "30000/1001".
        /// </summary>
        public string Framerate { get; private set; }
        /// <summary>
        /// Width and Height come from the first video stream that has them, and are swapped
        /// afterwards for a quarter-turn rotation.
        /// </summary>
        public int Width { get; private set; }
        public int Height { get; private set; }
        /// <summary>
        /// Stream duration in seconds from ffprobe, separate from TimeSpan, which comes from the
        /// player.
        /// </summary>
        public Double Duration { get; private set; }

        /// <summary>
        /// A null video leaves every property at its default; otherwise the whole check runs
        /// synchronously inside the constructor.
        /// </summary>
        public MultiMediaFileChecker(IxranexVideo video)
        {
            if (video != null)
            {
                this.SetUp(video.File_name);
            }
        }
        public MultiMediaFileChecker(IxranexAudio audio)
        {
            if (audio != null)
            {
                this.SetUp(audio.File_name);
            }
        }
        public MultiMediaFileChecker(string fname)
        {
            this.SetUp(fname);
        }
        /// <summary>
        /// Runs nothing, leaving the instance for SetUpAsync.
        /// </summary>
        public MultiMediaFileChecker()
        {
        }

        /// <summary>
        /// Blocks the caller through the open wait, the frame capture and the probe wait, pumping
        /// Application.Current's dispatcher, so it needs a WPF application. An empty or nonexistent
        /// name leaves all properties at their defaults.
        /// </summary>
        private void SetUp(string fname)
        {
            if (!string.IsNullOrEmpty(fname) &&
                File.Exists(fname))
            {
                // Fetch streams
                var probe = new ffprobePgm();
                // Subscribed before Execute so that the Finished notification cannot be raised
                // before the handler is attached.
                probe.PropertyChanged += Probe_PropertyChanged;

                // Execute
                probe.Execute($" -loglevel error -show_streams -print_format json \"{fname}\"");

                this.mediaPlayer = new MediaPlayer();
                // Muted because the video is actually played briefly to reach a frame for the
                // image.
                mediaPlayer.Volume = 0;
                mediaPlayer.MediaOpened += MediaPlayer_MediaOpened;
                mediaPlayer.MediaEnded += MediaPlayer_MediaEnded;
                mediaPlayer.MediaFailed += MediaPlayer_MediaFailed;
                // UriKind.Absolute makes a relative file name throw here.
                mediaPlayer.Open(new Uri(fname, UriKind.Absolute));
                var ts = mediaPlayer.NaturalDuration;

                var start = DateTime.Now;
                var len = TimeSpan.FromSeconds(5);
                var timeout = false;
                while (!this.opened && !this.failed)
                {
                    // Invoking an empty action at Background priority lets queued dispatcher work,
                    // including the player's open and fail events, run before the flags are
                    // checked again.
                    Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
                    if ((DateTime.Now - start) > len)
                    {
                        timeout = true;
                        break;
                    }
                }

                // Not opening within five seconds counts as both an open error and too short.
                if (timeout)
                {
                    this.IsTooShort = true;
                    this.IsOpenErr = true;
                    mediaPlayer.Close();
                    mediaPlayer = null;
                    return;
                }
                if (this.failed)
                {
                    this.IsOpenErr = true;
                    mediaPlayer.Close();
                    mediaPlayer = null;
                    return;
                }

                // If reading a flag throws, that flag and any not yet read stay false, so the file
                // is treated as lacking them.
                try
                {
                    this.HasAudio = this.mediaPlayer.HasAudio;
                    this.HasVideo = this.mediaPlayer.HasVideo;
                }
                catch { }

                // FileLength is only filled for media the player recognises as audio or video.
                if (this.HasAudio || this.HasVideo)
                {
                    this.HasTimeSpan = this.mediaPlayer.NaturalDuration.HasTimeSpan;
                    if (this.HasTimeSpan)
                    {
                        this.TimeSpan = this.mediaPlayer.NaturalDuration.TimeSpan;
                    }
                    else
                    {
                        // Returning here skips the image and the probe wait, so the ffprobe values
                        // may still arrive later through the handler.
                        this.IsTooShort = true;
                        mediaPlayer.Close();
                        mediaPlayer = null;
                        return;
                    }
                    this.FileLength = new FileInfo(fname).Length;
                }

                // Take a image
                if (this.HasVideo)
                {
                    // Playback is needed because DrawVideo draws the player's current frame.
                    mediaPlayer.Play();
                    start = DateTime.Now;
                    // Plays until the position passes one second, the media ends or fails, or the
                    // same 5 second limit passes, so a clip shorter than one second still yields
                    // a frame. The dispatcher is pumped so Position and MediaEnded can advance.
                    while (mediaPlayer.Position.TotalSeconds < 1.0 &&
                           !ended && !this.failed &&
                           (DateTime.Now - start) <= len)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                        }), DispatcherPriority.Background);
                    }
                    mediaPlayer.Pause();

                    // Clearing the low bit rounds each size down to even, e.g. 1081 becomes 1080;
                    // a zero size skips the image.
                    var width = this.mediaPlayer.NaturalVideoHeight & ~1;
                    var height = this.mediaPlayer.NaturalVideoWidth & ~1;

                    if (width > 0 && height > 0)
                    {
                        var draw_width = this.mediaPlayer.NaturalVideoWidth & ~1;
                        var draw_height = this.mediaPlayer.NaturalVideoHeight & ~1;

                        DrawingVisual drawingVisual = new DrawingVisual();
                        using (var dc = drawingVisual.RenderOpen())
                        {
                            if ((draw_width > Const.ImageFullSizeWidth) ||
                                (draw_height > Const.ImageFullSizeHeight))
                            {
                                // The smaller ratio fits both limits and keeps the aspect ratio:
                                // if the limits are 1280 by 720, a 1920x1200 frame gives 0.667 and
                                // 0.6, so it is drawn at 1152x720.
                                var widthscale = Const.ImageFullSizeWidth / (double)draw_width;
                                var heightscale = Const.ImageFullSizeHeight / (double)draw_height;
                                var scale = (widthscale < heightscale) ? widthscale : heightscale;
                                draw_width = (int)(draw_width * scale);
                                draw_height = (int)(draw_height * scale);
                            }

                            dc.DrawVideo(mediaPlayer, new Rect(0, 0,
                                draw_width, draw_height));
                        }

                        BitmapSource drawBmp = null;
                        // At 96 DPI one drawing unit is one pixel, so the bitmap matches the drawn
                        // rectangle.
                        var renderTargetBmp = new RenderTargetBitmap(draw_width, draw_height, 96, 96,
                            PixelFormats.Pbgra32);
                        renderTargetBmp.Render(drawingVisual);
                        drawBmp = renderTargetBmp;

                        // The frame is drawn unrotated, so the probe's rotation is applied
                        // afterwards, e.g. 90 turns a 1280x720 render into 720x1280.
                        if (Rotate != 0)
                        {
                            var transformed = new TransformedBitmap();
                            transformed.BeginInit();
                            transformed.Source = drawBmp;
                            transformed.Transform = new RotateTransform(Rotate);
                            transformed.EndInit();
                            drawBmp = transformed;
                        }

                        this.ImageData = drawBmp;
                    }
                }
                // Closed before the probe wait so the player does not stay open while ffprobe
                // finishes.
                mediaPlayer.Close();
                mediaPlayer = null;

                // wait ffprobe end
                while (!probe.Finished)
                {
                    Thread.Sleep(100);
                }
                // Leaves a short margin after Finished for the handler that parses the output.
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Does the same work as SetUp, but it awaits 200 ms delays in the open and probe waits
        /// instead of blocking. The frame capture loop still pumps the dispatcher synchronously.
        /// </summary>
        public async System.Threading.Tasks.Task SetUpAsync(string fname)
        {
            if (!string.IsNullOrEmpty(fname) &&
                File.Exists(fname))
            {
                // Fetch streams
                var probe = new ffprobePgm();
                probe.PropertyChanged += Probe_PropertyChanged;

                // Execute
                probe.Execute($" -loglevel error -show_streams -print_format json \"{fname}\"");

                mediaPlayer = new MediaPlayer();
                mediaPlayer.Volume = 0;
                mediaPlayer.MediaOpened += MediaPlayer_MediaOpened;
                mediaPlayer.MediaEnded += MediaPlayer_MediaEnded;
                mediaPlayer.MediaFailed += MediaPlayer_MediaFailed;
                mediaPlayer.Open(new Uri(fname, UriKind.Absolute));
                var ts = mediaPlayer.NaturalDuration;

                var start = DateTime.Now;
                var len = TimeSpan.FromSeconds(5);
                var timeout = false;
                while (!this.opened && !this.failed)
                {
                    // Awaiting returns control to the caller, so when this runs on the UI thread
                    // the player's events can be handled between checks.
                    await Task.Delay(TimeSpan.FromMilliseconds(200));
                    if ((DateTime.Now - start) > len)
                    {
                        timeout = true;
                        break;
                    }
                }

                // Same outcomes as SetUp: a timeout sets both flags and a failure sets IsOpenErr,
                // each without waiting for the probe.
                if (timeout)
                {
                    this.IsTooShort = true;
                    this.IsOpenErr = true;
                    mediaPlayer.Close();
                    mediaPlayer = null;
                    return;
                }
                if (this.failed)
                {
                    this.IsOpenErr = true;
                    mediaPlayer.Close();
                    mediaPlayer = null;
                    return;
                }

                try
                {
                    this.HasAudio = this.mediaPlayer.HasAudio;
                    this.HasVideo = this.mediaPlayer.HasVideo;
                }
                catch { }

                if (this.HasAudio || this.HasVideo)
                {
                    this.HasTimeSpan = this.mediaPlayer.NaturalDuration.HasTimeSpan;
                    if (this.HasTimeSpan)
                    {
                        this.TimeSpan = this.mediaPlayer.NaturalDuration.TimeSpan;
                    }
                    else
                    {
                        this.IsTooShort = true;
                        mediaPlayer.Close();
                        mediaPlayer = null;
                        return;
                    }
                    this.FileLength = new FileInfo(fname).Length;
                }

                // Take a image
                if (this.HasVideo)
                {
                    mediaPlayer.Play();
                    start = DateTime.Now;
                    // Plays until the position passes one second, the media ends or fails, or five
                    // seconds pass, so a clip shorter than one second still yields a frame.
                    while (mediaPlayer.Position.TotalSeconds < 1.0 &&
                           !this.ended && !this.failed &&
                           (DateTime.Now - start) <= len)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                        }), DispatcherPriority.Background);
                    }
                    mediaPlayer.Pause();

                    var width = this.mediaPlayer.NaturalVideoHeight & ~1;
                    var height = this.mediaPlayer.NaturalVideoWidth & ~1;

                    if (width > 0 && height > 0)
                    {
                        var draw_width = this.mediaPlayer.NaturalVideoWidth & ~1;
                        var draw_height = this.mediaPlayer.NaturalVideoHeight & ~1;

                        DrawingVisual drawingVisual = new DrawingVisual();
                        using (var dc = drawingVisual.RenderOpen())
                        {
                            if ((draw_width > Const.ImageFullSizeWidth) ||
                                (draw_height > Const.ImageFullSizeHeight))
                            {
                                var widthscale = Const.ImageFullSizeWidth / (double)draw_width;
                                var heightscale = Const.ImageFullSizeHeight / (double)draw_height;
                                var scale = (widthscale < heightscale) ? widthscale : heightscale;
                                draw_width = (int)(draw_width * scale);
                                draw_height = (int)(draw_height * scale);
                            }

                            dc.DrawVideo(mediaPlayer, new Rect(0, 0,
                                draw_width, draw_height));
                        }

                        BitmapSource drawBmp = null;
                        var renderTargetBmp = new RenderTargetBitmap(draw_width, draw_height, 96, 96,
                            PixelFormats.Pbgra32);
                        renderTargetBmp.Render(drawingVisual);
                        drawBmp = renderTargetBmp;

                        if (this.Rotate != 0)
                        {
                            var transformed = new TransformedBitmap();
                            transformed.BeginInit();
                            transformed.Source = drawBmp;
                            transformed.Transform = new RotateTransform(this.Rotate);
                            transformed.EndInit();
                            drawBmp = transformed;
                        }

                        this.ImageData = drawBmp;
                    }
                }
                mediaPlayer.Close();
                mediaPlayer = null;

                // wait ffprobe end
                while (!probe.Finished)
                {
                    // As in SetUp, this loop has no time limit.
                    await Task.Delay(TimeSpan.FromMilliseconds(200));
                }
                await Task.Delay(TimeSpan.FromMilliseconds(100));
            }
        }

        /// <summary>
        /// Reacts only to the probe's "Finished" change. On exit code 0 it parses the JSON and
        /// scans the streams array, and only video streams count. Each value is taken from the
        /// first video stream that has it, and the scan stops once all five are found. The width
        /// and height swap and the unsubscribe run whatever the exit code was.
        /// </summary>
        private void Probe_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs ea)
        {
            var probe = sender as ffprobePgm;
            if (ea.PropertyName == "Finished")
            {
                if (probe.process.ExitCode == 0)
                {
                    // Output that is not valid JSON makes JToken.Parse throw out of this handler.
                    this.JTokenFfprobe = JToken.Parse(probe.Log);
                    var token = this.JTokenFfprobe["streams"];
                    // A missing or non-array "streams" leaves every stream value at its default.
                    if ((token != null) &&
                        (token as JArray != null))
                    {
                        bool flag_rotate = false;
                        bool flag_framerate = false;
                        bool flag_width = false;
                        bool flag_height = false;
                        bool flag_duration = false;

                        foreach (var ch in token as JArray)
                        {
                            if ((ch["codec_type"] != null) &&
                                (ch["codec_type"].Type == JTokenType.String) &&
                                (ch["codec_type"].Value<string>() == "video"))
                            {
                                if (!flag_rotate)
                                {
                                    // The tags form is preferred; a "90" string and an integer 90
                                    // both give Rotate 90.
                                    if (ch["tags"] != null)
                                    {
                                        var tags = ch["tags"];
                                        if (tags["rotate"] != null)
                                        {
                                            var val = tags["rotate"];
                                            if (val.Type == JTokenType.String)
                                            {
                                                this.Rotate = Int32.Parse(val.Value<string>());
                                            }
                                            else if (val.Type == JTokenType.Integer)
                                            {
                                                this.Rotate = val.Value<Int32>();
                                            }
                                            flag_rotate = true;
                                        }
                                    }
                                }

                                // Side data is only consulted when the tags gave no rotation.
                                if (!flag_rotate)
                                {
                                    if (ch["side_data_list"] != null)
                                    {
                                        var sdl = ch["side_data_list"];
                                        if (sdl is JArray)
                                        {
                                            // An array is reduced to its first object that has
                                            // "rotation"; when none has it, an empty JObject makes
                                            // the lookup below null. A non-array value is used as
                                            // it is.
                                            sdl = sdl.FirstOrDefault(x => x is JObject && x["rotation"] != null) ?? new JObject();
                                        }
                                        if (sdl["rotation"] != null)
                                        {
                                            var val = sdl["rotation"];
                                            if (val.Type == JTokenType.String)
                                            {
                                                // Negated, so a side-data rotation of -90 gives
                                                // Rotate 90.
                                                this.Rotate = -1 * Int32.Parse(val.Value<string>());
                                            }
                                            else if (val.Type == JTokenType.Integer)
                                            {
                                                this.Rotate = -1 * val.Value<Int32>();
                                            }
                                            flag_rotate = true;
                                        }
                                    }
                                }
                            }

                            if ((ch["codec_type"] != null) &&
                                (ch["codec_type"].Type == JTokenType.String) &&
                                (ch["codec_type"].Value<string>() == "video"))
                            {
                                if (!flag_framerate)
                                {
                                    if (ch["r_frame_rate"] != null)
                                    {
                                        if (ch["r_frame_rate"].Type == JTokenType.String)
                                        {
                                            this.Framerate = ch["r_frame_rate"].Value<string>();
                                        }
                                        else if (ch["r_frame_rate"].Type == JTokenType.Integer)
                                        {
                                            this.Framerate = ch["r_frame_rate"].Value<int>().ToString();
                                        }

                                        // The flag is set even when the value was neither a string
                                        // nor an integer, so later streams are not consulted for
                                        // it.
                                        flag_framerate = true;
                                    }
                                }

                                if (!flag_width)
                                {
                                    if (ch["width"] != null)
                                    {
                                        if (ch["width"].Type == JTokenType.String)
                                        {
                                            this.Width = Int32.Parse(ch["width"].Value<string>());
                                        }
                                        else if (ch["width"].Type == JTokenType.Integer)
                                        {
                                            this.Width = ch["width"].Value<int>();
                                        }

                                        flag_width = true;
                                    }
                                }

                                if (!flag_height)
                                {
                                    if (ch["height"] != null)
                                    {
                                        if (ch["height"].Type == JTokenType.String)
                                        {
                                            this.Height = Int32.Parse(ch["height"].Value<string>());
                                        }
                                        else
                                        if (ch["height"].Type == JTokenType.Integer)
                                        {
                                            this.Height = ch["height"].Value<int>();
                                        }

                                        flag_height = true;
                                    }
                                }

                                if (!flag_duration)
                                {
                                    if (ch["duration"] != null)
                                    {
                                        if (ch["duration"].Type == JTokenType.String)
                                        {
                                            // InvariantCulture keeps "12.345000" as 12.345 on
                                            // systems whose decimal separator is a comma.
                                            this.Duration = Double.Parse(ch["duration"].Value<string>(), CultureInfo.InvariantCulture);
                                        }
                                        else
                                        if (ch["duration"].Type == JTokenType.Float)
                                        {
                                            this.Duration = ch["duration"].Value<double>();
                                        }

                                        flag_duration = true;
                                    }
                                }
                            }

                            // Early exit once every value has been found; otherwise the loop
                            // simply runs through all streams.
                            if ((flag_rotate &&
                                flag_framerate &&
                                flag_width &&
                                flag_height &&
                                flag_duration))
                            {
                                break;
                            }
                        }
                    }
                }

                // A quarter turn swaps the stored size, e.g. Rotate 90 with 1920x1080 gives Width
                // 1080 and Height 1920; with a nonzero exit code Rotate is still 0 and nothing is
                // swapped.
                if ((this.Rotate == 90) ||
                    (this.Rotate == 270) ||
                    (this.Rotate == -90) ||
                    (this.Rotate == -270))
                {
                    var n = this.Width;
                    this.Width = this.Height;
                    this.Height = n;
                }
                // Detaching stops this probe from calling the handler again.
                probe.PropertyChanged -= Probe_PropertyChanged;
            }
        }

        /// <summary>
        /// A failure is marked by setting failed last, after NoMediaPlayer and the trace, so the
        /// wait loops stop.
        /// </summary>
        private void MediaPlayer_MediaFailed(object sender, ExceptionEventArgs e)
        {
            if (e.ErrorException is System.Windows.Media.InvalidWmpVersionException)
            {
                this.NoMediaPlayer = true;
            }
            // The try keeps a null ErrorException, whose ToString call would throw, from escaping
            // the handler.
            try
            {
                Trace.TraceError("MediaPlayer Error " + e.ErrorException.ToString());
            }
            catch { }
            this.failed = true;
        }

        private void MediaPlayer_MediaOpened(object sender, EventArgs e)
        {
            this.opened = true;
        }
        private void MediaPlayer_MediaEnded(object sender, EventArgs e)
        {
            this.ended = true;
        }
    }
}
