using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using QuadaNorLib;

namespace QuadaNor.Dialog
{
    /// <summary>
    /// Shows a message while a video file is opened in a media element, and with ffprobe when asked
    /// for, and closes by itself once both are done. The results tell whether the file can be
    /// played (ValidateVideo) and give its size, length, rotation and frame interval.
    /// </summary>
    public partial class MediaElementOpenDialog : GoogleAnalyticsWindow
    {
        /// <summary>
        /// Longest wait for the media element to open or fail; some files make it do neither.
        /// </summary>
        private static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Frame step used when the frame rate is unknown: one frame at 30 fps.
        /// </summary>
        private const double DefaultFrameInterval = 1.0 / 30.0;

        private readonly string fileName;
        private readonly bool useFfprobe;
        private DispatcherTimer timeout;
        private bool mediaDone;
        private bool probeDone;
        private ffprobeStreamPgm probe;

        /// <summary>
        /// False only when the player reported that Windows Media Player is missing or too old.
        /// </summary>
        public bool HasMediaPlayer { get; private set; }
        public bool OpenSuccess { get; private set; }
        public bool HasVideo { get; private set; }
        public bool HasTimeSpan { get; private set; }

        /// <summary>
        /// Size of the frame as displayed, that is with width and height swapped for a quarter
        /// turn.
        /// </summary>
        public int VideoWidth { get; private set; }
        public int VideoHeight { get; private set; }

        /// <summary>
        /// Rotation in degrees from ffprobe; 0 without it.
        /// </summary>
        public int VideoRotation { get; private set; }

        /// <summary>
        /// Length in seconds.
        /// </summary>
        public double VideoDuration { get; private set; }

        /// <summary>
        /// Seconds from one frame to the next, from ffprobe's frame rate.
        /// </summary>
        public double FrameInterval { get; private set; }

        /// <param name="owner">window the dialog is centred on</param>
        /// <param name="message">text shown while the file is opened</param>
        /// <param name="fileName">absolute path of the video</param>
        /// <param name="title">caption of the dialog; null keeps the default</param>
        /// <param name="useFfprobe">also run ffprobe, for the rotation and the frame rate</param>
        public MediaElementOpenDialog(Window owner, string message, string fileName, string title, bool useFfprobe)
        {
            InitializeComponent();
            Owner = owner;
            ScreenName = "LoadingVideo";
            txtMessage.Text = message;
            if (title != null)
            {
                txtTitle.Text = title;
            }
            this.fileName = fileName;
            this.useFfprobe = useFfprobe;
            HasMediaPlayer = true;
            FrameInterval = DefaultFrameInterval;
        }

        /// <summary>
        /// True when the file opened, has a video stream, a length and a size.
        /// </summary>
        public bool ValidateVideo()
        {
            return HasMediaPlayer && OpenSuccess && HasVideo && HasTimeSpan && VideoWidth > 0 && VideoHeight > 0;
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            if (useFfprobe)
            {
                // ffprobeStreamPgm.Execute waits for the process, so it runs off the UI thread.
                probe = new ffprobeStreamPgm(fileName);
                Task.Run(() => probe.Execute()).ContinueWith(t =>
                {
                    Dispatcher.BeginInvoke(new Action(probeFinished));
                });
            }
            else
            {
                probeDone = true;
            }

            timeout = new DispatcherTimer { Interval = OpenTimeout };
            timeout.Tick += timeout_Tick;
            timeout.Start();

            // Play makes the element open the file (LoadedBehavior is Manual); it is muted and
            // stopped as soon as it is open.
            mediaElement.Source = new Uri(fileName, UriKind.Absolute);
            mediaElement.Play();
        }

        private void mediaElement_MediaOpened(object sender, RoutedEventArgs e)
        {
            mediaElement.Stop();
            OpenSuccess = true;
            HasVideo = mediaElement.HasVideo;
            HasTimeSpan = mediaElement.NaturalDuration.HasTimeSpan;
            if (HasTimeSpan)
            {
                VideoDuration = mediaElement.NaturalDuration.TimeSpan.TotalSeconds;
            }
            VideoWidth = mediaElement.NaturalVideoWidth;
            VideoHeight = mediaElement.NaturalVideoHeight;
            mediaFinished();
        }

        private void mediaElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // This exception marks a Windows Media Player that is missing or too old, as opposed
            // to a file the player cannot read.
            if (e.ErrorException is InvalidWmpVersionException)
            {
                HasMediaPlayer = false;
            }
            OpenSuccess = false;
            mediaFinished();
        }

        private void timeout_Tick(object sender, EventArgs e)
        {
            OpenSuccess = false;
            mediaFinished();
        }

        private void mediaFinished()
        {
            if (mediaDone) return;
            mediaDone = true;
            timeout.Stop();
            tryClose();
        }

        /// <summary>
        /// Takes rotation, size and frame rate from a successful probe. The probe's size is the
        /// displayed one; without a probe the player's size is used as it is.
        /// </summary>
        private void probeFinished()
        {
            probeDone = true;
            if (probe.ExitCode == 0 && probe.isOK)
            {
                VideoRotation = probe.Rotate;
                frameIntervalFromRate(probe.Framerate);
            }
            tryClose();
        }

        /// <summary>
        /// The rate is "num/den" frames per second (e.g. "30000/1001") or a plain number.
        /// </summary>
        private void frameIntervalFromRate(string rate)
        {
            if (string.IsNullOrEmpty(rate)) return;
            string[] parts = rate.Split('/');
            double num, den = 1;
            if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out num)) return;
            if (parts.Length > 1 && !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out den)) return;
            if (num > 0 && den > 0)
            {
                FrameInterval = den / num;
            }
        }

        /// <summary>
        /// Closes once the player and the probe are both done. For a quarter turn the displayed
        /// size is the player's size with sides swapped.
        /// </summary>
        private void tryClose()
        {
            if (!mediaDone || !probeDone) return;
            if (VideoRotation == 90 || VideoRotation == 270 || VideoRotation == -90 || VideoRotation == -270)
            {
                int w = VideoWidth;
                VideoWidth = VideoHeight;
                VideoHeight = w;
            }
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (timeout != null)
            {
                timeout.Stop();
            }
            mediaElement.Close();
            mediaElement.Source = null;
        }
    }
}
