/*
 * Holds the state of one video being edited. A WPF MediaPlayer is polled by a 30 ms
 * DispatcherTimer. A probe run reads the stream JSON to set rotation, frame rate, size and
 * duration. An ordered list of markings each inserts a still image of a given duration at a source
 * video position. Two timelines are kept, source video time and shown total time, where every
 * marking adds its duration; the conversion methods map between them, and add, remove and recalc
 * keep each marking's StartPos and the totals in step. The generator methods turn the list into
 * argument text: ffmpeg split steps (v1..vN), per-marking renders (mN) and a concat list whose
 * numbering must match, or a single argument block for the UWP path.
 */
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuadaNor
{
    /// <summary>
    /// Bindable model; every public setter raises PropertyChanged only when the new value differs
    /// from the stored one.
    /// </summary>
    public class VideoEdit : INotifyPropertyChanged
    {
        /// <summary>
        /// Player lifecycle read by timer_Tick: Open sets opening, MediaOpened sets opened, the
        /// next tick runs opened() and moves to paused, MediaEnded sets paused and MediaFailed sets
        /// error; this class never assigns playing itself.
        /// </summary>
        public enum MediaplayerState
        {
            none    = 0,
            opening,
            opened,
            playing,
            paused,
            error,
        };
        private MediaplayerState state;
        private TimeSpan videoDuration;
        private TimeSpan startPos;
        private TimeSpan videoCurrentPos;
        private TimeSpan videoStopPos;
        private TimeSpan totalDuration;
        private TimeSpan totalCurrentPos;
        private TimeSpan totalStopPos;

        /// <summary>
        /// Kept ordered by VideoPos through addMarking; the conversions and generators walk it
        /// front to back and depend on that order.
        /// </summary>
        private List<VideoMarking> listVideoMarking = new List<VideoMarking>();
        /// <summary>
        /// Marking whose shown span contains TotalCurrentPos, or null when the playhead is between
        /// markings.
        /// </summary>
        private VideoMarking currentMarking;

        private bool isMute;
        private int rotate;
        private string r_frame_rate;
        private int width, height;
        private double duration;

        /// <summary>
        /// Starts true and is cleared only by checkNeedAudioEncode; it picks -acodec aac over
        /// -acodec copy in the split steps.
        /// </summary>
        private bool needAudioEncode = true;

        private string videoFileName;
        private string workDir;
        private string outputFile;

        private MediaPlayer mediaPlayer;
        /// <summary>
        /// Whole parsed probe output; when it is already set, Open skips probing and reuses it.
        /// </summary>
        private JToken jTokenFfprobe;

        /// <summary>
        /// Set in the constructor when the reported OS major version is 10 or higher, otherwise
        /// left false.
        /// </summary>
        private bool is_UWP_OK;

        private System.Windows.Threading.DispatcherTimer timer;

        private bool hasMovieOption;
        /// <summary>
        /// Upper bound on the number of markings checked by CanAddMarking; both limits come from
        /// setMaxMarking.
        /// </summary>
        private int maxMarkingNum;
        private int maxMarkingLen;

        /// <summary>
        /// Holds the choices 1..maxMarkingLen, rebuilt as a new array each time setMaxMarking runs.
        /// </summary>
        private int[] markingLenList;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills the name when a setter calls this with no argument, as IS_UWP_OK
        /// does; the other setters pass their names explicitly.
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Raised on every timer tick in every state, after any state-specific work, with this
        /// object as sender.
        /// </summary>
        public event EventHandler Timer_Tick;
        public bool IS_UWP_OK
        {
            get { return is_UWP_OK; }
            set
            {
                if (value != is_UWP_OK)
                {
                    is_UWP_OK = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// A change recomputes the marking limits; resize values already computed by calcResize,
        /// which also reads this flag, stay as they were until calcResize runs again.
        /// </summary>
        public bool HasMovieOption
        {
            get { return hasMovieOption; }
            set
            {
                if (value != hasMovieOption)
                {
                    hasMovieOption = value;
                    NotifyPropertyChanged("HasMovieOption");
                    setMaxMarking();
                }
            }
        }
        public int MaxMarkingNum
        {
            get { return maxMarkingNum; }
            private set
            {
                if (value != maxMarkingNum)
                {
                    maxMarkingNum = value;
                    NotifyPropertyChanged("MaxMarkingNum");
                }
            }
        }

        public int MaxMarkingLen
        {
            get { return maxMarkingLen; }
            private set
            {
                if (value != maxMarkingLen)
                {
                    maxMarkingLen = value;
                    NotifyPropertyChanged("MaxMarkingLen");
                }
            }
        }

        /// <summary>
        /// Reference comparison, so each new array from setMaxMarking always notifies, and it does
        /// so before the elements are filled in.
        /// </summary>
        public int[] MarkingLenList
        {
            get { return markingLenList; }
            private set
            {
                if (value != markingLenList)
                {
                    markingLenList = value;
                    NotifyPropertyChanged("MarkingLenList");
                }
            }
        }


        /// <summary>
        /// timer_Tick reads the backing field, so a state set here takes effect on the next tick.
        /// </summary>
        public MediaplayerState State
        {
            get { return state; }
            set
            {
                if (value != state)
                {
                    state = value;
                    NotifyPropertyChanged("State");
                }
            }
        }
        public bool IsMute
        {
            get { return isMute; }
            set
            {
                if (value != isMute)
                {
                    isMute = value;
                    NotifyPropertyChanged("IsMute");
                }
            }
        }
        public int Rotate
        {
            get { return rotate; }
            set
            {
                if (value != rotate)
                {
                    rotate = value;
                    NotifyPropertyChanged("Rotate");
                }
            }
        }
        public string Framerate
        {
            get { return r_frame_rate; }
            set
            {
                if (value != r_frame_rate)
                {
                    r_frame_rate = value;
                    NotifyPropertyChanged("Framerate");
                }
            }
        }
        public int Width
        {
            get { return width; }
            set
            {
                if (value != width)
                {
                    width = value;
                    NotifyPropertyChanged("Width");
                }
            }
        }
        public int Height
        {
            get { return height; }
            set
            {
                if (value != height)
                {
                    height = value;
                    NotifyPropertyChanged("Height");
                }
            }
        }
        public double Duration
        {
            get { return duration; }
            set
            {
                if (value != duration)
                {
                    duration = value;
                    NotifyPropertyChanged("Duration");
                }
            }
        }
        /// <summary>
        /// Open checks this for null or JSON null to decide whether a probe is needed.
        /// </summary>
        public JToken JTokenFfprobe
        {
            get { return jTokenFfprobe; }
            set
            {
                if (value != jTokenFfprobe)
                {
                    jTokenFfprobe = value;
                    NotifyPropertyChanged("JTokenFfprobe");
                }
            }
        }

        public VideoMarking CurrentMarking
        {
            get { return currentMarking; }
            set
            {
                if (value != currentMarking)
                {
                    currentMarking = value;
                    NotifyPropertyChanged("CurrentMarking");
                }
            }
        }
        /// <summary>
        /// Picks the first marking whose shown span contains TotalCurrentPos, inclusive at both
        /// ends; for example, with a marking at StartPos 10 s and Duration 3 s, positions 10 s
        /// through 13 s select it. The TotalCurrentPos setter calls this without full, so there
        /// only CurrentMarking changes; with full, every marking's border is also restyled.
        /// </summary>
        public void updateMarkingProp(bool full = false)
        {
            var now = this.TotalCurrentPos;
            VideoMarking marking = null;
            foreach (var marking1 in this.ListVideoMarking)
            {
                if (marking1.StartPos <= now && now <= (marking1.StartPos + marking1.Duration))
                {
                    marking = marking1;
                    break;
                }
            }
            this.CurrentMarking = marking;
            if(full)
            {
                foreach (var marking1 in this.ListVideoMarking)
                {
                    // With full set, every marking needs a Border with a Child; the current one is
                    // shown opaque and expanded, all others half transparent and collapsed.
                    if (marking1 == this.CurrentMarking)
                    {
                        var b = marking1.Border;
                        b.Opacity = 1;
                        b.Child.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        var b = marking1.Border;
                        b.Opacity = 0.5;
                        b.Child.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }
        /// <summary>
        /// Returns the first marking whose shown end is at or after TotalCurrentPos, either
        /// containing it or starting later; with markings at 5–7 s and 12–15 s and the playhead at
        /// 8 s, the second is returned, and null comes back once the playhead is past every
        /// marking.
        /// </summary>
        public VideoMarking findNextMarker()
        {
            var now = this.TotalCurrentPos;
            foreach (var marking1 in this.ListVideoMarking)
            {
                if ((marking1.StartPos + marking1.Duration) >= now)
                {
                    if (marking1.StartPos <= now && now <= (marking1.StartPos + marking1.Duration))
                    {
                        return marking1;
                    }
                    else if (now < marking1.StartPos)
                    {
                        return marking1;
                    }
                }
            }

            return null;
        }
        /*
         * TotalDuration = shown duration = VideoDuration + adding duration
         * TotalCurrentPos = shown seek position = VideoCurrentPos + incremental position
         * 
         * TotalStopPos = TotalDuration
         * StartPos = 0
         * VideoDuration = video duration from mediaplayer
         * VideoStopPos = VideoDuration
         */
        public TimeSpan VideoDuration
        {
            get { return videoDuration; }
            set
            {
                if (value != videoDuration)
                {
                    videoDuration = value;
                    NotifyPropertyChanged("VideoDuration");
                }
            }
        }
        public TimeSpan StartPos
        {
            get { return startPos; }
            set
            {
                if (value != startPos)
                {
                    startPos = value;
                    NotifyPropertyChanged("StartPos");
                }
            }
        }
        public TimeSpan VideoCurrentPos
        {
            get { return videoCurrentPos; }
            set
            {
                if (value != videoCurrentPos)
                {
                    videoCurrentPos = value;
                    NotifyPropertyChanged("VideoCurrentPos");
                }
            }
        }
        public TimeSpan VideoStopPos
        {
            get { return videoStopPos; }
            set
            {
                if (value != videoStopPos)
                {
                    videoStopPos = value;
                    NotifyPropertyChanged("VideoStopPos");
                }
            }
        }
        public TimeSpan TotalDuration
        {
            get { return totalDuration; }
            set
            {
                if (value != totalDuration)
                {
                    totalDuration = value;
                    NotifyPropertyChanged("TotalDuration");
                }
            }
        }
        /// <summary>
        /// Shown playhead position; every change re-selects CurrentMarking, so the direct
        /// assignments in removeMarking also update it.
        /// </summary>
        public TimeSpan TotalCurrentPos
        {
            get { return totalCurrentPos; }
            set
            {
                if (value != totalCurrentPos)
                {
                    totalCurrentPos = value;
                    NotifyPropertyChanged("TotalCurrentPos");
                    updateMarkingProp();
                }
            }
        }
        public TimeSpan TotalStopPos
        {
            get { return totalStopPos; }
            set
            {
                if (value != totalStopPos)
                {
                    totalStopPos = value;
                    NotifyPropertyChanged("TotalStopPos");
                }
            }
        }

        public string VideoFileName
        {
            get { return videoFileName; }
            set
            {
                if (value != videoFileName)
                {
                    videoFileName = value;
                    NotifyPropertyChanged("VideoFileName");
                }
            }
        }
        public string WorkDir
        {
            get { return workDir; }
            set
            {
                if (value != workDir)
                {
                    workDir = value;
                    NotifyPropertyChanged("WorkDir");
                }
            }
        }
        public string OutputFile
        {
            get { return outputFile; }
            set
            {
                if (value != outputFile)
                {
                    outputFile = value;
                    NotifyPropertyChanged("OutputFile");
                }
            }
        }

        public MediaPlayer MediaPlayer
        {
            get { return mediaPlayer; }
            set
            {
                if (value != mediaPlayer)
                {
                    mediaPlayer = value;
                    NotifyPropertyChanged("MediaPlayer");
                }
            }
        }

        public List<VideoMarking> ListVideoMarking
        {
            get { return listVideoMarking; }
            set
            {
                if (value != listVideoMarking)
                {
                    listVideoMarking = value;
                    NotifyPropertyChanged("ListVideoMarking");
                }
            }
        }
        /// <summary>
        /// Sets up the initial limits with HasMovieOption false (two markings, lengths 1 to 5),
        /// starts the polling timer and creates the player with its handlers attached before any
        /// Open.
        /// </summary>
        public VideoEdit()
        {
            if (Environment.OSVersion.Version.Major >= 10)
            {
                is_UWP_OK = true;
            }
            setMaxMarking();

            timer = new System.Windows.Threading.DispatcherTimer();
            // 30 ms gives roughly 33 ticks per second for the state polling and the Timer_Tick
            // relay.
            timer.Interval = new TimeSpan(0, 0, 0, 0, 30);
            timer.Tick += timer_Tick;  //ＴｉｍｅｒのTickイベントにイベント・ハンドラを追加
            timer.Start();              //Timer開始

            MediaPlayer = new MediaPlayer();
            MediaPlayer.BufferingStarted += MediaPlayer_BufferingStarted;
            MediaPlayer.BufferingEnded += MediaPlayer_BufferingEnded;
            MediaPlayer.Changed += MediaPlayer_Changed;
            MediaPlayer.MediaEnded += MediaPlayer_MediaEnded;
            MediaPlayer.MediaFailed += MediaPlayer_MediaFailed;
            MediaPlayer.MediaOpened += MediaPlayer_MediaOpened;
            MediaPlayer.Volume = 1;
            // Scrubbing lets the player render frames while seeking in the paused state; volume 1
            // is full volume.
            MediaPlayer.ScrubbingEnabled = true;

        }

        /// <summary>
        /// VideoFileName must be an absolute path, otherwise building the Uri throws. The state
        /// field is set without notification, and the timer moves on once MediaOpened reports. When
        /// no probe JSON is cached, the probe runs synchronously from the caller's view; its
        /// Finished change fills the video properties through Probe_PropertyChanged before
        /// checkNeedAudioEncode reads the stored JSON.
        /// </summary>
        public void Open()
        {
            this.state = MediaplayerState.opening;
            MediaPlayer.Open(new Uri(VideoFileName, UriKind.Absolute));
            if(JTokenFfprobe == null || JTokenFfprobe.Type == JTokenType.Null)
            {
                var ffmpegPgm = new ffprobePgm();
                ffmpegPgm.PropertyChanged += Probe_PropertyChanged;
                ffmpegPgm.Execute($" -loglevel error -show_streams -print_format json \"{VideoFileName}\"");
                // Each empty Invoke at Background priority returns only after queued
                // higher-priority dispatcher work has run, so the UI and the probe's notifications
                // keep flowing while this waits; the extra call after the loop flushes the queue
                // once more.
                while (!ffmpegPgm.Finished)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                            }), System.Windows.Threading.DispatcherPriority.Background);
                }
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                        }), System.Windows.Threading.DispatcherPriority.Background);
            }
            checkNeedAudioEncode();
        }
        /// <summary>
        /// Closes the player and detaches every handler that the constructor attached; any
        /// exception from these steps is swallowed.
        /// </summary>
        public void Close()
        {
            try
            {
                MediaPlayer.Close();
                MediaPlayer.BufferingStarted -= MediaPlayer_BufferingStarted;
                MediaPlayer.BufferingEnded -= MediaPlayer_BufferingEnded;
                MediaPlayer.Changed -= MediaPlayer_Changed;
                MediaPlayer.MediaEnded -= MediaPlayer_MediaEnded;
                MediaPlayer.MediaFailed -= MediaPlayer_MediaFailed;
                MediaPlayer.MediaOpened -= MediaPlayer_MediaOpened;
            }
            catch (Exception)
            {
            }
            finally
            {
            }
        }

        /// <summary>
        /// Acts only on the Finished notification. A nonzero exit code leaves the video properties
        /// and JTokenFfprobe untouched, so needAudioEncode stays true. In both cases the handler
        /// unsubscribes itself. JToken.Parse throws if the log is not valid JSON.
        /// </summary>
        private void Probe_PropertyChanged(object sender, PropertyChangedEventArgs ea)
        {
            if (ea.PropertyName == "Finished")
            {
                ffprobePgm pgm = sender as ffprobePgm;
                if (pgm.ExitCode == 0)
                {
                    var jtoken = JToken.Parse(pgm.Log);
                    {
                        var streams = jtoken["streams"];
                        if (streams != null && streams is JArray)
                        {
                            // One flag per field (rotation, frame rate, width, height, duration);
                            // each field is taken from the first video stream that carries it, and
                            // the loop stops once all five are found.
                            bool r1 = false
                                , r2 = false
                                , r3 = false
                                , r4 = false
                                , r5 = false
                                ;
                            foreach (var p in streams)
                            {
                                if (p["codec_type"] != null && p["codec_type"].Type == JTokenType.String && p["codec_type"].Value<string>() == "video")
                                {
                                    // A rotate tag is used as is, whether it comes as a string or
                                    // an integer; the flag is set even when the type is neither
                                    // and Rotate stays unchanged.
                                    if (r1 == false && p["tags"] != null)
                                    {
                                        var tags = p["tags"];
                                        if (tags["rotate"] != null)
                                        {
                                            var rota = tags["rotate"];
                                            if (rota.Type == JTokenType.String)
                                            {
                                                this.Rotate = int.Parse(rota.Value<string>());
                                            }
                                            else if (rota.Type == JTokenType.Integer)
                                            {
                                                this.Rotate = rota.Value<int>();
                                            }
                                            r1 = true;
                                        }
                                    }
                                    // Consulted only when no rotate tag was found; side_data_list
                                    // may be an array, from which the first object with a rotation
                                    // is taken, or a single object.
                                    if (r1 == false && p["side_data_list"] != null)
                                    {
                                        var side = p["side_data_list"] is JArray
                                            ? ((JArray)p["side_data_list"]).FirstOrDefault(s => s is JObject && s["rotation"] != null)
                                            : p["side_data_list"];
                                        if (side != null && side["rotation"] != null)
                                        {
                                            var rota = side["rotation"];
                                            // The sign is flipped, so a side-data rotation of -90
                                            // gives Rotate 90, the same value a rotate tag of 90
                                            // would give.
                                            if (rota.Type == JTokenType.String)
                                            {
                                                // Nexus5x
                                                this.Rotate = -int.Parse(rota.Value<string>());
                                            }
                                            else if (rota.Type == JTokenType.Integer)
                                            {
                                                // iPhone2
                                                this.Rotate = -rota.Value<int>();
                                            }
                                            r1 = true;
                                        }
                                    }
                                }
                                if (p["codec_type"] != null && p["codec_type"].Type == JTokenType.String && p["codec_type"].Value<string>() == "video")
                                {
                                    if (r2 == false && p["r_frame_rate"] != null)
                                    {
                                        // Kept as the probe's text, for example a ratio string,
                                        // and later passed unchanged to -r in generateMark.
                                        if (p["r_frame_rate"].Type == JTokenType.String)
                                        {
                                            this.Framerate = p["r_frame_rate"].Value<string>();
                                        }
                                        else if (p["r_frame_rate"].Type == JTokenType.Integer)
                                        {
                                            this.Framerate = p["r_frame_rate"].Value<int>().ToString();
                                        }
                                        r2 = true;
                                    }
                                    if (r3 == false && p["width"] != null)
                                    {
                                        if (p["width"].Type == JTokenType.String)
                                        {
                                            this.Width = int.Parse(p["width"].Value<string>());
                                        }
                                        else if (p["width"].Type == JTokenType.Integer)
                                        {
                                            this.Width = p["width"].Value<int>();
                                        }
                                        r3 = true;
                                    }
                                    if (r4 == false && p["height"] != null)
                                    {
                                        if (p["height"].Type == JTokenType.String)
                                        {
                                            this.Height = int.Parse(p["height"].Value<string>());
                                        }
                                        else if (p["height"].Type == JTokenType.Integer)
                                        {
                                            this.Height = p["height"].Value<int>();
                                        }
                                        r4 = true;
                                    }
                                    // Duration in seconds; only the string and float forms set it,
                                    // though the flag is set either way.
                                    if (r5 == false && p["duration"] != null)
                                    {
                                        if (p["duration"].Type == JTokenType.String)
                                        {
                                            this.Duration = double.Parse(p["duration"].Value<string>());
                                        }
                                        else if (p["duration"].Type == JTokenType.Float)
                                        {
                                            this.Duration = p["duration"].Value<double>();
                                        }
                                        r5 = true;
                                    }
                                }
                                // Non-short-circuit AND of bools; the result is the same as with
                                // &&.
                                if (r1 & r2 & r3 & r4 & r5)
                                {
                                    break;
                                }
                            }
                        }
                        // Quarter turns swap the dimensions so they describe the displayed frame;
                        // for example, 1920x1080 with Rotate 90 or -270 becomes 1080x1920, while
                        // 180 leaves them as they are.
                        if(this.Rotate==90 || this.Rotate == 270 || this.Rotate == -90 || this.Rotate == -270)
                        {
                            int tmp = this.Width;
                            this.Width = this.Height;
                            this.Height = tmp;
                        }
                    }

                    // Stored before calcResize, which then works from the swapped width and height
                    // and the final Rotate.
                    JTokenFfprobe = jtoken;
                    calcResize();
                }
                pgm.PropertyChanged -= Probe_PropertyChanged;
            }
        }

        /// <summary>
        /// Any audio stream with codec aac clears needAudioEncode, so split steps copy the audio
        /// instead of re-encoding it; nothing here sets it back to true.
        /// </summary>
        private void checkNeedAudioEncode()
        {
            if (JTokenFfprobe != null && JTokenFfprobe.Type != JTokenType.Null)
            {
                var streams = JTokenFfprobe["streams"];
                if (streams != null && streams is JArray)
                {
                    foreach (var p in streams)
                    {
                        if (p["codec_type"] != null && p["codec_type"].Type == JTokenType.String && p["codec_type"].Value<string>() == "audio")
                        {
                            if (p["codec_name"] != null && p["codec_name"].Type == JTokenType.String && p["codec_name"].Value<string>() == "aac")
                            {
                                needAudioEncode = false;
                            }
                        }
                    }
                }
            }
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            if (MediaPlayer != null)
            {
                // The opened case runs its setup once and then switches to paused, so opened()
                // runs once per MediaOpened; subscribers already see its values in that same tick.
                switch (this.state)
                {
                    case MediaplayerState.none:
                        if (Timer_Tick != null)
                        {
                            Timer_Tick(this, e);
                        }
                        break;

                    case MediaplayerState.opening:
                        if (Timer_Tick != null)
                        {
                            Timer_Tick(this, e);
                        }
                        break;

                    case MediaplayerState.opened:
                        opened();
                        if (Timer_Tick != null)
                        {
                            Timer_Tick(this, e);
                        }
                        State = MediaplayerState.paused;
                        break;

                    case MediaplayerState.playing:
                        playing();
                        if (Timer_Tick != null)
                        {
                            Timer_Tick(this, e);
                        }
                        break;

                    case MediaplayerState.paused:
                        paused();
                        if (Timer_Tick != null)
                        {
                            Timer_Tick(this, e);
                        }
                        break;

                    case MediaplayerState.error:
                        if (Timer_Tick != null)
                        {
                            Timer_Tick(this, e);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Resets both timelines to the player's natural duration with no markings counted. Reading
        /// NaturalDuration.TimeSpan throws if the media reports no time span. Markings already in
        /// the list are not added into TotalDuration here.
        /// </summary>
        private void opened()
        {
            VideoDuration = MediaPlayer.NaturalDuration.TimeSpan;
            StartPos = TimeSpan.Zero;
            VideoStopPos = VideoDuration;
            VideoCurrentPos = TimeSpan.Zero;
            TotalDuration = VideoDuration;
            TotalCurrentPos = VideoCurrentPos;
            TotalStopPos = VideoDuration;
            calcResize();
            // Media without audio is marked mute, so the split steps emit -an and generateMark
            // adds no silent audio input.
            IsMute = !(MediaPlayer.HasAudio);
        }
        private void playing()
        {
        }
        private void paused()
        {
        }
        private void MediaPlayer_BufferingStarted(object sender, EventArgs e)
        {
        }
        private void MediaPlayer_BufferingEnded(object sender, EventArgs e)
        {
        }
        private void MediaPlayer_Changed(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Pausing at the end keeps the last frame and lets the timer treat the player as paused.
        /// </summary>
        private void MediaPlayer_MediaEnded(object sender, EventArgs e)
        {
            this.MediaPlayer.Pause();
            State = MediaplayerState.paused;
        }
        private void MediaPlayer_MediaFailed(object sender, ExceptionEventArgs e)
        {
            State = MediaplayerState.error;
        }
        private void MediaPlayer_MediaOpened(object sender, EventArgs e)
        {
            State = MediaplayerState.opened;
        }


        /// <summary>
        /// HasMovieOption true allows 20 markings with lengths up to 10; false allows 2 with
        /// lengths up to 5, giving MarkingLenList [1,2,3,4,5].
        /// </summary>
        private void setMaxMarking()
        {
            if (HasMovieOption)
            {
                MaxMarkingNum = 20;
                MaxMarkingLen = 10;
            }
            else
            {
                MaxMarkingNum = 2;
                MaxMarkingLen = 5;
            }
            MarkingLenList = new int[MaxMarkingLen];
            for (int i = 1; i <= MaxMarkingLen; i++)
            {
                MarkingLenList[i-1] = i;
            }
        }

        /// <summary>
        /// Output of calcResize, read by the generators; ResizeW and ResizeH hold the source size
        /// when no resize is needed.
        /// </summary>
        public bool NeedResize;
        public double ResizeRatio;
        public int ResizeW, ResizeH;
        /// <summary>
        /// Shrinks the size to fit the bounds from Const.GetVideoEdit, keeping the aspect ratio and
        /// scaling by the axis that overflows most. Example with bounds 1920x1080: a 3840x2160
        /// source has both ratios equal to 2, takes the else branch and gives 1920x1080 with
        /// ResizeRatio 0.5; a 1003x2500 source has ratioH ≈ 2.31, so the width becomes 433, which
        /// the mask rounds down to 432, and the height becomes 1080.
        /// </summary>
        public void calcResize()
        {
            int maxRsoW, maxRsoH;
            Const.GetVideoEdit(out maxRsoW, out maxRsoH, HasMovieOption, rotate);
            int rsoW = width;
            int rsoH = height;
            if (rsoW > maxRsoW || rsoH > maxRsoH)
            {
                double ratioW = (double)rsoW / maxRsoW;
                double ratioH = (double)rsoH / maxRsoH;
                if (ratioW > ratioH)
                {
                    ResizeRatio = 1 / ratioW;
                    rsoH = (int)(rsoH / ratioW);
                    // The mask clears bit 0, rounding an odd height down to the next even value.
                    rsoH &= 0x0ffffffe;    // round even
                    rsoW = maxRsoW;
                }
                else
                {
                    ResizeRatio = 1 / ratioH;
                    rsoW = (int)(rsoW / ratioH);
                    rsoW &= 0x0ffffffe;    // round even
                    rsoH = maxRsoH;
                }
                NeedResize = true;
                ResizeW = rsoW;
                ResizeH = rsoH;
            }
            else
            {
                ResizeRatio = 1;
                NeedResize = false;
                ResizeW = rsoW;
                ResizeH = rsoH;
            }
        }

        /// <summary>
        /// Maps a source position to a shown position by adding the durations of markings placed
        /// strictly before it. With markings at VideoPos 10 s (3 s) and 20 s (2 s), 15 s maps to 18
        /// s and 25 s maps to 30 s. A marking at exactly the input position is not added, so 10 s
        /// stays 10 s.
        /// </summary>
        public TimeSpan convertFromVideoPos(TimeSpan span)
        {
            TimeSpan pos = span;
            foreach (var marking in this.ListVideoMarking)
            {
                // The break compares the original input, so the loop stops at the first marking
                // placed after it.
                if (pos < marking.VideoPos)
                {
                    break;
                }
                if (span > marking.VideoPos)
                {
                    span += marking.Duration;
                }
            }
            return span;
        }
        /// <summary>
        /// Inverse of convertFromVideoPos. A shown position inside a marking maps to that marking's
        /// VideoPos; a position past it has the marking's duration removed. With markings shown at
        /// 10–13 s (VideoPos 10 s) and 23–25 s, 11 s maps to 10 s, 18 s to 15 s and 30 s to 25 s.
        /// </summary>
        public TimeSpan convertToVideoPos(TimeSpan span)
        {
            TimeSpan pos = span;
            foreach (var marking in this.ListVideoMarking)
            {
                if (pos < marking.StartPos)
                {
                    break;
                }
                // The end bound is exclusive here, while updateMarkingProp treats the end as
                // inside, so a position exactly at a marking's end maps past it.
                if (pos < (marking.StartPos + marking.Duration) )
                {
                    span = marking.VideoPos;
                    break;
                }
                else
                {
                    span -= marking.Duration;
                }
            }
            return span;
        }

        /// <summary>
        /// Call after the player position changes so the shown playhead follows it.
        /// </summary>
        public void updateCurrentPosFromVideoPos()
        {
            this.TotalCurrentPos = convertFromVideoPos(this.VideoCurrentPos);
        }
        /// <summary>
        /// Call after the shown playhead is moved so the source position follows it.
        /// </summary>
        public void updateVideoPosFromCurretPos()
        {
            this.VideoCurrentPos = convertToVideoPos(this.TotalCurrentPos);
        }
        /// <summary>
        /// The caller sets the marking's StartPos. The marking is inserted before the first one
        /// with a later VideoPos, so a marking at the same VideoPos as an existing one goes after
        /// it. Later markings shift by its duration and both totals grow. The list is changed in
        /// place, so no ListVideoMarking notification fires, and MaxMarkingNum is not checked here.
        /// </summary>
        public void addMarking(VideoMarking marking)
        {
            // ListVideoMarking
            if (ListVideoMarking.Count == 0)
            {
                ListVideoMarking.Add(marking);
                TotalDuration += marking.Duration;
                TotalStopPos += marking.Duration;
                return;
            }
            VideoMarking m = null;
            int n = -1;
            for (int i = 0; i < ListVideoMarking.Count; i++)
            {
                m = ListVideoMarking[i];
                if (marking.VideoPos < m.VideoPos)
                {
                    n = i;
                    break;
                }
            }
            // No later marking was found, so every existing one is at or before the new VideoPos
            // and it is appended without shifting.
            if (n < 0)
            {
                ListVideoMarking.Add(marking);
                TotalDuration += marking.Duration;
                TotalStopPos += marking.Duration;
                return;
            }
            ListVideoMarking.Insert(n, marking);
            // Markings after the insert point move later in shown time by the new marking's
            // duration.
            for (int i = n + 1; i < ListVideoMarking.Count; i++)
            {
                m = ListVideoMarking[i];
                m.StartPos += marking.Duration;
            }
            TotalDuration += marking.Duration;
            TotalStopPos += marking.Duration;
            return;
        }

        /// <summary>
        /// Shifts the later markings back and shrinks the totals. The list removal happens before
        /// the playhead is clamped and converted, so the source position is computed without the
        /// removed marking. Unknown markings are ignored.
        /// </summary>
        public void removeMarking(VideoMarking marking)
        {
            int n = ListVideoMarking.IndexOf(marking);
            if (n >= 0)
            {
                for (int i = n + 1; i < ListVideoMarking.Count; i++)
                {
                    ListVideoMarking[i].StartPos -= marking.Duration;
                }
                // A playhead inside the removed marking moves to its StartPos, which after removal
                // is the point where the marking was.
                if (marking.StartPos <= TotalCurrentPos && TotalCurrentPos <= (marking.StartPos + marking.Duration))
                {
                    TotalCurrentPos = marking.StartPos;
                }
                TotalDuration -= marking.Duration;
                TotalStopPos -= marking.Duration;
                ListVideoMarking.Remove(marking);
                if (TotalCurrentPos > TotalDuration)
                {
                    TotalCurrentPos = TotalDuration;
                }
                updateVideoPosFromCurretPos();
                updateMarkingProp();
            }
        }
        /// <summary>
        /// Call after a marking's duration or position changes. Later StartPos values are rebuilt
        /// in a chain from this marking, whose own StartPos is left as is. Example: p with StartPos
        /// 10 s, Duration 4 s and VideoPos 10 s, followed by m at VideoPos 20 s, gives m StartPos
        /// 24 s; with m lasting 2 s and VideoDuration 60 s, TotalDuration becomes 24+2+40 = 66 s.
        /// </summary>
        public void recalc(VideoMarking marking)
        {
            int n = ListVideoMarking.IndexOf(marking);
            if (n >= 0)
            {
                VideoMarking p = marking;
                for (int i = n + 1; i < ListVideoMarking.Count; i++)
                {
                    VideoMarking m = ListVideoMarking[i];
                    m.StartPos = p.StartPos + p.Duration + (m.VideoPos - p.VideoPos);
                    p = m;
                }
                // The shown end is the last marking's end plus the source video remaining after
                // it; if this marking is the last, p is the marking itself.
                TotalDuration = p.StartPos + p.Duration + (VideoDuration - p.VideoPos);

                // Recomputed through the conversion so the stop point keeps its source position.
                TotalStopPos = convertFromVideoPos(VideoStopPos);

            }
        }
        /// <summary>
        /// Emits one re-encode step for each non-empty source segment between StartPos, the marking
        /// positions and VideoStopPos, written as v1.mp4, v2.mp4 and so on in WorkDir. Example:
        /// markings at 10 s, 10 s and 25 s with stop at 40 s give v1 for 0–10 s, v2 for 10–25 s and
        /// v3 for 25–40 s. Each argument goes on its own line.
        /// </summary>
        public ffmpeg_steps generateSplitEachSteps(bool resize = false)
        {
            ffmpeg_steps steps = new ffmpeg_steps();
            int videoNum = 1;
            TimeSpan startPos = StartPos;
            foreach (VideoMarking marking in ListVideoMarking)
            {
                // Markings at the current segment start produce no segment, so duplicate positions
                // and a marking at StartPos add no empty file; generateConcat skips the same cases
                // so the numbering lines up.
                if (startPos != marking.VideoPos)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("-hide_banner");
                    sb.AppendLine("-accurate_seek");
                    // -ss before -i seeks the input, and the output options then cut from 0 to the
                    // segment length.
                    sb.AppendLine($"-ss {startPos:g}");
                    sb.AppendLine($"-i \"{VideoFileName}\"");
                    sb.AppendLine("-y");
                    if (isMute)
                    {
                        sb.AppendLine("-an");
                    }
                    else
                    {
                        if (needAudioEncode)
                        {
                            sb.AppendLine("-acodec aac");
                        }
                        else
                        {
                            sb.AppendLine("-acodec copy");
                        }
                    }
                    sb.AppendLine("-vcodec libx264");
                    sb.AppendLine("-preset:v ultrafast -profile:v baseline");
                    sb.AppendLine("-pix_fmt yuv420p");
                    // Scaling applies only when the caller asks for it and calcResize found the
                    // source larger than the bounds.
                    if (resize && NeedResize)
                    {
                        sb.AppendLine($"-vf scale=w={ResizeW}:h={ResizeH}");
                    }
                    string fname = $"v{videoNum++}.mp4";
                    string outFile = System.IO.Path.Combine(WorkDir, fname);
                    sb.AppendLine($"-ss {TimeSpan.Zero:g} -to {marking.VideoPos - startPos:g} \"{outFile}\"");

                    ffmpeg_step step = new ffmpeg_step();
                    // Segment length, equal to the -to value written into the arguments.
                    step.Duration = marking.VideoPos - startPos;
                    step.Parameter = sb.ToString();
                    step.Title = "Split " + fname;
                    steps.Add(step);
                    startPos = marking.VideoPos;
                }
            }
            // Tail segment from the last marking position to VideoStopPos; skipped when a marking
            // sits exactly at the stop.
            if (startPos != VideoStopPos)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("-hide_banner");
                sb.AppendLine("-accurate_seek");
                sb.AppendLine($"-ss {startPos:g}");
                sb.AppendLine($"-i \"{VideoFileName}\"");
                sb.AppendLine("-y");
                if (isMute)
                {
                    sb.AppendLine("-an");
                }
                else
                {
                    if (needAudioEncode)
                    {
                        sb.AppendLine("-acodec aac");
                    }
                    else
                    {
                        sb.AppendLine("-acodec copy");
                    }
                }
                sb.AppendLine("-vcodec libx264");
                sb.AppendLine("-preset:v ultrafast -profile:v baseline");
                sb.AppendLine("-pix_fmt yuv420p");
                if (resize && NeedResize)
                {
                    sb.AppendLine($"-vf scale=w={ResizeW}:h={ResizeH}");
                }
                string fname = $"v{videoNum++}.mp4";
                string outFile = System.IO.Path.Combine(WorkDir, fname);
                sb.AppendLine($"-ss {TimeSpan.Zero:g} -to {VideoStopPos - startPos:g} \"{outFile}\"");

                ffmpeg_step step = new ffmpeg_step();
                step.Duration = VideoStopPos - startPos;
                step.Parameter = sb.ToString();
                step.Title = "Split " + fname;
                steps.Add(step);
            }
            return steps;
        }
        /// <summary>
        /// Renders one marking's still image into m{n}.mp4 in WorkDir; n must be the marking's
        /// 1-based place in the list, since generateConcat lists the files by that order.
        /// </summary>
        public string generateMark(VideoMarking mark, int n, bool resize = false)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("-hide_banner");
            sb.AppendLine("-loop 1");
            // The edited image is used when its file exists; otherwise the original image is used.
            if (System.IO.File.Exists(mark.RotatedEdittedFileName))
            {
                sb.AppendLine($"-i \"{mark.RotatedEdittedFileName}\"");
            }
            else
            {
                sb.AppendLine($"-i \"{mark.RotatedOriginalFileName}\"");
            }
            // Unless the video is muted, a silent generated audio input is added so the clip
            // carries an audio stream like the unmuted split segments.
            if (!isMute)
            {
                sb.AppendLine($"-f lavfi -i aevalsrc=0");
            }
            sb.AppendLine("-y");
            // The looped image never ends on its own; -t below bounds the output to the marking's
            // duration.
            sb.AppendLine("-shortest");
            // The probed source frame rate is used when known; otherwise ffmpeg's default rate
            // applies.
            if (!string.IsNullOrEmpty(this.Framerate))
            {
                sb.AppendLine($"-r {this.Framerate}");
            }
            sb.AppendLine("-vcodec libx264");
            sb.AppendLine("-preset:v ultrafast -profile:v baseline");
            sb.AppendLine("-pix_fmt yuv420p");
            sb.AppendLine("-tune stillimage");
            sb.AppendLine($"-t {mark.Duration:g}");
            if (resize && NeedResize)
            {
                sb.AppendLine($"-vf scale=w={ResizeW}:h={ResizeH}");
            }
            string outFile = System.IO.Path.Combine(WorkDir, $"m{n}.mp4");
            sb.AppendLine($"\"{outFile}\"");

            return sb.ToString();
        }

        /// <summary>
        /// Writes list.txt in WorkDir as a side effect, then returns the concat arguments. Files
        /// are listed in play order, interleaving segments and marks. With the split example above,
        /// the order is v1, m1, m2, v2, m3, v3.
        /// </summary>
        public string generateConcat()
        {
            StringBuilder sb = new StringBuilder();
            string inFile = System.IO.Path.Combine(WorkDir, "list.txt");
            StringBuilder sb2 = new StringBuilder();
            int markNum = 1, videoNum = 1;
            TimeSpan startPos = StartPos;
            foreach (VideoMarking marking in ListVideoMarking)
            {
                if (startPos != marking.VideoPos)
                {
                    // Backslashes become forward slashes inside the single-quoted file entries of
                    // the concat list.
                    string fname = System.IO.Path.Combine(WorkDir, $"v{videoNum++}.mp4").Replace('\\', '/');
                    sb2.AppendLine($"file '{fname}'");
                    startPos = marking.VideoPos;
                }
                string fname2 = System.IO.Path.Combine(WorkDir, $"m{markNum++}.mp4").Replace('\\', '/');
                sb2.AppendLine($"file '{fname2}'");
            }
            if (startPos != VideoStopPos)
            {
                string fname = System.IO.Path.Combine(WorkDir, $"v{videoNum++}.mp4").Replace('\\', '/');
                sb2.AppendLine($"file '{fname}'");
            }
            string text = sb2.ToString();
            System.IO.File.WriteAllText(inFile, text);

            sb.AppendLine("-hide_banner");
            // -safe 0 lets the list hold absolute paths, and -codec copy joins the pieces without
            // re-encoding, so they must share compatible streams.
            sb.AppendLine("-f concat -safe 0");
            sb.AppendLine($"-i \"{inFile}\"");
            sb.AppendLine("-y");
            sb.AppendLine("-codec copy");
            sb.AppendLine($"\"{OutputFile}\"");
            return sb.ToString();
        }
        /// <summary>
        /// Argument text for the UWP path: input, output, optional -mute and -resize, then -clip
        /// ranges in absolute source times and -image entries, in play order. Unlike the ffmpeg
        /// path, resizing is not gated by a parameter and applies whenever NeedResize is set.
        /// </summary>
        public string generateMediaEditUwp()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"\"{this.VideoFileName}\"");
            sb.AppendLine($"\"{this.OutputFile}\"");
            if (this.isMute)
            {
                sb.AppendLine("-mute");
            }
            if (this.NeedResize)
            {
                sb.AppendLine($"-resize {ResizeW} {ResizeH}");
            }
            TimeSpan startPos = StartPos;
            foreach (VideoMarking marking in ListVideoMarking)
            {
                if (startPos != marking.VideoPos)
                {
                    // Both bounds are source positions, start and end, rather than a start and a
                    // length.
                    sb.AppendLine($"-clip {startPos:g} {marking.VideoPos:g}");
                    startPos = marking.VideoPos;
                }
                if (System.IO.File.Exists(marking.RotatedEdittedFileName))
                {
                    sb.AppendLine($"-image \"{marking.RotatedEdittedFileName}\" {marking.Duration:g}");
                }
                else
                {
                    sb.AppendLine($"-image \"{marking.RotatedOriginalFileName}\" {marking.Duration:g}");
                }
            }
            if (startPos != VideoStopPos)
            {
                sb.AppendLine($"-clip {startPos:g} {VideoStopPos:g}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// A null list counts as having room; otherwise the count must be below MaxMarkingNum.
        /// </summary>
        public bool CanAddMarking()
        {
            if (ListVideoMarking == null || (ListVideoMarking.Count < MaxMarkingNum))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Re-encodes a whole file to AAC audio and baseline H.264 video scaled to the given size,
        /// independent of any instance state.
        /// </summary>
        public static string GenerateResizeByFfmpeg(string inFile, string outFile, int width, int height)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"-hide_banner");
            sb.AppendLine($"-i \"{inFile}\"");
            sb.AppendLine($"-y");
            sb.AppendLine($"-acodec aac");
            sb.AppendLine("-vcodec libx264");
            sb.AppendLine("-preset:v ultrafast -profile:v baseline");
            sb.AppendLine("-pix_fmt yuv420p");
            sb.AppendLine($"-vf scale=w={width}:h={height}");
            sb.AppendLine($"\"{outFile}\"");
            return sb.ToString();
        }

        /// <summary>
        /// Same resize for the UWP path, with the rotation passed through as a number.
        /// </summary>
        public static string GenerateResizeByUwp(string inFile, string outFile, int width, int height, int rotate)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"\"{inFile}\"");
            sb.AppendLine($"\"{outFile}\"");
            sb.AppendLine($"-resize {width} {height}");
            sb.AppendLine($"-rotate {rotate}");
            return sb.ToString();
        }
    }
}
