using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Threading;

namespace QuadaNor.Video
{
    /// <summary>
    /// DataContext of VideoSnapshotWindow: the player of the video the snapshots are taken from,
    /// its positions, the cut range of a video snapshot and the snapshots taken so far. The
    /// window drives playback; this class follows the player's state and raises TimerTick while
    /// the timer runs.
    /// </summary>
    public class VideoSnapshot : INotifyPropertyChanged
    {
        private VideoEdit.MediaplayerState state;
        private MediaPlayer mediaPlayer;
        private DispatcherTimer timer;
        // Set while the window handles the opened tick: a dialog it shows there (an over-spec
        // video) runs a nested message loop in which the timer goes on ticking.
        private bool openedTickRunning;

        private string videoFileName;
        private int videoWidth, videoHeight;
        private int videoRotate;

        private TimeSpan videoDuration;
        private TimeSpan videoCurrentPosition;
        private TimeSpan videoStartPosition;
        private TimeSpan videoStopPosition;

        private TimeSpan videoCutRange;
        private TimeSpan videoCutRangeBegin;
        private TimeSpan videoCutRangeEnd;
        private bool isVideoCutMode;
        private bool isEnableCreateSteps;

        private ObservableCollection<SnapshotItem> snapshotItemList = new ObservableCollection<SnapshotItem>();

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Raised on every timer tick, after the state has been brought up to date; in the tick
        /// that sees the opened state, the durations are already set.
        /// </summary>
        public event EventHandler TimerTick;

        public VideoEdit.MediaplayerState State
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

