/*
 * Plays a chosen time window of one video file and keeps a seek bar and elapsed-time text in step
 * with it. Prepare loads the file, and the MediaOpened handler then stops it at zero and sets
 * Prepared when a duration is known. Play sets the window, sizes the seek bar to it in absolute
 * seconds and starts both the media and the 100 ms timer. Each tick moves the seek bar and pauses
 * at the window's end. Drags on the seek bar pause playback and seek the media directly.
 * SnapshotItem pairs a preview image with either a single time or a begin/end range.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QuadaNor;
using System.Diagnostics;
using QuadaNor.NuGetPackageService.HockeyApp;

namespace QuadaNor.Video {
    /// <summary>
    /// Holds a preview image plus the time it belongs to; a still snapshot uses only BaseTimeSpan,
    /// while a video item also carries a begin/end range.
    /// </summary>
    public class SnapshotItem {
        public BitmapImage SnapshotImage { get; private set; }
        public TimeSpan BaseTimeSpan { get; private set; } // 스냅샷의 기본 시간.

        public TimeSpan VideoBeginTimeSpan { get; private set; }
        public TimeSpan VideoEndTimeSpan { get; private set; }

        /// <summary>
        /// Set to true only by the three-argument constructor; for still snapshots the begin/end
        /// values stay at TimeSpan.Zero.
        /// </summary>
        public bool IsVideo { get; private set; }

        // 스냅샷 아이템
        public SnapshotItem(BitmapImage snapshotImage, System.TimeSpan timeSpan) {
            SnapshotImage = snapshotImage;
            BaseTimeSpan = timeSpan;
        }

        // 동영상 아이템
        public SnapshotItem(BitmapImage snapshotImage, System.TimeSpan begin, System.TimeSpan end) {
            SnapshotImage = snapshotImage;
            BaseTimeSpan = begin;

            VideoBeginTimeSpan = begin;
            VideoEndTimeSpan = end;

            IsVideo = true;
        }
    }

    /// <summary>
    /// SimpleVideoPlayer.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class SimpleVideoPlayer : UserControl {
        /// <summary>
        /// Drives seek bar and text updates; it is started and stopped together with the media so
        /// updates happen only while playing.
        /// </summary>
        private DispatcherTimer timer;
        /// <summary>
        /// While true, ticks leave the seek bar alone so the user's drag position is not
        /// overwritten by the media position.
        /// </summary>
        private bool isThumbDragging = false;
        /// <summary>
        /// Playback window set by Play, in absolute media time; ticks clamp to videoEndTime and the
        /// position text is measured from videoBeginTime.
        /// </summary>
        private TimeSpan videoBeginTime;
        private TimeSpan videoEndTime;

        /// <summary>
        /// Set by MediaOpened only when the media reports a finite duration, and cleared again on
        /// MediaFailed.
        /// </summary>
        private bool prepared = false;

        public bool Prepared { get { return prepared; } }

        public SimpleVideoPlayer() {
            InitializeComponent();
           
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(100);
            timer.Tick += timer_Tick;

            // seekBar의 Thumb 컨트롤(검지)의 이벤트를 감주시키기 위하여 Template 정보를 초기화.
            seekBar.ApplyTemplate(); 
            // The Track part exists only after the template is applied, which is why ApplyTemplate
            // is called on the line before.
            Thumb thumb = (seekBar.Template.FindName("PART_Track", seekBar) as Track).Thumb;
           
            if (thumb != null) {
                thumb.MouseEnter -= Thumb_MouseEnter;
            }

            thumb.MouseEnter += Thumb_MouseEnter;
        }

        /// <summary>
        /// Play here only starts loading the media; MediaOpened then stops it and rewinds to zero,
        /// so the caller's later Play(begin, end, format) does the real playback.
        /// </summary>
        public void Prepare(string videoFilePath) {

            mediaElement.Source = new Uri(videoFilePath, UriKind.Absolute);
            mediaElement.Play();
        }

        public void SetVideoRotation(double rotationDegree) {
            var tg = new TransformGroup();
            tg.Children.Add(new RotateTransform(rotationDegree));
            mediaElement.LayoutTransform = tg;
        }
        
        #region Event Handler

        /// <summary>
        /// Every 100 ms, copies the media position into the seek bar unless the user is dragging
        /// the thumb.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e) {

            if (!isThumbDragging) {
                var pos = mediaElement.Position;

                // Past the window end, playback pauses and snaps back to the end. For example,
                // with end 25 s and position 25.08 s the bar shows exactly 25.
                if (pos > videoEndTime) {
                    pauseVideoWithTimer();
                    mediaElement.Position = videoEndTime;
                    pos = videoEndTime;
                }

                seekBar.Value = pos.TotalSeconds;
                updateVideoCurrentPositionText();
            }
        }

        private void updateVideoCurrentPositionText() {
            // Shown relative to the window start, so begin 10 s and position 72 s displays
            // "01:02".
            var pos = mediaElement.Position - videoBeginTime;

            VideoCurrentPositionText.Text = pos.ToString("mm\\:ss");
        }

        private void pauseVideoWithTimer() {
            mediaElement.Pause();
            timer.Stop();
        }

        private void playVideoWithTimer() {
            timer.Start();
            mediaElement.Play();
        }

        /// <summary>
        /// Pausing first stops the timer so ticks cannot fight the drag.
        /// </summary>
        private void seekBar_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e) {
            pauseVideoWithTimer();
            isThumbDragging = true;
        }

        private void updateVideoPositionBySeekBarValue() {
            // The seek bar range is absolute seconds (Minimum = begin, Maximum = end), so its
            // value maps straight to a media position.
            mediaElement.Position = TimeSpan.FromSeconds(seekBar.Value);
            updateVideoCurrentPositionText();
        }

        private void seekBar_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e) {
            isThumbDragging = false;
            updateVideoPositionBySeekBarValue();
        }

        private void seekBar_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e) {
            updateVideoPositionBySeekBarValue();
        }

        private void mediaElement_MediaOpened(object sender, RoutedEventArgs e) {
            // Rewinding here leaves the freshly opened media idle at zero until Play is called.
            mediaElement.Stop();
            mediaElement.Position = TimeSpan.Zero;

            if (mediaElement.NaturalDuration.HasTimeSpan) {
                prepared = true;
            }
            else {
                try {
                    Trace.TraceError("Failed to open media for snapshot preview. Media has no timespan.");
                }
                catch (Exception ex) {
                    HockeyAppExceptionHandler.HandleException(ex);
                }
            }
        }

        private void mediaElement_MediaFailed(object sender, ExceptionRoutedEventArgs e) {
            prepared = false;

            HockeyAppExceptionHandler.HandleException(e.ErrorException);
        }

        private void videoPlay_Click(object sender, RoutedEventArgs e) {
            // At or past the window end, pressing play restarts from the window start instead of
            // pausing again right away.
            if (mediaElement.Position >= videoEndTime) {
                mediaElement.Position = videoBeginTime;
            }

            playVideoWithTimer();
        }

        private void videoPause_Click(object sender, RoutedEventArgs e) {
            pauseVideoWithTimer();
        }

        #endregion Event Handler

        /// <summary>
        /// The end text shows the window length, e.g. begin 10 s and end 25 s give 00:15 when
        /// timeFormat is mm\:ss.
        /// </summary>
        public void Play(TimeSpan beginTime, TimeSpan endTime, string timeFormat) {
            videoBeginTime = beginTime;
            videoEndTime = endTime;

            VideoCurrentPositionText.Text = TimeSpan.Zero.ToString(timeFormat);
            videoEndTimeText.Text = (endTime - beginTime).ToString(timeFormat);


            mediaElement.Position = beginTime;
            
            seekBar.Minimum = videoBeginTime.TotalSeconds;
            seekBar.Maximum = videoEndTime.TotalSeconds;

            mediaElement.Visibility = System.Windows.Visibility.Visible;

            playVideoWithTimer();
        }

        /// <summary>
        /// Also stops the timer, so the seek bar stays frozen while the player is hidden.
        /// </summary>
        public void Stop() {
            mediaElement.Stop();
            timer.Stop();
            mediaElement.Visibility = System.Windows.Visibility.Hidden;
        }

        private void Thumb_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) {
            // Runs only when the thumb is entered with the left button held and no capture, such
            // as after clicking the track; playback pauses and jumps to the slider's new value.
            if (e.LeftButton == MouseButtonState.Pressed && e.MouseDevice.Captured == null) {
                pauseVideoWithTimer();
                updateVideoPositionBySeekBarValue();
            }
        }
    }
}
