/*
 * A WPF dialog that lets the user scrub a video on a zoomable timeline, capture still frames or
 * trimmed ranges as snapshot items, and turn those items into steps appended to the main view
 * model. The constructor stores the caller's video facts in baseVideo and restores the window
 * placement. ContentRendered copies those facts into the VideoSnapshot data context, opens it and
 * hooks its timer. Each timer tick dispatches on the player state, keeping VideoCurrentPosition
 * and the play thumb in sync. Every timeline pixel is derived as seconds × zoom × oneSec. In cut
 * mode the range bounds live in the Tag of the two range thumbs, and Create Steps encodes ranges
 * on a busy dialog before adding the steps in list order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using QuadaNor.ViewModel;
using QuadaNor.Video;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Linq;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace QuadaNor.Dialog
{
	/// <summary>
	/// VideoSnapshotWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class VideoSnapshotWindow : QuadaNorLib.MyWindow, INotifyPropertyChanged
	{
        /// <summary>
        /// Cast from DataContext in the constructor. It holds the player, its state, the current,
        /// start and stop positions, the cut range and the snapshot item list that almost every
        /// handler reads or writes.
        /// </summary>
        private Video.VideoSnapshot videoSnapshot;
        /// <summary>
        /// Always one of the rate values, picked by the scale slider. Example: at zoom 1.0 a 10 s
        /// video gives a 460 px timeline; at zoom 0.25 the same video gives 115 px.
        /// </summary>
        private double zoom = 1.0;
        /// <summary>
        /// All three pixel conversions (recalcCurrentPositionOnTimeLine, calcThumbLeftPosition and
        /// initVideoRangeThumb) multiply by this value and zoom. They must stay identical or the
        /// play thumb and range thumbs drift apart.
        /// </summary>
        private double oneSec = 46.0; //1000ミリ秒を何ピクセルで表示するか

        /// <summary>
        /// Interpreted in seconds by the frame step buttons through TimeSpan.FromSeconds; 0.5 moves
        /// the position by 500 ms.
        /// </summary>
        private double frameInterval; //コマ送りのインターバル

        /// <summary>
        /// Swapped into imgPlayPause.Source: the pause icon is shown while playing and the play
        /// icon while paused.
        /// </summary>
        private ImageSource imgPlay;
        private ImageSource imgPause;

        /// <summary>
        /// Looked up as an application resource; supplies the movie-option flag, the Steps
        /// collection that receives the result, and the manual that new steps are created for.
        /// </summary>
        private MainViewModel mainViewModel;
        /// <summary>
        /// Stays false until opened() has sized the timeline. Raising sliderScale.Minimum there can
        /// coerce the slider value and raise ValueChanged, which this flag makes the handler
        /// ignore.
        /// </summary>
        private bool initZoomScale;

        /// <summary>
        /// rate, tickL and tickS are parallel tables indexed by the slider value, so the slider
        /// must stay within 0..10. Index 8 is zoom 1.0 with major ticks every 1000 ms and minor
        /// ticks every 200 ms. Index 7 halves the zoom to 23 px per second with the same ticks.
        /// </summary>
        private static double[] rate = {1.0/256.0, 1.0/128.0, 1.0/64.0, 1.0/32.0, 1.0/16.0, 1.0/8.0, 1.0/4.0, 1.0/2.0, 1.0, 2.0 ,4.0};
        private static int[] tickL = { 60000, 30000, 30000, 10000, 10000,  5000,  5000, 1000, 1000, 1000, 1000 };
        private static int[] tickS = { 10000,  5000,  5000,  2000,  2000,  1000,  1000,  200,  200,  100,  100 };

        /// <summary>
        /// The range thumbs refuse any move that would leave less than this between begin and end,
        /// and the initial range is built so it is at least this long.
        /// </summary>
        private readonly TimeSpan MinimumCutTime = TimeSpan.FromMilliseconds(1000);
        /// <summary>
        /// Length of a freshly created cut range, measured from the current position and clipped at
        /// the video's end.
        /// </summary>
        private readonly TimeSpan DefaultVideoCutTime = TimeSpan.FromMilliseconds(3000);

        /// <summary>
        /// Holds the constructor arguments until Window_ContentRendered copies them into
        /// videoSnapshot.
        /// </summary>
        private QuadaNor.Model.IxranexVideo baseVideo;

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // The name comes from CallerMemberName, so a property setter can call this without
            // arguments.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// True only between DragStarted and DragCompleted of PlayThumb, so updateThumbPosition
        /// does not move the thumb away from under the user's pointer.
        /// </summary>
        private bool thumbDragged;

        /// <summary>
        /// The duration, width, height and rotation are only stored here; the player is not opened
        /// until the window content has rendered.
        /// </summary>
        public VideoSnapshotWindow(Window window, string fileName, int videoWidth, int videoHeight, double duration, int rotation, double frameInterval)
        {
            InitializeComponent();

            // Owner must be set before restorePosition, which reads the owner's DPI transform and
            // may center the window on it.
            Owner = window;

            baseVideo = new QuadaNor.Model.IxranexVideo(fileName);

            baseVideo.Width = videoWidth;
            baseVideo.Height = videoHeight;
            baseVideo.Duration = duration;
            baseVideo.Rotate = rotation;

            this.frameInterval = frameInterval;

            imgPlay = (ImageSource)FindResource("IconPlay");
            imgPause = (ImageSource)FindResource("IconPause");

            mainViewModel = (MainViewModel)FindResource("myMainViewModel");
            // The XAML is expected to set a VideoSnapshot as DataContext; any other type makes
            // this cast throw.
            videoSnapshot = (Video.VideoSnapshot)DataContext;

            // Runs before the window is shown so that WindowStartupLocation and the restored
            // bounds take effect.
            restorePosition();
        }

        /// <summary>
        /// Swaps the button content to match the new state, so the same button offers restore when
        /// maximized and maximize otherwise.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                this.btnMaxMin.Content = "2";
            }
            else
            {
                this.btnMaxMin.Content = "1";
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Called while the window still has its final state and bounds, before they are lost
            // on close.
            storePosition();
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            if (videoSnapshot != null)
            {
                // The tick handler is removed before Close() so no tick reaches a snapshot whose
                // player has been closed.
                videoSnapshot.TimerTick -= new EventHandler(VideoSnapshot_Timer_Tick);

                videoSnapshot.Close();
            }
        }

        /// <summary>
        /// Runs once after the first render. The file name, size and rotation are copied onto
        /// videoSnapshot before Open() is called, and the tick handler is attached before that so
        /// the opened state is handled by the next tick.
        /// </summary>
        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
            MaxStepCountText.Text = Const.MaxStepCount.ToString();

            videoSnapshot.TimerTick += new EventHandler(VideoSnapshot_Timer_Tick);

            videoSnapshot.VideoFileName = baseVideo.File_name;
            videoSnapshot.VideoWidth = baseVideo.Width;
            videoSnapshot.VideoHeight = baseVideo.Height;
            videoSnapshot.VideoRotate = baseVideo.Rotate;

            videoSnapshot.Open();

            PlayThumb.Visibility = Visibility.Visible;

            // The dialog always starts in still-image mode, with the cut-range controls hidden.
            showImageSnapshotComponents();

            // Only the explanatory text changes here; the actual limit check reads the same flag
            // in isExceededVideoCutUpperLimit.
            if (mainViewModel.Group.Has_movie_option)
            {
                textMaxVideoCutRange.Text = QuadaNor.Properties.Resources.VideoCutRangeWithMovieOption;
            }

            // The previewer is prepared with the same file and rotation so that
            // videoPreviewButton_Click can later play a range once Prepared is true.
            videoPreviewer.Prepare(baseVideo.File_name);
            videoPreviewer.SetVideoRotation(baseVideo.Rotate);

            // extractImageFromVideo writes its temporary PNG into this folder.
            createImageCaptureFolderIfNotExist();

            GaSendEvent("スナップショット", "起動");
        }

        /// <summary>
        /// Any failure is reported and swallowed. The later range capture checks for its output
        /// file and falls back to a frame from the player when the file is missing.
        /// </summary>
        private void createImageCaptureFolderIfNotExist()
        {
            try
            {
                if (!Directory.Exists(Properties.Settings.Default.SettingCapture2DiskFolder))
                {
                    Directory.CreateDirectory(Properties.Settings.Default.SettingCapture2DiskFolder);
                }
            }
            catch (Exception ex)
            {
                handleExceptionByHockeyApp(ex);
            }
        }

        /// <summary>
        /// The caller passes TotalMinutes, so the duration is compared with WarrantyMinutes in
        /// minutes. The pixel count is width × height, compared as an int. Either limit alone makes
        /// the video over spec.
        /// </summary>
        private bool isOverspecVideo(int videoWidth, int videoHeight, double videoDuration)
        {
            if (videoWidth * videoHeight > Const.ResolutionFullHD)
            {
                return true;
            }

            if (videoDuration > Const.WarrantyMinutes.TotalMinutes)
            {
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Any state other than Normal, including Minimized, goes back to Normal.
        /// </summary>
        private void MaxMin_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Normal)
            {
                WindowState = WindowState.Maximized;
            }
            else
            {
                WindowState = WindowState.Normal;
            }
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Playback is stopped first so the video does not keep running behind the confirmation
            // dialog.
            if (videoSnapshot.State == VideoEdit.MediaplayerState.playing)
            {
                pauseVideo();
            }

            bool? result = true;
            // Confirmation is only asked when there is captured work to lose. A null or false
            // result keeps the window open.
            if (videoSnapshot.SnapshotItemList.Count > 0)
            {
                var confirmDialog = new ConfirmDialog(this, QuadaNor.Properties.Resources.SnapshotCancel);
                result = confirmDialog.ShowDialog();
            }

            if (result == true)
            {
                Close();
            }
        }

        private int countThumbnail()
        {
            var count = videoSnapshot.SnapshotItemList.Count;

            return count;
        }

        /// <summary>
        /// Dispatches on the state reported by videoSnapshot. The none, opening and error states do
        /// nothing. opened() does not change State itself, so it repeats on each tick for as long
        /// as the state reads opened.
        /// </summary>
        private void VideoSnapshot_Timer_Tick(object sender, System.EventArgs e)
        {
            if (videoSnapshot.MediaPlayer != null)
            {
                switch (videoSnapshot.State)
                {
                    case VideoEdit.MediaplayerState.none:
                        break;
                    case VideoEdit.MediaplayerState.opening:
                        break;
                    case VideoEdit.MediaplayerState.opened:
                        opened();
                        break;
                    case VideoEdit.MediaplayerState.playing:
                        playing();
                        break;
                    case VideoEdit.MediaplayerState.paused:
                        paused();
                        break;
                    case VideoEdit.MediaplayerState.error:
                        break;
                }
            }
        }

        /// <summary>
        /// Binds the player to the video area, sizes the timeline and tick bars to the duration,
        /// limits how far the user can zoom out, enables the zoom handler, rewinds to zero and
        /// warns about over-spec videos.
        /// </summary>
        private void opened()
        {
            // Placing the thumb at minus half its width puts its center on time zero.
            Canvas.SetLeft(PlayThumb, -PlayThumb.Width / 2);

            VideoDrawing vd = new VideoDrawing();

            // The drawing and the border share the video's pixel size, so the brush fills the
            // border one to one.
            vd.Rect = new Rect(0, 0, videoSnapshot.VideoWidth, videoSnapshot.VideoHeight);
            vd.Player = videoSnapshot.MediaPlayer;
            bdrVideoArea.Background = new DrawingBrush(vd);

            bdrVideoArea.Width = videoSnapshot.VideoWidth;
            bdrVideoArea.Height = videoSnapshot.VideoHeight;

            // At the current zoom: a 60 s video at zoom 1.0 gives 60 × 46 = 2760 px.
            gridTimeLine.Width = recalcTimeLineWidth();

            var d = videoSnapshot.VideoDuration.TotalMilliseconds;

            // The tick bars run in milliseconds, the same unit as their TickFrequency values.
            tickSmall.Maximum = d;
            tickLargeBottom.Maximum = tickLargeTop.Maximum = d;

            var videoTotalSeconds = videoSnapshot.VideoDuration.TotalSeconds;
            // Each doubling of duration lowers the minimum index by one while each index halves
            // the zoom, so the widest zoom-out keeps the timeline between about 92 and 184 px.
            // Example: 20 s gives Minimum 5, zoom 1/8, 20 × 46 / 8 = 115 px. Videos of 512 s or
            // more keep the slider's own minimum.
            if (videoTotalSeconds < 8)
            {
                sliderScale.Minimum = 7;
            }
            else if (videoTotalSeconds < 16)
            {
                sliderScale.Minimum = 6;
            }
            else if (videoTotalSeconds < 32)
            {
                sliderScale.Minimum = 5;
            }
            else if (videoTotalSeconds < 64)
            {
                sliderScale.Minimum = 4;
            }
            else if (videoTotalSeconds < 128)
            {
                sliderScale.Minimum = 3;
            }
            else if (videoTotalSeconds < 256)
            {
                sliderScale.Minimum = 2;
            }
            else if (videoTotalSeconds < 512)
            {
                sliderScale.Minimum = 1;
            }

            // These are the tick values the tables give for index 8, zoom 1.0.
            tickLargeTop.TickFrequency = tickLargeBottom.TickFrequency = 1000;
            tickSmall.TickFrequency = 200;

            // Set only after the Minimum changes above, so slider coercion during setup does not
            // redraw.
            initZoomScale = true;

            // Sets both the stored position and the player, so the next tick finds them equal.
            updateVideoPosition(TimeSpan.FromMilliseconds(0));

            var w = videoSnapshot.VideoWidth;
            var h = videoSnapshot.VideoHeight;
            var t = videoSnapshot.VideoDuration;
            // The dialog is modal, so it appears once the video has been bound and the timeline
            // drawn.
            if (isOverspecVideo(w, h, t.TotalMinutes))
            {
                var builder = new StringBuilder();
                builder.AppendLine(string.Format(QuadaNor.Properties.Resources.SnapshotOverSpecVideo, (int)Const.WarrantyMinutes.TotalMinutes));
                var md = new MessageDialog(this, builder.ToString(), null, Properties.Resources.ConfirmTitle, null);
                md.ShowDialog();
            }
        }

        private double recalcTimeLineWidth()
        {
            // The timeline width is simply the pixel position of the video's end.
            return recalcCurrentPositionOnTimeLine(videoSnapshot.VideoDuration);
        }

        private double recalcCurrentPositionOnTimeLine(TimeSpan timespan)
        {
            // Example: 2.5 s at zoom 2.0 gives 2.5 × 2 × 46 = 230 px.
            return timespan.TotalSeconds * zoom * oneSec;
        }

        /// <summary>
        /// Acts only when the player has moved since the last stored position. It stops at the
        /// range end in cut mode or past VideoStopPosition otherwise, then stores the position and
        /// moves the thumb.
        /// </summary>
        private void playing()
        {
            var mediaPlayerPosition = videoSnapshot.MediaPlayer.Position;
            if (mediaPlayerPosition != videoSnapshot.VideoCurrentPosition)
            {
                var nextPosition = mediaPlayerPosition;

                if (isVideoCutMode())
                {
                    var videoCutRangeEnd = getVideoCutRangeEndTime();
                    // The test uses the position stored on the previous tick. The pause therefore
                    // happens one tick after the player crosses the end, and the stored position
                    // is then clamped to the end.
                    if (videoSnapshot.VideoCurrentPosition >= videoCutRangeEnd)
                    {
                        pauseVideo();

                        nextPosition = videoCutRangeEnd;
                        hidePlayThumb();
                    }
                }
                else
                {
                    if (videoSnapshot.VideoStopPosition < mediaPlayerPosition)
                    {
                        pauseVideo();

                        // Outside cut mode, passing the stop position leaves the stored position
                        // at the full duration, not at the stop position.
                        nextPosition = videoSnapshot.VideoDuration;
                    }
                }

                videoSnapshot.VideoCurrentPosition = nextPosition;

                updateThumbPosition();
            }
        }

        /// <summary>
        /// Catches position changes that arrive while paused. The value is clamped to the duration,
        /// and the player is forced back to zero instead of being followed when the stored position
        /// is zero.
        /// </summary>
        private void paused()
        {
            var mediaPlayerPosition = videoSnapshot.MediaPlayer.Position;
            if (mediaPlayerPosition != videoSnapshot.VideoCurrentPosition)
            {
                if (mediaPlayerPosition > videoSnapshot.VideoDuration)
                {
                    mediaPlayerPosition = videoSnapshot.VideoDuration;
                }

                // When the stored position is zero, the player is moved back to zero and the
                // stored value is left unchanged.
                if (videoSnapshot.VideoCurrentPosition == TimeSpan.Zero)
                {
                    videoSnapshot.MediaPlayer.Position = TimeSpan.Zero;
                }
                else
                {
                    videoSnapshot.VideoCurrentPosition = mediaPlayerPosition;
                }

                updateThumbPosition();

                // Reaching the end while paused runs pauseVideo again, which restores the paused
                // controls and stops the timer.
                if (videoSnapshot.VideoCurrentPosition >= videoSnapshot.VideoDuration)
                {
                    pauseVideo();
                }
            }
        }

        private void updateThumbPosition()
        {
            if (!thumbDragged)
            {
                setThumbPosition(videoSnapshot.VideoCurrentPosition);
            }
        }

        /// <summary>
        /// Clicks in any state other than playing or paused are ignored.
        /// </summary>
        private void Button_PlayPuase_Clicked(object sender, RoutedEventArgs e)
        {
            if (videoSnapshot.State == VideoEdit.MediaplayerState.playing)
            {
                pauseVideo();

                updateThumbPosition();
            }
            else if (videoSnapshot.State == VideoEdit.MediaplayerState.paused)
            {
                playVideo();
            }
        }

        private void hidePlayThumb()
        {
            PlayThumb.Visibility = Visibility.Hidden;
        }

        private void showPlayThumb()
        {
            PlayThumb.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The timer starts first. Playback rewinds to zero when at the end. Outside cut mode it
        /// jumps to VideoStartPosition if earlier and covers the thumbnail list; in cut mode it
        /// stays inside the range. The state becomes playing only after Play().
        /// </summary>
        private void playVideo()
        {
            videoSnapshot.StartTimer();

            if (videoSnapshot.VideoCurrentPosition >= videoSnapshot.VideoDuration)
            {
                updateVideoPosition(TimeSpan.Zero);
            }

            if (!isVideoCutMode())
            {
                if (videoSnapshot.VideoCurrentPosition < videoSnapshot.VideoStartPosition)
                {
                    updateVideoPosition(videoSnapshot.VideoStartPosition);
                }

                updateGridImageVideoVisiblity(Visibility.Hidden);
                ThumbnailListCover.Visibility = Visibility.Visible;
            }
            else
            {
                var beginTime = getVideoCutRangeBeginTime();
                var endTime = getVideoCutRangeEndTime();

                var currentVideoPosition = videoSnapshot.VideoCurrentPosition;
                // Example with a 5–8 s range: current 6 s resumes from 6 s, while 8 s or 3 s
                // restarts from 5 s. At exactly 5 s it also seeks to 5 s.
                if (beginTime < currentVideoPosition
                    && (currentVideoPosition < endTime))
                {
                    updateVideoPosition(currentVideoPosition);
                }
                else
                {
                    updateVideoPosition(beginTime);
                }

                updateGridConfrimCancelVisiblity(Visibility.Hidden);
            }

            updateFrameButtonVisiblity(Visibility.Hidden);

            videoSnapshot.MediaPlayer.Play();

            showPlayThumb();

            imgPlayPause.Source = imgPause;
            videoSnapshot.State = VideoEdit.MediaplayerState.playing;
        }

        /// <summary>
        /// Order matters here: the player is paused before its position is read back, and the state
        /// is paused before visibility is restored. The timer stops last, and the hit test is
        /// refreshed against the new thumb position.
        /// </summary>
        private void pauseVideo()
        {
            imgPlayPause.Source = imgPlay;
            videoSnapshot.MediaPlayer.Pause();
            videoSnapshot.State = VideoEdit.MediaplayerState.paused;

            // Reading the player back after Pause keeps the stored position equal to where the
            // frame actually stopped.
            videoSnapshot.VideoCurrentPosition = videoSnapshot.MediaPlayer.Position;

            updateFrameButtonVisiblity(Visibility.Visible);

            if (isVideoCutMode())
            {
                updateGridConfrimCancelVisiblity(Visibility.Visible);
            }
            else
            {
                updateGridImageVideoVisiblity(Visibility.Visible);
                ThumbnailListCover.Visibility = Visibility.Hidden;
            }

            videoSnapshot.StopTimer();

            updatePlayThumbIsHitTestVisible();
        }

        private void updateFrameButtonVisiblity(Visibility visiblity)
        {
            buttonFrameAdvance.Visibility = visiblity;
            buttonFrameReverse.Visibility = visiblity;
        }

        private void updateGridImageVideoVisiblity(Visibility visibility)
        {
            GridImageVideo.Visibility = visibility;
        }

        private void updateGridConfrimCancelVisiblity(Visibility visibility)
        {
            GridConfirmCancel.Visibility = visibility;
        }

        /// <summary>
        /// Keeps the thumb center within 0..timeline width, converts the center to a time and
        /// stores it. The player only seeks on slow moves; DragCompleted seeks to the final spot.
        /// Example: 460 px timeline, 10 s video, thumb 10 px wide, left 225: the center is 230 px,
        /// which gives 5000 ms.
        /// </summary>
        private void PlayThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            var thumb = sender as Thumb;
            var currentThumbLeft = Canvas.GetLeft(thumb);
            var nextThumbLeft = currentThumbLeft + e.HorizontalChange;
            // A left of minus half the width puts the center exactly at time zero.
            if (nextThumbLeft <= -thumb.ActualWidth / 2)
            {
                nextThumbLeft = -thumb.ActualWidth / 2;
            }

            // This maximum puts the center exactly on the timeline's right edge, the video's end.
            var maximum = gridTimeLine.ActualWidth - thumb.ActualWidth / 2;
            if (nextThumbLeft >= maximum)
            {
                nextThumbLeft = maximum;
            }

            if (currentThumbLeft != nextThumbLeft)
            {
                double nextCenterPosition = nextThumbLeft + thumb.ActualWidth / 2;
                var nextTimeSpan = calcNextThumbPosition(nextCenterPosition);

                setThumbPosition(nextTimeSpan);

                if (allowUpdateMediaPlayerPosition(e.HorizontalChange))
                {
                    videoSnapshot.MediaPlayer.Position = nextTimeSpan;
                }

                videoSnapshot.VideoCurrentPosition = nextTimeSpan;
            }
        }

        /// <summary>
        /// Inverse of the pixel mapping. It uses the laid-out width, which already includes zoom,
        /// so zoom is not applied again. Example: 10000 ms over 460 px at 115 px gives 2500 ms. In
        /// cut mode with a 3–6 s range, that clamps to 3000 ms.
        /// </summary>
        private TimeSpan calcNextThumbPosition(double thumbPositionInCanvas)
        {
            var ms = videoSnapshot.VideoDuration.TotalMilliseconds * thumbPositionInCanvas / gridTimeLine.ActualWidth;

            var newTimeSpan = TimeSpan.FromMilliseconds(ms);

            if (isVideoCutMode())
            {
                var begin = getVideoCutRangeBeginTime();
                var end = getVideoCutRangeEndTime();

                var isCrossBeginLimit = newTimeSpan < begin;
                var isCrossEndLimit = end < newTimeSpan;
                if (isCrossBeginLimit)
                {
                    newTimeSpan = begin;
                }
                else if (isCrossEndLimit)
                {
                    newTimeSpan = end;
                }
            }

            return newTimeSpan;
        }

        /// <summary>
        /// The rectangle spans from the begin thumb's left edge to the end thumb's right edge. It
        /// uses the thumbs' current Canvas positions, so it must run after those have been moved.
        /// </summary>
        private void drawVideoCutRangeRectangle()
        {
            if (isVideoCutMode())
            {
                var beginLeft = Canvas.GetLeft(videoRangeBeginThumb);
                Canvas.SetLeft(videoRangeRectangle, beginLeft);

                var endLeft = Canvas.GetLeft(videoRangeEndThumb) + videoRangeEndThumb.Width;
                videoRangeRectangle.Width = endLeft - beginLeft;
            }
        }

        private void PlayThumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            // Set before pausing so that later timer ticks leave the thumb under the user's
            // pointer.
            thumbDragged = true;
            if (videoSnapshot.State == VideoEdit.MediaplayerState.playing)
            {
                pauseVideo();
            }
        }

        /// <summary>
        /// Clears the drag flag, converts the thumb's center pixel back to a time, seeks both the
        /// model and the player to it, and then refreshes the range overlay and the thumb hit test.
        /// </summary>
        private void PlayThumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            thumbDragged = false;
            var thumb = sender as Thumb;
            var currentThumbLeft = Canvas.GetLeft(thumb);
            var maxStepCount = currentThumbLeft + thumb.ActualWidth / 2;
            var nextTimeSpan = calcNextThumbPosition(maxStepCount);

            updateVideoPosition(nextTimeSpan);

            drawVideoCutRangeRectangle();

            updatePlayThumbIsHitTestVisible();
        }

        private void Button_CreateImageSnapshot_Click(object sender, RoutedEventArgs e)
        {
            // A null result means an error dialog has already been shown.
            var snapshotItem = createImageSnapshotAndThumbnail();
            if (snapshotItem == null)
            {
                return;
            }

            enableCreateStepsButton();

            thumbnailPanel.ScrollIntoView(snapshotItem);
            // Clearing the selection means a later click on any thumbnail, including this one,
            // raises SelectionChanged and seeks to it.
            thumbnailPanel.SelectedItem = null;
        }

        /// <summary>
        /// Shared by the still-image button and the range confirm button. It enforces the step
        /// limit before any capture work and shows the error dialog when capture yields nothing.
        /// </summary>
        private SnapshotItem createImageSnapshotAndThumbnail()
        {
            if (isOverMaxStepCount())
            {
                showMaxStepOverErrorMessage();
                return null;
            }

            var item = createImageSnapshot();
            if (item == null)
            {
                showCreateImageSnapshotError();
                return null;
            }

            return item;
        }

        private bool isOverMaxStepCount()
        {
            // Image and video items count alike. With MaxStepCount items already present, the next
            // capture is refused.
            var overMaxStepCount = countThumbnail() >= Const.MaxStepCount;
            return overMaxStepCount;
        }

        private void showMaxStepOverErrorMessage()
        {
            var errorMessage = string.Format(QuadaNor.Properties.Resources.SnapshotMaximum, Const.MaxStepCount);
            var md = new MessageDialog(this, errorMessage, null, null, null);
            md.ShowDialog();
        }

        /// <summary>
        /// Any exception during capture is reported and turned into a null result, so the caller
        /// shows its generic error instead.
        /// </summary>
        private SnapshotItem createImageSnapshot()
        {
            SnapshotItem newItem = null;
            try
            {
                newItem = createImageSnapshotItem();
            }
            catch (Exception ex)
            {
                handleExceptionByHockeyApp(ex);
            }

            return newItem;
        }

        private void showCreateImageSnapshotError()
        {
            var md = new MessageDialog(this, QuadaNor.Properties.Resources.SnapshotError, null, null, null);
            md.ShowDialog();
        }

        /// <summary>
        /// Only ever sets the flag true, and only when at least one item exists;
        /// disableCreateStepsButton is its one-way counterpart after deletions.
        /// </summary>
        private void enableCreateStepsButton()
        {
            if (countThumbnail() > 0)
            {
                videoSnapshot.IsEnableCreateSteps = true;
            }
        }

        private void disableCreateStepsButton()
        {
            // The flag is cleared only when the last item is gone.
            if (countThumbnail() == 0)
            {
                videoSnapshot.IsEnableCreateSteps = false;
            }
        }

        /// <summary>
        /// The width is recomputed first because updateEdgeThumbPosition and setThumbPosition place
        /// thumbs in the new pixel scale.
        /// </summary>
        private void redrawTimeLine()
        {
            gridTimeLine.Width = recalcTimeLineWidth();

            updateThumbPosition();
            updateEdgeThumbPosition();
        }

        /// <summary>
        /// Maps the click's x to a time over the canvas's laid-out width. In cut mode, clicks
        /// outside the range are ignored. Otherwise it pauses, seeks, and centers the thumb on the
        /// click. Example: click at 230 px on a 460 px canvas of a 10 s video seeks to 5000 ms.
        /// </summary>
        private void BorderTimeLine_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var p = e.GetPosition(canvasTimeLine);
            var ms = videoSnapshot.VideoDuration.TotalMilliseconds * p.X / canvasTimeLine.ActualWidth;

            if (isVideoCutMode())
            {
                var begin = getVideoCutRangeBeginTime();
                var end = getVideoCutRangeEndTime();

                var isLeftOfBegin = ms < begin.TotalMilliseconds;
                var isRightOfEnd = end.TotalMilliseconds < ms;
                if (isLeftOfBegin || isRightOfEnd)
                {
                    return;
                }
            }

            if (videoSnapshot.State == VideoEdit.MediaplayerState.playing)
            {
                pauseVideo();
            }

            showPlayThumb();
            updateVideoPosition(TimeSpan.FromMilliseconds(ms));

            Canvas.SetLeft(PlayThumb, p.X - PlayThumb.ActualWidth / 2);

            updatePlayThumbIsHitTestVisible();
        }

        /// <summary>
        /// The slider value is truncated to an index into the three tables. Example: value 9 gives
        /// zoom 2.0, major ticks every 1000 ms and minor every 100 ms, then the timeline and the
        /// range overlay are redrawn.
        /// </summary>
        private void TimeLineScaleSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<Double> e)
        {
            if (initZoomScale)
            {
                var index = (int)(((Slider)sender).Value);

                zoom = rate[index];

                tickLargeTop.TickFrequency = tickLargeBottom.TickFrequency = tickL[index];
                tickSmall.TickFrequency = tickS[index];

                redrawTimeLine();
                drawVideoCutRangeRectangle();
            }
        }

        /// <summary>
        /// In Normal state the bounds are saved and the maximized flag cleared. In Maximized state
        /// only the flag is saved, so the last normal bounds survive. A minimized window saves
        /// nothing.
        /// </summary>
        private void storePosition()
        {
            if (WindowState == WindowState.Normal)
            {
                Properties.Settings.Default.VideoSnapshot_Left = this.Left;
                Properties.Settings.Default.VideoSnapshot_Top = this.Top;
                Properties.Settings.Default.VideoSnapshot_Width = this.Width;
                Properties.Settings.Default.VideoSnapshot_Height = this.Height;
                Properties.Settings.Default.VideoSnapshot_Maximized = false;
                Properties.Settings.Default.Save();
            }
            else if (WindowState == WindowState.Maximized)
            {
                Properties.Settings.Default.VideoSnapshot_Maximized = true;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Maximized windows start centered on the owner. A saved width of zero means no bounds
        /// were ever saved. Saved bounds are used only when they fit entirely on one screen;
        /// otherwise the window is centered on the owner.
        /// </summary>
        private void restorePosition()
        {
            if (Properties.Settings.Default.VideoSnapshot_Maximized)
            {
                WindowState = WindowState.Maximized;
                this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            }
            else if (Properties.Settings.Default.VideoSnapshot_Width != 0)
            {
                this.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;

                // ここから　　これがないと高解像度ディスプレイ表示に対応できない！

                var p = PresentationSource.FromVisual(Owner);

                // The factors default to 1.0 when the owner has no presentation source yet.
                Double dpiFactorX = 1.0;
                Double dpiFactorY = 1.0;
                if (p != null)
                {
                    // The saved bounds are in WPF device-independent units while Screen.Bounds are
                    // in device pixels. Example: at 150% scaling a saved Left of 100 becomes 150
                    // px.
                    dpiFactorX = p.CompositionTarget.TransformToDevice.M11;
                    dpiFactorY = p.CompositionTarget.TransformToDevice.M22;
                }
                // ここまで　　これがないと高解像度ディスプレイ表示に対応できない！

                System.Drawing.Rectangle rect = new System.Drawing.Rectangle(
                    (int)(Properties.Settings.Default.VideoSnapshot_Left * dpiFactorX),
                    (int)(Properties.Settings.Default.VideoSnapshot_Top * dpiFactorY),
                    (int)(Properties.Settings.Default.VideoSnapshot_Width * dpiFactorX),
                    (int)(Properties.Settings.Default.VideoSnapshot_Height * dpiFactorY ));

                // Rectangle.Contains needs full containment, so bounds straddling two monitors
                // match no screen and fall through to centering.
                foreach (var screen in System.Windows.Forms.Screen.AllScreens)
                {
                    if (screen.Bounds.Contains(rect))
                    {
                        this.Left = Properties.Settings.Default.VideoSnapshot_Left;
                        this.Top = Properties.Settings.Default.VideoSnapshot_Top;
                        this.Width = Properties.Settings.Default.VideoSnapshot_Width;
                        this.Height = Properties.Settings.Default.VideoSnapshot_Height;

                        return;
                    }
                }

                this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            }
            else
            {
                this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            }
        }

        /// <summary>
        /// The button's Tag selects the direction. A step that would leave the slider's range is
        /// dropped. Setting Value raises ValueChanged, which does the actual redraw. Example: value
        /// 10 with maximum 10 stays unchanged on "+".
        /// </summary>
        private void Button_ZoomInZoomOutTimeLine_Click(object sender, RoutedEventArgs e)
        {
            string mode = (string)((Button)sender).Tag;

            if (mode == "+")
            {
                var nextSliderValue = sliderScale.Value + sliderScale.SmallChange;
                if (nextSliderValue <= sliderScale.Maximum)
                {
                    sliderScale.Value = nextSliderValue;
                }
            }
            else if (mode == "-")
            {
                var nextSliderValue = sliderScale.Value - sliderScale.SmallChange;
                if (nextSliderValue >= sliderScale.Minimum)
                {
                    sliderScale.Value = nextSliderValue;
                }
            }

            drawVideoCutRangeRectangle();
        }

        /// <summary>
        /// Keeps the list sorted by BaseTimeSpan. The new item goes before the first item that is
        /// strictly later, so equal times land after existing ones. Example: times 2, 5, 9 s and a
        /// new 5 s item go in at index 2, before 9.
        /// </summary>
        private SnapshotItem createImageSnapshotItem()
        {
            //新規作成
            var newThumbnail = createSnapshotImage();

            //現在PositionのIndex（＝newThumbnailを挿す場所）を探す
            var nSnapShotItem = videoSnapshot.SnapshotItemList.FirstOrDefault(s => s.BaseTimeSpan > newThumbnail.BaseTimeSpan);
            if (nSnapShotItem == null)
            {
                //if not exist ,add created thumb to last
                videoSnapshot.SnapshotItemList.Add(newThumbnail);
            }
            else
            {
                //if exist ,Insert created thumb to before index
                var index = videoSnapshot.SnapshotItemList.IndexOf(nSnapShotItem);
                videoSnapshot.SnapshotItemList.Insert(index, newThumbnail);
            }

            return newThumbnail;
        }

        /// <summary>
        /// In cut mode the picture is taken at the range begin and the item carries both bounds.
        /// Otherwise the current player frame is used with the current position.
        /// </summary>
        private SnapshotItem createSnapshotImage()
        {
            SnapshotItem snapshotItem;
            if (videoSnapshot.IsVideoCutMode)
            {
                snapshotItem = new SnapshotItem(createCaptureImageForVideoSnapshot(), videoSnapshot.VideoCutRangeBegin, videoSnapshot.VideoCutRangeEnd);
            }
            else
            {
                snapshotItem = new SnapshotItem(createCaptureImage(), videoSnapshot.VideoCurrentPosition);
            }

            return snapshotItem;
        }

        /// <summary>
        /// The frame is extracted inside a busy dialog, and the result path comes out through the
        /// captured variable. A missing file or a null image falls back to the player's current
        /// frame. A read exception propagates up to createImageSnapshot, which reports it.
        /// </summary>
        private BitmapImage createCaptureImageForVideoSnapshot()
        {
            string imageFilePath = null;
            var busyWindow = new BusyDialog(this, QuadaNor.Properties.Resources.SnapshotVideoImageExtraction, (ss, ea) =>
            {
                imageFilePath = extractImageFromVideo(videoSnapshot.VideoCutRangeBegin);
            }, true);
            busyWindow.ShowDialog();

            if (string.IsNullOrEmpty(imageFilePath) || !File.Exists(imageFilePath))
            {
                try
                {
                    Trace.TraceError("Not found output capture image file for video snapshot.");
                }
                catch (Exception ex)
                {
                    handleExceptionByHockeyApp(ex);
                }

                var mediaPlayerImage = createCaptureImage();
                return mediaPlayerImage;
            }

            var capturedImage = convertImageFileToBitmapImage(imageFilePath);

            // The image is fully loaded into memory by then, so the temporary PNG can be removed
            // immediately.
            deleteImageFileAfterExtract(imageFilePath);

            if (capturedImage == null)
            {
                capturedImage = createCaptureImage();
            }

            return capturedImage;
        }

        /// <summary>
        /// Builds a PNG name from the video's base name and a millisecond timestamp in the capture
        /// folder, and runs the extraction. It returns the path only when the run reports success;
        /// otherwise it returns null.
        /// </summary>
        private string extractImageFromVideo(TimeSpan extractTime)
        {
            var formatter = "yyyyMMddHHmmssfff";
            var fileNameWithoutVideoExtension = Path.GetFileNameWithoutExtension(videoSnapshot.VideoFileName);
            var extractImageFileName = fileNameWithoutVideoExtension + "_" + DateTime.Now.ToString(formatter) + ".png";
            var extractImageFilePath = Path.Combine(Properties.Settings.Default.SettingCapture2DiskFolder, extractImageFileName);

            // An exception is treated exactly like a failed run.
            var executeResult = false;
            string imageFilePath = null;
            try
            {
                var executeParam = createExtractImageParameterForFFmpeg(videoSnapshot.VideoFileName, extractImageFilePath, extractTime);
                executeResult = extractImageFromVideoByFFmpeg(executeParam);
            }
            catch (Exception ex)
            {
                handleExceptionByHockeyApp(ex);
                executeResult = false;
            }

            if (executeResult)
            {
                imageFilePath = extractImageFilePath;
            }
            else
            {
                try
                {
                    Trace.TraceError("Failed to delete capture for video snapshot.");
                }
                catch (Exception ex)
                {
                    handleExceptionByHockeyApp(ex);
                }
            }

            return imageFilePath;
        }

        /// <summary>
        /// -y overwrites an existing file, -ss before -i seeks in the input, and -vframes 1 with
        /// the image2 format writes a single picture. The "g" TimeSpan format drops the day part
        /// and trailing zero fractions, so 5.5 s becomes 0:00:05.5.
        /// </summary>
        private string createExtractImageParameterForFFmpeg(string sourceVideoFilePath, string destImageFilePath, TimeSpan extractTime)
        {
            var executeParam = string.Format("-y -ss {0:g} -i \"{1}\" -vframes 1 -f image2 \"{2}\"", extractTime, sourceVideoFilePath, destImageFilePath);

            return executeParam;
        }

        /// <summary>
        /// Blocks until the ffmpegPgm run finishes; success means exit code zero.
        /// </summary>
        private bool extractImageFromVideoByFFmpeg(string executeParam)
        {
            var errorMessage = "Failed to extract image.";

            ffmpegPgm ffmpeg = new ffmpegPgm();
            var result = callFFmpegBaseProgram(ffmpeg, executeParam, errorMessage);

            return result;
        }

        /// <summary>
        /// OnLoad decodes everything before the stream closes, which is what lets the caller delete
        /// the file straight away. Freezing makes the bitmap read-only and usable from other
        /// threads.
        /// </summary>
        private BitmapImage convertImageFileToBitmapImage(string imageFilePath)
        {
            BitmapImage b = new BitmapImage();

            using (FileStream fs = File.OpenRead(imageFilePath))
            {
                b.BeginInit();
                b.CacheOption = BitmapCacheOption.OnLoad;
                b.CreateOptions = BitmapCreateOptions.None;
                b.StreamSource = fs;
                b.EndInit();
                b.Freeze();
            }

            return b;
        }

        /// <summary>
        /// A failed delete is reported and does not stop the snapshot.
        /// </summary>
        private void deleteImageFileAfterExtract(string imageFilePath)
        {
            if (File.Exists(imageFilePath))
            {
                try
                {
                    File.Delete(imageFilePath);
                }
                catch (Exception ex)
                {
                    handleExceptionByHockeyApp(ex);
                }
            }
        }

        /// <summary>
        /// Draws the current player frame at its natural size, rotates it by VideoRotate and shifts
        /// it back into view, renders it at 96 DPI into a target of the rotated size, then encodes
        /// it as JPEG and decodes it into a frozen BitmapImage.
        /// </summary>
        private BitmapImage createCaptureImage()
        {
            MediaPlayer mp = videoSnapshot.MediaPlayer;
            BitmapImage b = new BitmapImage();

            // Jpeg encoding is done because of pictures shown on other viewer with large size problem
            var jpegEncoder = new System.Windows.Media.Imaging.JpegBitmapEncoder();

            var drawingVisual = new DrawingVisual();
            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
            {
                drawingContext.DrawVideo(mp, new Rect(0, 0, mp.NaturalVideoWidth, mp.NaturalVideoHeight));
            }

            // Width and height are swapped for quarter turns, so a 1920×1080 video rotated 90
            // degrees renders into 1080×1920.
            var (drawWidth, drawHeight) = getVideoSize();

            var (moveX, moveY) = getTransformAmount(drawWidth, drawHeight, videoSnapshot.VideoRotate);

            // Transform and rotate the image by the rotation degree
            var transform = new TransformGroup();
            // Children apply in order: rotate about the origin, then translate. At 90 degrees a
            // point (x, y) goes to (−y, x), so the frame spans −1080..0 in x, and a shift of 1080
            // brings it to 0..1080.
            transform.Children.Add(new RotateTransform(videoSnapshot.VideoRotate));
            transform.Children.Add(new TranslateTransform(moveX, moveY));
            drawingVisual.Transform = transform;

            var renderBitmap = new RenderTargetBitmap(drawWidth, drawHeight, Const.DPI96, Const.DPI96, System.Windows.Media.PixelFormats.Pbgra32);
            renderBitmap.Render(drawingVisual);

            jpegEncoder.Frames.Add(BitmapFrame.Create(renderBitmap));

            // The stream can be disposed after EndInit because OnLoad has already decoded it.
            using (MemoryStream stream = new MemoryStream())
            {
                jpegEncoder.Save(stream);
                stream.Seek(0, SeekOrigin.Begin);

                b.BeginInit();
                b.CacheOption = BitmapCacheOption.OnLoad;
                b.CreateOptions = BitmapCreateOptions.None;
                b.StreamSource = stream;
                b.EndInit();
                b.Freeze();
            }

            return b;
        }

        /// <summary>
        /// Receives the already swapped render size. For 90 degrees the shift is the render width;
        /// for 180 degrees it is both dimensions; for 270 degrees it is the render height. Any
        /// other angle, including 0, gets no shift.
        /// </summary>
        private (double, double) getTransformAmount(double videoWidth, double videoHeight, int rotateAngle)
        {
            var moveX = 0.0;
            var moveY = 0.0;

            switch (rotateAngle)
            {
                case 90:
                case -270:
                    moveX = videoWidth;
                    break;
                case 180:
                case -180:
                    moveX = videoWidth;
                    moveY = videoHeight;
                    break;
                case 270:
                case -90:
                    moveY = videoHeight;
                    break;
            }

            return (moveX, moveY);
        }

        /// <summary>
        /// Uses the player's natural size, not the size passed to the constructor.
        /// </summary>
        private (int, int) getVideoSize()
        {
            MediaPlayer mp = videoSnapshot.MediaPlayer;

            if (isRotated90degree())
            {
                return (mp.NaturalVideoHeight, mp.NaturalVideoWidth);
            }
            else
            {
                return (mp.NaturalVideoWidth, mp.NaturalVideoHeight);
            }
        }

        /// <summary>
        /// Both signs of the quarter turns count; 0 and ±180 keep the original orientation.
        /// </summary>
        private bool isRotated90degree()
        {
            switch (videoSnapshot.VideoRotate)
            {
                case 90:
                case 270:
                case -90:
                case -270:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Finds the item by the clicked button's DataContext, which relies on the list box showing
        /// SnapshotItemList in the same order. Only an explicit false from the dialog cancels; a
        /// null result still deletes.
        /// </summary>
        private void Button_DeleteThumbnail_Click(object sender, RoutedEventArgs e)
        {
            var clickedButton = sender as Button;
            if (clickedButton == null)
            {
                return;
            }

            // IndexOf gives −1 for an unknown item, and ElementAtOrDefault then returns null,
            // which ends the handler.
            var index = thumbnailPanel.Items.IndexOf(clickedButton.DataContext);
            var snapshotItem = videoSnapshot.SnapshotItemList.ElementAtOrDefault(index);
            if (snapshotItem == null)
            {
                return;
            }

            var videoOrImageText = snapshotItem.IsVideo ? QuadaNor.Properties.Resources.SnapshotVideo : QuadaNor.Properties.Resources.SnapshotImage;
            var message = string.Format(QuadaNor.Properties.Resources.SnapshotDelete, videoOrImageText);
            var confirmDialog = new ConfirmDialog(this, QuadaNor.Properties.Resources.ConfirmTitle,
                message, QuadaNor.Properties.Resources.IconDelete);
            bool? result = confirmDialog.ShowDialog();

            if (result == false)
            {
                return;
            }

            videoSnapshot.SnapshotItemList.RemoveAt(index);
            disableCreateStepsButton();
        }

        /// <summary>
        /// The null selection left behind by the capture handlers returns early. Any real selection
        /// moves the thumb and seeks both the model and the player to the item's base time.
        /// </summary>
        private void thumbnailPanel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var thumbnailPanel = sender as ListBox;
            var snapshotItem = thumbnailPanel.SelectedItem as SnapshotItem;

            if (snapshotItem == null)
            {
                return;
            }

            var targetTime = snapshotItem.BaseTimeSpan;

            setThumbPosition(snapshotItem.BaseTimeSpan);

            updateVideoPosition(targetTime);
        }

        /// <summary>
        /// Centers the thumb on the time using its laid-out width. Example: 5 s at zoom 1.0 with a
        /// 10 px thumb gives left 225.
        /// </summary>
        private void setThumbPosition(TimeSpan pastTime)
        {
            var nextPositionOnCanvas = recalcCurrentPositionOnTimeLine(pastTime) - PlayThumb.ActualWidth / 2;
            Canvas.SetLeft(PlayThumb, nextPositionOnCanvas);
        }

        /// <summary>
        /// Steps back by frameInterval seconds, clamped to the range begin in cut mode or to zero
        /// otherwise. Example: an interval of 0.5 from 0.3 s gives −0.2 s, which clamps to 0.
        /// </summary>
        private void Button_FrameReturn_Click(object sender, RoutedEventArgs e)
        {
            showPlayThumb();

            var forwardSpan = TimeSpan.FromSeconds(frameInterval);
            var newPositionBySubtraction = videoSnapshot.VideoCurrentPosition - forwardSpan;

            var zero = TimeSpan.FromMilliseconds(0);

            var newPosition = newPositionBySubtraction;
            if (isVideoCutMode())
            {
                var beginCutRange = getVideoCutRangeBeginTime();

                if (newPositionBySubtraction < beginCutRange)
                {
                    newPosition = beginCutRange;
                }
            }
            else if (newPositionBySubtraction.TotalMilliseconds < zero.TotalMilliseconds)
            {
                newPosition = zero;
            }

            updateVideoPosition(newPosition);
            updateThumbPosition();

            updatePlayThumbIsHitTestVisible();
        }

        /// <summary>
        /// Steps forward by frameInterval seconds, clamped to the range end in cut mode or to the
        /// duration otherwise. Example: 9.8 s + 0.5 s on a 10 s video stops at 10 s.
        /// </summary>
        private void Button_FrameAdvance_Click(object sender, RoutedEventArgs e)
        {
            showPlayThumb();

            var backwardSpan = TimeSpan.FromSeconds(frameInterval);
            var newPositionByAddition = videoSnapshot.VideoCurrentPosition + backwardSpan;

            var newPosition = newPositionByAddition;
            if (isVideoCutMode())
            {
                var endCutRange = getVideoCutRangeEndTime();
                if (newPositionByAddition > endCutRange)
                {
                    newPosition = endCutRange;
                }
            }
            else if (newPositionByAddition.TotalMilliseconds >= videoSnapshot.VideoDuration.TotalMilliseconds)
            {
                newPosition = videoSnapshot.VideoDuration;
            }

            updateVideoPosition(newPosition);
            updateThumbPosition();

            updatePlayThumbIsHitTestVisible();
        }

        /// <summary>
        /// Mirror of showVideoSnapshotComponents: each element that one shows, the other hides.
        /// </summary>
        private void showImageSnapshotComponents()
        {
            GridConfirmCancel.Visibility = Visibility.Hidden;
            GridImageVideo.Visibility = Visibility.Visible;
            imageSnapshotTimeSpanPanel.Visibility = Visibility.Visible;
            panelVideoCutRange.Visibility = Visibility.Hidden;

            showPlayThumb();

            ThumbnailListCover.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// In cut mode the confirm/cancel grid and range panel replace the capture buttons, and the
        /// thumbnail list is covered.
        /// </summary>
        private void showVideoSnapshotComponents()
        {
            GridConfirmCancel.Visibility = Visibility.Visible;
            GridImageVideo.Visibility = Visibility.Hidden;
            imageSnapshotTimeSpanPanel.Visibility = Visibility.Hidden;
            panelVideoCutRange.Visibility = Visibility.Visible;

            hidePlayThumb();

            ThumbnailListCover.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The step limit is checked before entering cut mode, so no range is set up when the list
        /// is full. The mode flag is set first because drawVideoCutRangeRectangle does nothing
        /// outside cut mode. The rectangle's initial 100 px width is immediately replaced by the
        /// thumb span.
        /// </summary>
        private void Button_CreateVideoSnapshot_Click(object sender, RoutedEventArgs e)
        {
            if (isOverMaxStepCount())
            {
                showMaxStepOverErrorMessage();
                return;
            }

            videoSnapshot.IsVideoCutMode = true;

            showVideoSnapshotComponents();

            var (cutRangeBeginThumbPosition, cutRangeEndThumbPosition) = calcInitialThumbPosition();
            initVideoRangeBeginThumb(cutRangeBeginThumbPosition);
            initVideoRangeEndThumb(cutRangeEndThumbPosition);
            initVideoRangeRectangle(100, canvasTimeLine.ActualHeight);

            drawVideoCutRangeRectangle();

            updateVideoCutRangeText();
        }

        /// <summary>
        /// When at least MinimumCutTime remains after the current position, the range starts there
        /// and runs DefaultVideoCutTime, clipped at the end. Otherwise it covers the last
        /// MinimumCutTime of the video. Example on 10 s: current 8.5 s gives 8.5–10 s; current 9.5
        /// s gives 9–10 s.
        /// </summary>
        private (TimeSpan, TimeSpan) calcInitialThumbPosition()
        {
            TimeSpan beginTimePosition, endTimePosition;

            if (isLargerThanMinimumCutTime(videoSnapshot.VideoCurrentPosition, videoSnapshot.VideoDuration, MinimumCutTime))
            {
                beginTimePosition = videoSnapshot.VideoCurrentPosition;
                endTimePosition = beginTimePosition + DefaultVideoCutTime;
                if (endTimePosition > videoSnapshot.VideoDuration)
                {
                    endTimePosition = videoSnapshot.VideoDuration;
                }
            }
            else
            {
                endTimePosition = videoSnapshot.VideoDuration;
                beginTimePosition = endTimePosition - MinimumCutTime;
            }

            return (beginTimePosition, endTimePosition);
        }

        /// <summary>
        /// Hit testing is off so clicks pass through the overlay to the timeline beneath it. The
        /// fill is a theme color at half opacity.
        /// </summary>
        private void initVideoRangeRectangle(double width, double height)
        {
            videoRangeRectangle.IsHitTestVisible = false;

            Canvas.SetLeft(videoRangeRectangle, 0);
            Canvas.SetTop(videoRangeRectangle, 0);

            videoRangeRectangle.Width = width;
            videoRangeRectangle.Height = height;

            var brush = new SolidColorBrush(QuadaNorLib.IxranexThemeColor._FF8C00);
            brush.Opacity = 0.5;
            videoRangeRectangle.Background = brush;
        }

        /// <summary>
        /// The begin time is stored both in the model and in the thumb's Tag, which all later range
        /// reads use. The thumb's left edge marks the time, and the balloon aligns with it.
        /// </summary>
        private void initVideoRangeBeginThumb(TimeSpan timeSpan)
        {
            videoSnapshot.VideoCutRangeBegin = timeSpan;

            initVideoRangeThumb(videoRangeBeginThumb, videoSnapshot.VideoCutRangeBegin);

            var nextLeft = Canvas.GetLeft(videoRangeBeginThumb);
            Canvas.SetLeft(videoRangeBeginBalloon, nextLeft);
        }

        /// <summary>
        /// The end thumb's right edge marks the time, so its left is moved one thumb width earlier
        /// than initVideoRangeThumb placed it. The balloon's right edge also lines up with the
        /// time.
        /// </summary>
        private void initVideoRangeEndThumb(TimeSpan timeSpan)
        {
            videoSnapshot.VideoCutRangeEnd = timeSpan;

            initVideoRangeThumb(videoRangeEndThumb, videoSnapshot.VideoCutRangeEnd);

            var nextEndLeft = calcEndThumbLeftPosition(timeSpan);
            Canvas.SetLeft(videoRangeEndThumb, nextEndLeft);

            var nextBalloonLeft = calcThumbLeftPosition(timeSpan) - videoRangeEndBalloon.Width;
            Canvas.SetLeft(videoRangeEndBalloon, nextBalloonLeft);
        }

        /// <summary>
        /// Example: 5 s at zoom 1.0 with a 12 px thumb gives left 230 − 12 = 218.
        /// </summary>
        private double calcEndThumbLeftPosition(TimeSpan thumbPosition)
        {
            return calcThumbLeftPosition(thumbPosition) - videoRangeEndThumb.Width;
        }

        private double calcThumbLeftPosition(TimeSpan thumbPosition)
        {
            return thumbPosition.TotalSeconds * oneSec * zoom;
        }

        private void VideoRangeBeginThumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            pauseVideoIfPlaying();
        }

        private void pauseVideoIfPlaying()
        {
            if (videoSnapshot.State == VideoEdit.MediaplayerState.playing)
            {
                pauseVideo();

                updateThumbPosition();
            }
        }

        /// <summary>
        /// The thumb's left edge is mapped to a time, clamped at zero. The Tag, the thumb and the
        /// model begin move only while at least MinimumCutTime remains to the end; otherwise the
        /// thumb stays put. Example on a 460 px, 10 s canvas: left 92 gives 2000 ms, but with the
        /// end at 2.5 s that move is rejected.
        /// </summary>
        private void VideoRangeBeginThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            hidePlayThumb();

            var thumb = sender as Thumb;
            var nextThumbLeft = Canvas.GetLeft(thumb) + e.HorizontalChange;
            if (nextThumbLeft < 0)
            {
                nextThumbLeft = 0;
            }

            var nextPosition = videoSnapshot.VideoDuration.TotalMilliseconds * nextThumbLeft / canvasTimeLine.ActualWidth;
            var nextBeginTimeSpan = TimeSpan.FromMilliseconds(nextPosition);
            var endTimeSpan = getVideoCutRangeEndTime();

            updateVideoRangeThumb(thumb, nextBeginTimeSpan, endTimeSpan, nextPosition, nextThumbLeft);
            updateVideoCutRangeText();

            // The seek uses the Tag, which may still hold the old value if the move was rejected.
            if (allowUpdateMediaPlayerPosition(e.HorizontalChange))
            {
                var rangeBegin = getVideoCutRangeBeginTime();
                updateVideoPosition(rangeBegin);
            }

            drawVideoCutRangeRectangle();

            if (isLargerThanMinimumCutTime(nextBeginTimeSpan, endTimeSpan, MinimumCutTime))
            {
                videoSnapshot.VideoCutRangeBegin = TimeSpan.FromMilliseconds(nextPosition);

                Canvas.SetLeft(videoRangeBeginBalloon, nextThumbLeft);
            }
        }

        /// <summary>
        /// The play thumb was hidden during the drag; both the model and the player now sit on the
        /// range begin.
        /// </summary>
        private void VideoRangeBeginThumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            var beginPosition = getVideoCutRangeBeginTime();

            updateVideoPosition(beginPosition);
            updateThumbPosition();
        }

        private void VideoRangeEndThumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            pauseVideoIfPlaying();
        }

        /// <summary>
        /// Same rules as the begin drag, but the thumb's right edge maps to the time and is clamped
        /// to the canvas width, so the end can reach the full duration exactly.
        /// </summary>
        private void VideoRangeEndThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            hidePlayThumb();

            var thumb = sender as Thumb;
            var currentThumbLeft = Canvas.GetLeft(thumb);
            var nextThumbLeft = currentThumbLeft + e.HorizontalChange;
            var nextThumbRight = nextThumbLeft + thumb.ActualWidth;
            if (nextThumbRight > canvasTimeLine.ActualWidth)
            {
                nextThumbRight = canvasTimeLine.ActualWidth;
                nextThumbLeft = (nextThumbRight - thumb.ActualWidth);
            }

            var nextPosition = videoSnapshot.VideoDuration.TotalMilliseconds * nextThumbRight / canvasTimeLine.ActualWidth;

            var beginTimeSpan = getVideoCutRangeBeginTime();
            var nextEndTimeSpan = TimeSpan.FromMilliseconds(nextPosition);

            updateVideoRangeThumb(thumb, beginTimeSpan, nextEndTimeSpan, nextPosition, nextThumbLeft);
            updateVideoCutRangeText();

            if (allowUpdateMediaPlayerPosition(e.HorizontalChange))
            {
                var rangeEnd = getVideoCutRangeEndTime();
                updateVideoPosition(rangeEnd);
            }

            drawVideoCutRangeRectangle();

            var nextBallonLeft = nextThumbRight - videoRangeEndBalloon.Width;
            if (isLargerThanMinimumCutTime(beginTimeSpan, nextEndTimeSpan, MinimumCutTime))
            {
                videoSnapshot.VideoCutRangeEnd = TimeSpan.FromMilliseconds(nextPosition);

                Canvas.SetLeft(videoRangeEndBalloon, nextBallonLeft);
            }
        }

        /// <summary>
        /// After the drag the model, player and play thumb are parked on the range end.
        /// </summary>
        private void VideoRangeEndThumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            var endPosition = getVideoCutRangeEndTime();

            updateVideoPosition(endPosition);
            updateThumbPosition();
        }

        /// <summary>
        /// Seeking on every drag step is skipped for fast moves. Example: a 0.5 px step seeks, a 12
        /// px step does not; DragCompleted seeks to the final position either way.
        /// </summary>
        private bool allowUpdateMediaPlayerPosition(double horizontalChange)
        {
            var changeAmount = Math.Abs(horizontalChange);
            return (changeAmount <= 1);
        }

        /// <summary>
        /// Unboxes the Tag set by initVideoRangeThumb, so it must only be called after cut mode has
        /// been entered at least once; an unset Tag makes the cast throw.
        /// </summary>
        private TimeSpan getVideoCutRangeBeginTime()
        {
            return (TimeSpan)videoRangeBeginThumb.Tag;
        }

        private TimeSpan getVideoCutRangeEndTime()
        {
            return (TimeSpan)videoRangeEndThumb.Tag;
        }

        /// <summary>
        /// Setting both together keeps the timer's comparison in playing() and paused() from seeing
        /// a change and overwriting the new position.
        /// </summary>
        private void updateVideoPosition(TimeSpan time)
        {
            videoSnapshot.VideoCurrentPosition = time;
            videoSnapshot.MediaPlayer.Position = time;
        }

        /// <summary>
        /// A rejected move leaves both the Tag and the thumb position unchanged, so the range never
        /// shrinks below the minimum.
        /// </summary>
        private void updateVideoRangeThumb(Thumb thumb, TimeSpan beginTime, TimeSpan endTime, double nextPosition, double nextThumbLeft)
        {
            if (isLargerThanMinimumCutTime(beginTime, endTime, MinimumCutTime))
            {
                thumb.Tag = TimeSpan.FromMilliseconds(nextPosition);
                Canvas.SetLeft(thumb, nextThumbLeft);
            }
        }

        /// <summary>
        /// A span exactly equal to the minimum passes. Example: 2.0 s to 3.0 s is accepted with a 1
        /// s minimum, while 2.0 s to 2.9 s is rejected.
        /// </summary>
        private bool isLargerThanMinimumCutTime(TimeSpan begin, TimeSpan end, TimeSpan minimum)
        {
            var span = end - begin;
            if (span < minimum)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Re-places both range thumbs from their stored times after a zoom change. A thumb whose
        /// Tag is not yet a TimeSpan is left alone. The balloons are not moved here; they are
        /// placed again on mouse enter.
        /// </summary>
        private void updateEdgeThumbPosition()
        {
            if (videoRangeBeginThumb != null)
            {
                var beginTimeValue = videoRangeBeginThumb.Tag;
                var isBeginTimeSpan = beginTimeValue is TimeSpan;
                var beginTime = beginTimeValue is TimeSpan ? (TimeSpan)beginTimeValue : new TimeSpan();
                if (isBeginTimeSpan)
                {
                    var nextBegin = calcThumbLeftPosition(beginTime);

                    Canvas.SetLeft(videoRangeBeginThumb, nextBegin);
                }
            }

            if (videoRangeEndThumb != null)
            {
                var endTimeValue = videoRangeEndThumb.Tag;
                var isEndTimeSpan = endTimeValue is TimeSpan;
                var endTime = endTimeValue is TimeSpan ? (TimeSpan)endTimeValue : new TimeSpan();
                if (isEndTimeSpan)
                {
                    var nextEnd = calcEndThumbLeftPosition(endTime);

                    Canvas.SetLeft(videoRangeEndThumb, nextEnd);
                }
            }
        }

        private void updateVideoCutRangeText()
        {
            var beginTime = getVideoCutRangeBeginTime();
            var endTime = getVideoCutRangeEndTime();
            // The model value receives the range length, and the text turns red when that length
            // is over the upper limit.
            videoSnapshot.VideoCutRange = endTime - beginTime;

            var textColor = Brushes.Black;
            if (isExceededVideoCutUpperLimit())
            {
                textColor = Brushes.Red;
            }
            textVideoCutRange.Foreground = textColor;
        }

        /// <summary>
        /// The limit depends on the movie option. A range exactly at the limit is still allowed.
        /// </summary>
        private bool isExceededVideoCutUpperLimit()
        {
            TimeSpan maxEdittedVideoLength;

            if (mainViewModel.Group.Has_movie_option)
            {
                maxEdittedVideoLength = Const.MaxEdittedVideoLengthWidthVideoOption;
            }
            else
            {
                maxEdittedVideoLength = Const.MaxEdittedVideoLengthWoVideoOption;
            }

            var beginTime = getVideoCutRangeBeginTime();
            var endTime = getVideoCutRangeEndTime();
            if ((endTime - beginTime) > maxEdittedVideoLength)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The balloon is repositioned from the stored time only when it was hidden, so a stale
        /// position from an earlier zoom is corrected before it shows.
        /// </summary>
        private void videoRangeBeginThumb_MouseEnter(object sender, MouseEventArgs e)
        {
            if (videoRangeBeginBalloon.Visibility == Visibility.Hidden)
            {
                var beginCutTimeSpan = getVideoCutRangeBeginTime();
                var nextLeft = calcThumbLeftPosition(beginCutTimeSpan);
                Canvas.SetLeft(videoRangeBeginBalloon, nextLeft);
            }

            videoRangeBeginBalloon.Visibility = Visibility.Visible;
        }

        private void videoRangeBeginThumb_MouseLeave(object sender, MouseEventArgs e)
        {
            videoRangeBeginBalloon.Visibility = Visibility.Hidden;
        }

        private void videoRangeEndThumb_MouseEnter(object sender, MouseEventArgs e)
        {
            if (videoRangeEndBalloon.Visibility == Visibility.Hidden)
            {
                var endCutTimeSpan = getVideoCutRangeEndTime();
                var nextLeft = calcThumbLeftPosition(endCutTimeSpan) - videoRangeEndBalloon.Width;
                Canvas.SetLeft(videoRangeEndBalloon, nextLeft);
            }

            videoRangeEndBalloon.Visibility = Visibility.Visible;
        }

        private void videoRangeEndThumb_MouseLeave(object sender, MouseEventArgs e)
        {
            videoRangeEndBalloon.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The thumb is 90% of the canvas height, keeps its time in Tag and has its left edge at
        /// that time's pixel.
        /// </summary>
        private void initVideoRangeThumb(Thumb thumb, TimeSpan timeSpan)
        {
            thumb.Height = canvasTimeLine.ActualHeight * 0.9;
            thumb.Tag = timeSpan;

            var nextLeft = timeSpan.TotalSeconds * zoom * oneSec;
            Canvas.SetLeft(thumb, nextLeft);
            Canvas.SetTop(thumb, 0);
        }

        /// <summary>
        /// Pauses playback, tags every item with its list index, builds video steps (encoding them)
        /// and image steps separately, then merges them and sorts by index. That keeps the steps in
        /// timeline order. Videos that failed to encode are dropped after a message.
        /// </summary>
        private void Button_CreateSteps_Click(object sender, RoutedEventArgs e)
        {
            if (videoSnapshot.State == VideoEdit.MediaplayerState.playing)
            {
                pauseVideo();
            }

            var snapshotTupleList = createSnapshotTupleList();

            var videoStepTupleList = createVideoStepTupleList(snapshotTupleList);
            var imageStepTupleList = createImageStepTupleList(snapshotTupleList);

            var stepTupleList = new List<Tuple<int, QuadaNor.Model.IxranexStep>>();
            stepTupleList.AddRange(videoStepTupleList);
            stepTupleList.AddRange(imageStepTupleList);

            // OrderBy is a stable sort, and the indexes are unique anyway, so Steps receives the
            // items in list order.
            stepTupleList.OrderBy(s => s.Item1)
                .ToList()
                .ForEach(t => mainViewModel.Steps.Add(t.Item2));

            sendGoogleAnalyticsEvent(imageStepTupleList, videoStepTupleList);

            Close();
        }

        /// <summary>
        /// The label reflects which kinds of step were created; it stays an empty string when
        /// neither list has entries.
        /// </summary>
        private void sendGoogleAnalyticsEvent(List<Tuple<int, QuadaNor.Model.IxranexStep>> imageStepTupleList, List<Tuple<int, QuadaNor.Model.IxranexStep>> videoStepTupleList)
        {
            var action = "";
            if (imageStepTupleList.Count > 0 && videoStepTupleList.Count == 0)
            {
                action = "静止画";
            }
            else if (imageStepTupleList.Count == 0 && videoStepTupleList.Count > 0)
            {
                action = "動画";
            }
            else if (imageStepTupleList.Count > 0 && videoStepTupleList.Count > 0)
            {
                action = "静止画と動画";
            }

            GaSendEvent("スナップショット", "完了", action);
        }

        /// <summary>
        /// The index stored with each item is what later puts video and image steps back into the
        /// user's order.
        /// </summary>
        private List<Tuple<int, SnapshotItem>> createSnapshotTupleList()
        {
            var snapshotTupleList = new List<Tuple<int, SnapshotItem>>();

            for (int i = 0; i < videoSnapshot.SnapshotItemList.Count; i++)
            {
                var item = videoSnapshot.SnapshotItemList[i];
                var tuple = Tuple.Create(i, item);
                snapshotTupleList.Add(tuple);
            }

            return snapshotTupleList;
        }

        /// <summary>
        /// Encoding runs inside a busy dialog that hands its BackgroundWorker to the loop. Items
        /// whose encoded path is null trigger a single error message and are left out of the
        /// result.
        /// </summary>
        private List<Tuple<int, QuadaNor.Model.IxranexStep>> createVideoStepTupleList(List<Tuple<int, SnapshotItem>> snapshotTupleList)
        {
            List<Tuple<int, string>> encodedVideoPathTupleList = null;
            var busyWindow = new BusyDialog(this, QuadaNor.Properties.Resources.SnapshotCutting, (ss, ea) =>
            {
                BackgroundWorker worker = ss as BackgroundWorker;
                encodedVideoPathTupleList = createEncodeVideoPathList(worker, snapshotTupleList);
            }, false);
            busyWindow.ShowDialog();

            var unknownVideoPathTupleList = encodedVideoPathTupleList.Where(t => t.Item2 == null).ToList();
            var isExistsUnknownPath = unknownVideoPathTupleList.Count > 0;
            if (isExistsUnknownPath)
            {
                var md = new MessageDialog(this, QuadaNor.Properties.Resources.SnapshotVideoErrorMessage, "E150-001", null, null);
                md.ShowDialog();
            }

            var knownVideoPathTupleList = encodedVideoPathTupleList.Where(t => t.Item2 != null).ToList();

            return createVideoStepTupleListFromEncodedVideo(knownVideoPathTupleList, snapshotTupleList);
        }

        /// <summary>
        /// Encodes each video item in turn into the video store folder under a millisecond-stamped
        /// name. The original index is paired with the output path, or with null on failure.
        /// Example with 4 video items: progress 0, 25, 50, 75, 100, then 100 again.
        /// </summary>
        private List<Tuple<int, string>> createEncodeVideoPathList(BackgroundWorker worker, List<Tuple<int, SnapshotItem>> snapshotTupleList)
        {
            var snapshotVideoTupleList = snapshotTupleList.Where(t => t.Item2.IsVideo).ToList();

            var fileNameWithoutVideoExtension = Path.GetFileNameWithoutExtension(videoSnapshot.VideoFileName);
            var formatter = "yyyyMMddHHmmssfff";

            var encodeVideoPathList = new List<Tuple<int, string>>();

            worker.ReportProgress(0);

            // Select pairs each tuple with its position among the video items, which drives the
            // progress percentage.
            foreach (var (t, i) in snapshotVideoTupleList.Select((item, index) => (item, index)))
            {
                var encodeFileName = fileNameWithoutVideoExtension + "_" + DateTime.Now.ToString(formatter) + ".mp4";
                var encodeFilePath = Path.Combine(Properties.Settings.Default.SettingVideoStore, encodeFileName);
                var begin = t.Item2.VideoBeginTimeSpan;
                var end = t.Item2.VideoEndTimeSpan;

                var executeResult = false;
                string outputVideoPath = null;
                try
                {
                    executeResult = encodeSpecifiedRangeVideo(worker, videoSnapshot.VideoFileName, encodeFilePath, begin, end);
                }
                catch (Exception ex)
                {
                    handleExceptionByHockeyApp(ex);
                    executeResult = false;
                }

                if (executeResult)
                {
                    outputVideoPath = encodeFilePath;
                }

                encodeVideoPathList.Add(Tuple.Create(t.Item1, outputVideoPath));
                var progress =  (int)(((double)(i + 1) / snapshotVideoTupleList.Count) * 100);
                worker.ReportProgress(progress);
            }

            worker.ReportProgress(100);

            return encodeVideoPathList;
        }

        /// <summary>
        /// Pairs each encoded file with its snapshot by original index. Each step gets the file as
        /// video, marked with isDtaGen, and the snapshot picture as image.
        /// </summary>
        private List<Tuple<int, QuadaNor.Model.IxranexStep>> createVideoStepTupleListFromEncodedVideo(
            List<Tuple<int, string>> encodeVideoPathTupleList, List<Tuple<int, SnapshotItem>> snapshotTupleList)
        {
            var stepTupleList = new List<Tuple<int, QuadaNor.Model.IxranexStep>>();

            foreach (var pathTuple in encodeVideoPathTupleList)
            {
                var video = new QuadaNor.Model.IxranexVideo(pathTuple.Item2);
                video.isDtaGen = true;

                var fitItem = snapshotTupleList.FirstOrDefault(t => t.Item1 == pathTuple.Item1);
                if (fitItem != null)
                {
                    var image = new QuadaNor.Model.IxranexImage(fitItem.Item2.SnapshotImage);

                    var step = new QuadaNor.Model.IxranexStep(mainViewModel.SelectedManual);
                    step.Video = video;
                    step.Image = image;

                    stepTupleList.Add(Tuple.Create(pathTuple.Item1, step));
                }
            }

            return stepTupleList;
        }

        /// <summary>
        /// Still images become steps holding only the captured picture, keyed by their original
        /// index.
        /// </summary>
        private List<Tuple<int, QuadaNor.Model.IxranexStep>> createImageStepTupleList(List<Tuple<int, SnapshotItem>> snapshotTupleList)
        {
            var stepTupleList = new List<Tuple<int, QuadaNor.Model.IxranexStep>>();

            var imageSnapshotTupleList = snapshotTupleList.Where(t => !t.Item2.IsVideo).ToList();
            foreach (var t in imageSnapshotTupleList)
            {
                QuadaNor.Model.IxranexImage i = new QuadaNor.Model.IxranexImage(t.Item2.SnapshotImage);

                QuadaNor.Model.IxranexStep s = new QuadaNor.Model.IxranexStep(mainViewModel.SelectedManual);
                s.Image = i;

                var stepTuple = Tuple.Create(t.Item1, s);

                stepTupleList.Add(stepTuple);
            }

            return stepTupleList;
        }

        /// <summary>
        /// On Windows 10 the UWP editor is tried first, and ffmpeg is used if that fails or on
        /// other systems. If both fail, any partial output file is deleted.
        /// </summary>
        private bool encodeSpecifiedRangeVideo(BackgroundWorker worker, string sourceFile, string destFile, TimeSpan begin, TimeSpan end)
        {
            bool result = false;

            if (QuadaNor.Comm.EnvironmentUtil.IsWindows10())
            {
                MediaEditUwpPgm uwpEditor = new MediaEditUwpPgm();
                string uwpParameter = createVideoCutParameterForUWP(sourceFile, destFile, begin, end);
                result = encodeVideoByFFmpegBaseProgram(uwpEditor, uwpParameter, true);
            }

            if (!result)
            {
                ffmpegPgm ffmpeg = new ffmpegPgm();
                string parameter = createVideoCutParameterForFFmpeg(sourceFile, destFile, begin, end);
                result = encodeVideoByFFmpegBaseProgram(ffmpeg, parameter);
            }

            if (!result)
            {
                if (File.Exists(destFile))
                {
                    try
                    {
                        File.Delete(destFile);
                    }
                    catch (Exception ex)
                    {
                        handleExceptionByHockeyApp(ex);
                    }
                }
            }

            return result;
        }

        public string createVideoCutParameterForUWP(string sourceFileName, string destFileName, TimeSpan begin, TimeSpan end)
        {
            // Unlike the ffmpeg form, the UWP form takes the absolute end time, not a duration.
            var parameters = string.Format("\"{0}\" \"{1}\" -clip {2:g} {3:g}", sourceFileName, destFileName, begin, end);
            return parameters;
        }

        private bool encodeVideoByFFmpegBaseProgram(ffmpegBase ffmpegBase, string executeParam, bool useUwp = false)
        {
            var errorMessage = "Failed to encode video.";
            var result = callFFmpegBaseProgram(ffmpegBase, executeParam, errorMessage, useUwp);

            return result;
        }

        /// <summary>
        /// Subscribes to PropertyChanged, starts the program and polls every 200 ms until it
        /// reports Finished. This blocks the calling thread, which here is always a busy dialog's
        /// work callback. Exit code zero is success, and any other code logs the program's output.
        /// </summary>
        private bool callFFmpegBaseProgram(ffmpegBase ffmpegBase, string executeParam, string errorMessage, bool useUwp = false)
        {
            var done = false;
            ffmpegBase.PropertyChanged += (sender, e) =>
            {
                var encoder = sender as ffmpegBase;
                if (e.PropertyName == "Finished" && encoder.Finished)
                {
                    done = true;
                }
            };

            if (useUwp)
            {
                // The UWP program takes the raw parameter string, while the ffmpeg path wraps it
                // in an ffmpeg_step.
                ffmpegBase.Execute(executeParam);
            }
            else
            {
                ffmpeg_step process = new ffmpeg_step();
                process.Parameter = executeParam;
                ffmpegBase.Execute(process);
            }

            while (!done)
            {
                System.Threading.Thread.Sleep(200);
            }

            try
            {
                if (ffmpegBase.ExitCode != 0)
                {
                    Trace.TraceError(errorMessage + "\n" + ffmpegBase.Log);
                }
            }
            catch (Exception ex)
            {
                handleExceptionByHockeyApp(ex);
            }

            var result = ffmpegBase.ExitCode == 0;

            return result;
        }

        /// <summary>
        /// Seeks the input to begin and limits the output to the span. It re-encodes to H.264
        /// baseline, yuv420p with the ultrafast preset, and AAC audio. Example: a 5–8 s range gives
        /// -ss 0:00:05 and -t 0:00:03.
        /// </summary>
        public string createVideoCutParameterForFFmpeg(string sourceFileName, string destFileName, TimeSpan begin, TimeSpan end)
        {
            TimeSpan span = end - begin;

            var p =
            string.Format("-ss {0:g} -i \"{1}\" -acodec aac -vcodec libx264 -preset:v ultrafast -profile:v baseline -pix_fmt yuv420p -t {2:g} \"{3}\"",
                begin,
                sourceFileName,
                span,
                destFileName);

            return p;
        }

        private int calcFFmpegProgress(ffmpegBase ffmpeg)
        {
            // Example: with 2 steps, 1 done and the current step at 50, the result is 50 + 25 =
            // 75. When all steps are done it is forced to 100.
            int progress = (int)(100.0 * ffmpeg.DoneOfSteps / ffmpeg.NumberOfSteps + (double)ffmpeg.Progress / ffmpeg.NumberOfSteps);
            if (ffmpeg.DoneOfSteps == ffmpeg.NumberOfSteps)
            {
                progress = 100;
            }

            return progress;
        }

        /// <summary>
        /// Rejects a range over the length limit before capturing. On success the player is parked
        /// at the range end, Create Steps is enabled, the list scrolls to the new item and cut mode
        /// is left.
        /// </summary>
        private void Button_ConfirmVideoRange_Click(object sender, RoutedEventArgs e)
        {
            if (isExceededVideoCutUpperLimit())
            {
                var errorDialog = new MessageDialog(this, QuadaNor.Properties.Resources.SnapshotExceedVideoError, null, null, null);
                errorDialog.ShowDialog();
            
                return;
            }

            var newSnapshotItem = createImageSnapshotAndThumbnail();
            if (newSnapshotItem == null)
            {
                return;
            }

            var videoRangeEnd = getVideoCutRangeEndTime();
            updateVideoPosition(videoRangeEnd);
            updateThumbPosition();

            enableCreateStepsButton();

            thumbnailPanel.ScrollIntoView(newSnapshotItem);
            thumbnailPanel.SelectedItem = null;
            exitVideoRangeSelection();
        }

        private void Button_CancelVideoMode_Click(object sender, RoutedEventArgs e)
        {
            exitVideoRangeSelection();
        }

        /// <summary>
        /// The range text value is reset and the image-mode controls restored before the mode flag
        /// is cleared. The thumb Tags keep their old times.
        /// </summary>
        private void exitVideoRangeSelection()
        {
            videoSnapshot.VideoCutRange = TimeSpan.Zero;
            showImageSnapshotComponents();
            videoSnapshot.IsVideoCutMode = false;
        }

        private bool isVideoCutMode()
        {
            return videoSnapshot.IsVideoCutMode;
        }

        /// <summary>
        /// Selecting the item also seeks the timeline to it through SelectionChanged. While the
        /// preview plays, the close and maximize buttons are hidden; they are restored when the
        /// preview is closed. Times are shown as minutes and seconds.
        /// </summary>
        private void videoPreviewButton_Click(object sender, RoutedEventArgs e)
        {
            var clickedButton = sender as Button;
            var index = thumbnailPanel.Items.IndexOf(clickedButton.DataContext);
            var snapshotItem = videoSnapshot.SnapshotItemList.ElementAtOrDefault(index);
            if (snapshotItem == null)
            {
                var md = new MessageDialog(this, QuadaNor.Properties.Resources.SnapshotVideoPreviewNotExistError, "E150-002", null, null);
                md.ShowDialog();

                return;
            }

            thumbnailPanel.SelectedItem = snapshotItem;

            if (videoPreviewer.Prepared)
            {
                videoPreviewPanel.Visibility = Visibility.Visible;
                closeButton.Visibility = Visibility.Hidden;
                btnMaxMin.Visibility = Visibility.Hidden;

                string format = @"mm\:ss";
                videoPreviewer.Play(snapshotItem.VideoBeginTimeSpan, snapshotItem.VideoEndTimeSpan, format);
            }
            else
            {
                var md = new MessageDialog(this, QuadaNor.Properties.Resources.SnapshotVideoPreviewNotCompleted, "E150-003", null, null);
                md.ShowDialog();
            }
        }

        private void videoPreviewerCloseButton_Click(object sender, RoutedEventArgs e)
        {
            videoPreviewer.Stop();
            videoPreviewPanel.Visibility = Visibility.Hidden;
            closeButton.Visibility = Visibility.Visible;
            btnMaxMin.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// In cut mode the play thumb stops taking hits when its center sits over or past either
        /// range thumb, so a drag there grabs the range thumb instead. Example: begin thumb at 100
        /// px and 12 px wide; a play thumb centered at 110 px is disabled.
        /// </summary>
        private void updatePlayThumbIsHitTestVisible()
        {
            PlayThumb.IsHitTestVisible = true;
            if (isVideoCutMode())
            {
                var isOnBeginThumb = isPlayThumbOnBeginThumb();
                var isOnEndThumb = isPlayThumbOnEndThumb();

                if (isOnBeginThumb || isOnEndThumb)
                {
                    PlayThumb.IsHitTestVisible = false;
                }
            }
        }

        private bool isPlayThumbOnBeginThumb()
        {
            var playThumbCenterPosition = getPlayThumbCenterPosition();
            var beginThumbRightPosition = Canvas.GetLeft(videoRangeBeginThumb) + videoRangeBeginThumb.Width;
            // A center exactly on the begin thumb's right edge already counts as on it.
            if (playThumbCenterPosition <= beginThumbRightPosition)
            {
                return true;
            }

            return false;
        }

        private bool isPlayThumbOnEndThumb()
        {
            var playThumbCenterPosition = getPlayThumbCenterPosition();
            var endThumbLeftPosition = Canvas.GetLeft(videoRangeEndThumb);
            // A center exactly on the end thumb's left edge already counts as on it.
            if (playThumbCenterPosition >= endThumbLeftPosition)
            {
                return true;
            }

            return false;
        }

        private double getPlayThumbCenterPosition()
        {
            // Uses the declared Width, while setThumbPosition centers the thumb with ActualWidth.
            return Canvas.GetLeft(PlayThumb) + PlayThumb.Width / 2;
        }

        /// <summary>
        /// Callers continue after reporting, so every error routed here is non-fatal to the dialog.
        /// </summary>
        private void handleExceptionByHockeyApp(Exception ex)
        {
            QuadaNor.NuGetPackageService.HockeyApp.HockeyAppExceptionHandler.HandleException(ex);
        }
    }
}