        public MediaPlayer MediaPlayer
        {
            get { return mediaPlayer; }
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
        /// <summary>
        /// Size of the frame as displayed, that is after VideoRotate.
        /// </summary>
        public int VideoWidth
        {
            get { return videoWidth; }
            set
            {
                if (value != videoWidth)
                {
                    videoWidth = value;
                    NotifyPropertyChanged("VideoWidth");
                }
            }
        }
        public int VideoHeight
        {
            get { return videoHeight; }
            set
            {
                if (value != videoHeight)
                {
                    videoHeight = value;
                    NotifyPropertyChanged("VideoHeight");
                }
            }
        }
        /// <summary>
        /// Rotation in degrees, as ffprobe reports it through MultiMediaFileChecker.
        /// </summary>
        public int VideoRotate
        {
            get { return videoRotate; }
            set
            {
                if (value != videoRotate)
                {
                    videoRotate = value;
                    NotifyPropertyChanged("VideoRotate");
                }
            }
        }

        /// <summary>
        /// The player's natural duration, set once the file is opened.
        /// </summary>
        public TimeSpan VideoDuration
        {
            get { return videoDuration; }
            private set
            {
                if (value != videoDuration)
                {
                    videoDuration = value;
                    NotifyPropertyChanged("VideoDuration");
                }
            }
        }
        public TimeSpan VideoCurrentPosition
        {
            get { return videoCurrentPosition; }
            set
            {
                if (value != videoCurrentPosition)
                {
                    videoCurrentPosition = value;
                    NotifyPropertyChanged("VideoCurrentPosition");
                }
            }
        }
        /// <summary>
        /// Where playback starts and stops outside the cut mode: the whole video, 0 to
        /// VideoDuration.
        /// </summary>
        public TimeSpan VideoStartPosition
        {
            get { return videoStartPosition; }
            private set
            {
                if (value != videoStartPosition)
                {
                    videoStartPosition = value;
                    NotifyPropertyChanged("VideoStartPosition");
                }
            }
        }
        public TimeSpan VideoStopPosition
        {
            get { return videoStopPosition; }
            private set
            {
                if (value != videoStopPosition)
                {
                    videoStopPosition = value;
                    NotifyPropertyChanged("VideoStopPosition");
                }
            }
        }

        /// <summary>
        /// Length of the cut range, End - Begin, as the window computes it.
        /// </summary>
        public TimeSpan VideoCutRange
        {
            get { return videoCutRange; }
            set
            {
                if (value != videoCutRange)
                {
                    videoCutRange = value;
                    NotifyPropertyChanged("VideoCutRange");
                }
            }
        }
        public TimeSpan VideoCutRangeBegin
        {
            get { return videoCutRangeBegin; }
            set
            {
                if (value != videoCutRangeBegin)
                {
                    videoCutRangeBegin = value;
                    NotifyPropertyChanged("VideoCutRangeBegin");
                }
            }
        }
        public TimeSpan VideoCutRangeEnd
        {
            get { return videoCutRangeEnd; }
            set
            {
                if (value != videoCutRangeEnd)
                {
                    videoCutRangeEnd = value;
                    NotifyPropertyChanged("VideoCutRangeEnd");
                }
            }
        }
        /// <summary>
        /// True while a video snapshot's range is being chosen; shows the range thumbs.
        /// </summary>
        public bool IsVideoCutMode
        {
            get { return isVideoCutMode; }
            set
            {
                if (value != isVideoCutMode)
                {
                    isVideoCutMode = value;
                    NotifyPropertyChanged("IsVideoCutMode");
                }
            }
        }
        public bool IsEnableCreateSteps
        {
            get { return isEnableCreateSteps; }
            set
            {
                if (value != isEnableCreateSteps)
                {
                    isEnableCreateSteps = value;
                    NotifyPropertyChanged("IsEnableCreateSteps");
                }
            }
        }

        public ObservableCollection<SnapshotItem> SnapshotItemList
        {
            get { return snapshotItemList; }
        }

        /// <summary>
        /// Created by the window's XAML. The timer does not run until Open or StartTimer.
        /// </summary>
        public VideoSnapshot()
        {
            timer = new DispatcherTimer();
            timer.Interval = new TimeSpan(0, 0, 0, 0, 30);
            timer.Tick += timer_Tick;

            mediaPlayer = new MediaPlayer();
            mediaPlayer.MediaEnded += MediaPlayer_MediaEnded;
            mediaPlayer.MediaFailed += MediaPlayer_MediaFailed;
            mediaPlayer.MediaOpened += MediaPlayer_MediaOpened;
            mediaPlayer.Volume = 1;
            // Lets the player show frames while seeking during a pause (frame steps, thumb drags).
            mediaPlayer.ScrubbingEnabled = true;
        }

        /// <summary>
        /// Opens VideoFileName, an absolute path, and starts the timer, whose tick reports the
        /// opened (or error) state.
        /// </summary>
        public void Open()
        {
            State = VideoEdit.MediaplayerState.opening;
            mediaPlayer.Open(new Uri(VideoFileName, UriKind.Absolute));
            StartTimer();
        }

        /// <summary>
        /// Stops the timer and releases the file.
        /// </summary>
        public void Close()
        {
            StopTimer();
            mediaPlayer.Close();
            mediaPlayer.MediaEnded -= MediaPlayer_MediaEnded;
            mediaPlayer.MediaFailed -= MediaPlayer_MediaFailed;
            mediaPlayer.MediaOpened -= MediaPlayer_MediaOpened;
        }

        public void StartTimer()
        {
            timer.Start();
        }

        public void StopTimer()
        {
            timer.Stop();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            if (state == VideoEdit.MediaplayerState.opened)
            {
                if (openedTickRunning)
                {
                    return;
                }
                openedTickRunning = true;
                try
                {
                    opened();
                    if (TimerTick != null)
                    {
                        TimerTick(this, e);
                    }
                    // The window has drawn the first frame and the timeline in its opened tick.
                    State = VideoEdit.MediaplayerState.paused;
                }
                finally
                {
                    openedTickRunning = false;
                }
                return;
            }
            if (TimerTick != null)
            {
                TimerTick(this, e);
            }
        }

        private void opened()
        {
            // A file without a known duration is treated as empty.
            VideoDuration = mediaPlayer.NaturalDuration.HasTimeSpan ? mediaPlayer.NaturalDuration.TimeSpan : TimeSpan.Zero;
            VideoStartPosition = TimeSpan.Zero;
            VideoStopPosition = VideoDuration;
            VideoCurrentPosition = TimeSpan.Zero;
            // Pausing right after opening makes the player render the first frame.
            mediaPlayer.Pause();
        }

        private void MediaPlayer_MediaEnded(object sender, EventArgs e)
        {
            mediaPlayer.Pause();
            State = VideoEdit.MediaplayerState.paused;
        }
        private void MediaPlayer_MediaFailed(object sender, ExceptionEventArgs e)
        {
            State = VideoEdit.MediaplayerState.error;
        }
        private void MediaPlayer_MediaOpened(object sender, EventArgs e)
        {
            State = VideoEdit.MediaplayerState.opened;
        }
    }
}
