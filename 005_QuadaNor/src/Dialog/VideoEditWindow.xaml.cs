/*
 * Provides a WPF dialog for placing freeze-frame markings on a step's video. At each marking,
 * playback holds a still frame for a chosen number of seconds, and the frame can be drawn over in
 * an image editor; on OK a new video with these pauses is rendered. Window_ContentRendered
 * prepares the source by downloading, probing with ffprobe and shrinking it where needed, passes
 * it to the VideoEdit data context, and rebuilds markings saved in the step's mark file. A timer
 * from VideoEdit drives opened, playing and paused, which move the position thumb and time each
 * freeze by the wall clock. Each marking lives both in VideoEdit's list and as an orange Border on
 * the timeline canvas, so every add, remove or resize updates both and then redraws. Rendering
 * runs in BusyDialog workers that try the UWP editor first and fall back to ffmpeg, and the result
 * replaces the step's video with the marking JSON attached.
 */
namespace QuadaNor.Dialog
{
    using ImageEditLib;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Runtime.CompilerServices;
    using System.Security;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using QuadaNor.Model;
    using QuadaNor.Properties;
    using QuadaNor.ViewModel;
    using QuadaNorLib;
    using Drawing = System.Drawing;

    /// <summary>
    /// Interaction logic for VideoEditWindow.xaml
    /// </summary>
    public partial class VideoEditWindow : MyWindow, INotifyPropertyChanged
    {
        // event handler
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for data bindings; the properties below pass their names
        /// explicitly instead of relying on the caller-name default.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// The step being edited. Its Video is read during setup, replaced by generate, and cleared
        /// when a dropped local file is missing.
        /// </summary>
        IxranexStep step;
        /// <summary>
        /// The window's DataContext, cast in the constructor. It owns the media player and the
        /// marking list, and maps between the video's own time and the timeline's total time, which
        /// also counts the freeze periods.
        /// </summary>
        VideoEdit videoEdit;

        #region Normal Properties
        /// <summary>
        /// Visibility of the delete-marking control; it starts hidden and is recomputed by
        /// recalcMarkingVisibility.
        /// </summary>
        private Visibility delMarkingVisibility = Visibility.Hidden;
        public Visibility DelMarkingVisibility
        {
            get
            {
                return this.delMarkingVisibility;
            }
            set
            {
                if (value != this.delMarkingVisibility)
                {
                    this.delMarkingVisibility = value;
                    NotifyPropertyChanged("DelMarkingVisibility");
                }
            }
        }
        /// <summary>
        /// Visibility of the edit or insert control. Left at the enum's zero value, Visible, until
        /// the first recalculation.
        /// </summary>
        private Visibility editMarkingVisibility;
        public Visibility EditMarkingVisibility
        {
            get
            {
                return this.editMarkingVisibility;
            }
            set
            {
                if (value != this.editMarkingVisibility)
                {
                    this.editMarkingVisibility = value;
                    NotifyPropertyChanged("EditMarkingVisibility");
                }
            }
        }
        /// <summary>
        /// True while the user drags the position thumb. The setter also refreshes both control
        /// visibilities, and playing, paused and redrawTimeLine leave the thumb alone while it is
        /// set, so they do not fight the drag.
        /// </summary>
        private bool thumbDragged = false;
        public bool ThumbDragged
        {
            get
            {
                return this.thumbDragged;
            }
            set
            {
                if (value != this.thumbDragged)
                {
                    this.thumbDragged = value;
                    NotifyPropertyChanged("ThumbDragged");
                    recalcMarkingVisibility();
                }
            }
        }
        /// <summary>
        /// Delete shows only when there is no drag, no playback and a marking under the current
        /// position. Edit shows whenever there is no drag and no playback, so with no current
        /// marking the same control inserts a new one (see btnEditM_Clicked).
        /// </summary>
        private void recalcMarkingVisibility()
        {
            DelMarkingVisibility = (ThumbDragged == false) && (this.videoEdit.CurrentMarking != null)
                && (this.videoEdit.State != VideoEdit.MediaplayerState.playing) ? Visibility.Visible : Visibility.Hidden;

            EditMarkingVisibility = (ThumbDragged == true) || (this.videoEdit.State == VideoEdit.MediaplayerState.playing) ? 
                Visibility.Hidden : Visibility.Visible;
        }
        #endregion

        /// <summary>
        /// Play and pause icons swapped into imgPlayPause by doPlay, doPause and playing.
        /// </summary>
        private ImageSource imgPlay;
        private ImageSource imgPause;
        /// <summary>
        /// Wall-clock time at which the current freeze began. playing adds the time elapsed since
        /// then to the marking's StartPos to advance the timeline while the player itself stays
        /// paused.
        /// </summary>
        private DateTime markingStart;
        /// <summary>
        /// True while playback is inside a freeze period: the media player is paused and the
        /// position advances by the clock.
        /// </summary>
        private bool inMarking;
        /// <summary>
        /// The marking that playback will stop at next, taken from findNextMarker, or the current
        /// marking when play starts inside one; null when no marking lies ahead.
        /// </summary>
        private VideoMarking nextMarking = null;
        /// <summary>
        /// The marking whose Border was last highlighted, kept so VideoEdit_PropertyChanged can dim
        /// it when the current marking changes.
        /// </summary>
        private VideoMarking prevMarking = null;
        /// <summary>
        /// Timeline zoom factor taken from rate by the slider. Every pixel position on the timeline
        /// is seconds * zoom * oneSec.
        /// </summary>
        private double zoom = 1.0;
        /// <summary>
        /// Timeline pixels per second at zoom 1.0. At rate index 8 (256/256 = 1.0), a 60 s timeline
        /// is 60 * 46 = 2760 px wide.
        /// </summary>
        private double oneSec = 46.0;
        private MainViewModel mainViewModel;
        /// <summary>
        /// Set by opened once the player has opened; until then Slider_ValueChanged ignores slider
        /// changes.
        /// </summary>
        private bool init = false;
        /// <summary>
        /// The video editing starts from. It is the step's own video, or that video's Base_video
        /// when the step already holds a generated result, and it may later be replaced by a
        /// resized copy.
        /// </summary>
        private IxranexVideo baseVideo = null;
        /// <summary>
        /// Mark file parsed from step.Video.Mark_file. Its freeze_frames are turned back into
        /// markings by prepare, which also rewrites each marking string in place.
        /// </summary>
        private IxranexVideoMarkFile videoMarkFile;
        /// <summary>
        /// JSON of the markings taken right after loading. Cancel_Click and generate compare it
        /// with a fresh serialization to detect edits. It stays null when nothing was loaded, which
        /// matches generateIxranexVideoMarkFile returning null for an empty list.
        /// </summary>
        private string originalIxranexVideoMarkFile;
        /// <summary>
        /// Millisecond timestamp used as the base name of the resized copy (".mp4") and of the
        /// rendered output ("_e.mp4") in the video store. Windows opened at different milliseconds
        /// therefore write different files.
        /// </summary>
        private string filename;

        /// <summary>
        /// Owner is set before restorePosition because that method reads the owner's DPI. VideoEdit
        /// comes from the DataContext; its timer and property handlers are attached later, in
        /// Window_ContentRendered.
        /// </summary>
        public VideoEditWindow(Window o, IxranexStep s)
        {
            InitializeComponent();
            this.Owner = o;

            imgPlay = (ImageSource)FindResource("Icon_Video_play");
            imgPause = (ImageSource)FindResource("Icon_Video_pause");
            this.mainViewModel = (MainViewModel)FindResource("myMainViewModel");
            this.videoEdit = (VideoEdit)this.DataContext;

            // Format yields names such as 2024-01-31-12-00-00.123, which contain no characters
            // invalid in file names.
            this.filename = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss.fff");

            this.step = s;
            restorePosition();
        }

        /// <summary>
        /// Runs ffprobe on the video file inside a BackgroundWorker. Rotation, frame rate, size,
        /// duration and the raw JSON token are copied into the video only when the probe succeeds.
        /// Progress is reported as 0, 50 and 100 for the BusyDialog bar, and the success flag is
        /// returned so each caller can show its own error code.
        /// </summary>
        private bool getFfprobe(object ss, IxranexVideo video)
        {
            (ss as BackgroundWorker).ReportProgress(0);
            BackgroundWorker worker = ss as BackgroundWorker;

            ffprobeStreamPgm ffprobe = new ffprobeStreamPgm(video.File_name);
            ffprobe.Execute();
            worker.ReportProgress(50);
            if (ffprobe.isOK)
            {
                video.Rotate = ffprobe.Rotate;
                video.Framerate = ffprobe.Framerate;
                video.Width = ffprobe.Width;
                video.Height = ffprobe.Height;
                video.Duration = ffprobe.Length;
                video.JTokenFfprobe = ffprobe.jToken;
            }
            worker.ReportProgress(100);
            return ffprobe.isOK;
        }

        /// <summary>
        /// Keeps the timeline highlight in step with VideoEdit.CurrentMarking. The previous Border
        /// drops to half opacity and its resize thumb is hidden; the new one goes to full opacity
        /// with its thumb shown. A change of State only refreshes the control visibilities.
        /// </summary>
        private void VideoEdit_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentMarking")
            {
                if (prevMarking != null)
                {
                    Border b = prevMarking.Border;
                    b.Opacity = 0.5;
                    b.Child.Visibility = Visibility.Hidden;
                }
                // prevMarking is replaced before the new Border is lit, so a null current marking
                // simply leaves nothing highlighted.
                prevMarking = videoEdit.CurrentMarking;
                if (prevMarking != null)
                {
                    Border b = prevMarking.Border;
                    b.Opacity = 1.0;
                    b.Child.Visibility = Visibility.Visible;
                }
                recalcMarkingVisibility();
            }
            else if (e.PropertyName == "State")
            {
                recalcMarkingVisibility();
            }
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                this.btnMaxMin.Content = "2"; // Maximized=2
            }
            else
            {
                this.btnMaxMin.Content = "1"; // Normal=1
            }
        }

        // Window Open Closed
        private bool initError = false;
        /// <summary>
        /// When initialisation failed, the window closes before setup finishes, so storing the
        /// position is skipped.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (initError == true) return;
            storePosition();
        }
        /// <summary>
        /// Detaches the handlers attached in Window_ContentRendered before closing the player, then
        /// empties the temp work folder, which holds the marking frame JPEGs. All of this is
        /// skipped after a failed initialisation.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (initError == true) return;
            if (videoEdit != null)
            {
                videoEdit.Timer_Tick -= VideoEdit_Timer_Tick;
                videoEdit.PropertyChanged -= VideoEdit_PropertyChanged;
                videoEdit.Close();
            }
            deleteFiles(Settings.Default.SettingVideoTemp);
        }

        /// <summary>
        /// Runs the whole setup once the window has first rendered. Each failure shows a coded
        /// message, sets initError and closes. Every step depends on the ones before it: the file
        /// must exist before it is probed, be probed before the duration and size checks, and be
        /// resized if needed before VideoEdit is opened and the saved markings are replayed on it.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            string error_message = "";
            // create working directories
            if (createDirectories(ref error_message) == false)
            {
                // createDirectories has already chosen the message for the first folder that could
                // not be created.
                MessageDialog md = new MessageDialog(this, error_message, "E104");
                md.ShowDialog();
                initError = true;
                Close();
                return;
            }
            // Frame images left from earlier sessions are removed before any new ones are written.
            deleteFiles(Settings.Default.SettingVideoTemp);

            // A step whose video was produced by this window keeps its source in Base_video.
            // Editing restarts from that source, so pauses that were already rendered are not
            // rendered a second time.
            if (step.Video.Base_video == null)
            {
                baseVideo = step.Video;
            }
            else
            {
                baseVideo = step.Video.Base_video;
            }
            // ビデオが存在しない場合のダウンロード処理
            if (baseVideo.Id >= 0)
            {
                // Videos with a non-negative Id are fetched from Url_mp4_transcoded into the video
                // store when no local file is recorded or the recorded one is gone. A file already
                // in the store under the URL's file name is reused without downloading.
                if (string.IsNullOrEmpty(baseVideo.File_name) == true || !File.Exists(baseVideo.File_name))
                {
                    string fn = Path.GetFileName(baseVideo.Url_mp4_transcoded);
                    {
                        string file_name = Path.Combine(Settings.Default.SettingVideoStore, fn);
                        // ファイルがまだダウンロードされていない場合
                        if (!File.Exists(file_name))
                        {
                            // ビデオファイル本体を非同期でファイルにダウンロードする
                            if (!downloadVideoFile(file_name))
                            {
                                // On a failed download the stored file name is cleared.
                                // downloadVideoFile has already shown the error and removed any
                                // partial file.
                                baseVideo.file_name = null;
                                initError = true;
                                this.Close();
                                return;
                            }
                            baseVideo.file_name = file_name;
                        }
                        else
                        {
                            // An existing store file is trusted as complete; downloadVideoFile
                            // deletes partial files on failure so they are not picked up here.
                            baseVideo.file_name = file_name;
                        }
                    }
                }
            }
            else
            {
                // ファイルをビデオタブからドロップしたとき（プレビュー用ファイルではないとき）
                if (File.Exists(baseVideo.File_name) == false)
                {
                    MessageDialog md = new MessageDialog(this, Properties.Resources.VideoFileNotFound1, "E109");
                    md.ShowDialog();
                    // Clearing step.Video removes the missing file from the step before closing.
                    step.Video = null;
                    initError = true;
                    this.Close();
                    return;
                }
            }
            // Probing is skipped when the video already carries ffprobe data; a JSON null token
            // counts as missing data.
            if (baseVideo.JTokenFfprobe == null || baseVideo.JTokenFfprobe.Type == JTokenType.Null)
            {
                // The worker sets the flag and ShowDialog returns only after the work ends, so the
                // flag is final when it is checked.
                bool getFfprobeResult = false;
                BusyDialog wd2 = new BusyDialog(this, Properties.Resources.VideoEditVideoFileAnalyze,
                    delegate (object ss, DoWorkEventArgs ea)
                    {
                        getFfprobeResult = getFfprobe(ss, baseVideo);
                    }, false);
                wd2.ShowDialog();
                if (getFfprobeResult == false)
                {
                    MessageDialog md = new MessageDialog(this, Properties.Resources.MessageVideoFfprobeError, "E106");
                    md.ShowDialog();
                    initError = true;
                    this.Close();
                    return;
                }
            }

            // 例外の確認
            if (mainViewModel.Group.Has_movie_option == true)
            {
                // The allowed length depends on the group's movie option. Both limits come from
                // Const, and both failures use code E103 with different messages.
                if (TimeSpan.FromSeconds(baseVideo.Duration) > Const.MaxEdittedVideoLengthWidthVideoOption)
                {
                    string message = String.Format(Properties.Resources.FileSelectionError8, baseVideo.File_name);

                    MessageDialog md = new MessageDialog(this, message, "E103");
                    md.ShowDialog();
                    initError = true;
                    Close();
                    return;
                }
            }
            else
            {
                if (TimeSpan.FromSeconds(baseVideo.Duration) > Const.MaxEdittedVideoLengthWoVideoOption)
                {
                    string message = String.Format(Properties.Resources.FileSelectionError9, baseVideo.File_name);

                    MessageDialog md = new MessageDialog(this, message, "E103");
                    md.ShowDialog();
                    initError = true;
                    Close();
                    return;
                }
            }
            // Const supplies the largest frame allowed for this option and rotation. Only uploaded
            // files (negative Id) are shrunk; server videos are used as they are.
            Const.GetVideoEdit(out int max_width, out int max_height, mainViewModel.Group.Has_movie_option, baseVideo.Rotate);
            if (baseVideo.Id < 0)
            {
                // アップロードしたビデオファイルのとき
                if (baseVideo.Width > max_width || baseVideo.Height > max_height)
                {
                    // Scales by the larger of the two ratios so both sides fit, and the mask
                    // clears the lowest bit to make the derived side even. Example: 3000x1504 with
                    // a 1000x1000 limit gives rw 3.0 and rh 1.504. The height becomes
                    // (int)(1504/3.0) = 501, masked to 500, and the width becomes 1000.
                    int width = baseVideo.Width;
                    int height = baseVideo.Height;
                    double rw = width / (double)(max_width);
                    double rh = height / (double)(max_height);
                    if (rw > rh)
                    {
                        height = (int)(height / rw);
                        height &= 0x0ffffffe;
                        width = max_width;
                    }
                    else
                    {
                        width = (int)(width / rh);
                        width &= 0x0ffffffe;
                        height = max_height;
                    }
                    // These copies are what the worker delegate below uses for the target size.
                    int ResizeW = width;
                    int ResizeH = height;
                    // ビデオをリサイズする
                    bool resizeResult = false;
                    bool getFfprobeResult = false;
                    // Resizes into "<filename>.mp4" in the video store, using UWP when VideoEdit
                    // reports it usable and ffmpeg otherwise, then probes the copy. On success the
                    // resized file becomes baseVideo and the step video's Base_video, so neither
                    // this window nor generate uses the original upload afterwards.
                    BusyDialog bd = new BusyDialog(this, Properties.Resources.VideoEditVideoFilePrepare,
                        delegate (object ss, DoWorkEventArgs ea)
                        {
                            String mp4File = System.IO.Path.Combine(Settings.Default.SettingVideoStore, filename + ".mp4");
                            if (videoEdit.IS_UWP_OK == true)
                            {
                                // UWP
                                String output_param = VideoEdit.GenerateResizeByUwp(baseVideo.File_name, mp4File, ResizeW, ResizeH, baseVideo.Rotate);
                                resizeResult = this.resizeVideoByUwp(ss, output_param);
                            }
                            else
                            {
                                // ffmpeg
                                String output_param = VideoEdit.GenerateResizeByFfmpeg(baseVideo.File_name, mp4File, ResizeW, ResizeH);
                                // This local is scoped to the else block. The step used further
                                // down in this delegate is the window's IxranexStep, not this
                                // ffmpeg_step.
                                ffmpeg_step step = new ffmpeg_step();
                                step.Duration = TimeSpan.FromSeconds(baseVideo.Duration);
                                step.Parameter = output_param;
                                step.Title = "resize";
                                resizeResult = this.resizeVideoByFfmpeg(ss, step);
                            }
                            if (resizeResult == true)
                            {
                                baseVideo = new IxranexVideo(mp4File);
                                baseVideo.isDtaGen = true;
                                getFfprobeResult = getFfprobe(ss, baseVideo);
                                if (getFfprobeResult == true)
                                {
                                    {
                                        step.Video.Base_video = baseVideo;
                                    }
                                }
                            }
                        }, false);
                    bd.ShowDialog();
                    // Resize failure is checked first. getFfprobeResult stays false whenever the
                    // resize failed, so this order shows the right message.
                    if (resizeResult == false)
                    {
                        MessageDialog md = new MessageDialog(this, Properties.Resources.MessageVideoResizeError, "E107");
                        md.ShowDialog();
                        initError = true;
                        Close();
                        return;
                    }
                    if (getFfprobeResult == false)
                    {
                        MessageDialog md = new MessageDialog(this, Properties.Resources.MessageVideoFfprobeError, "E108");
                        md.ShowDialog();
                        initError = true;
                        Close();
                        return;
                    }
                }
            }

            // Handlers and settings are applied only after all file checks pass. VideoEdit gets
            // the work folder, the output path "<filename>_e.mp4" and the probed metadata before
            // Open is called.
            videoEdit.HasMovieOption = mainViewModel.Group.Has_movie_option;
            videoEdit.Timer_Tick += VideoEdit_Timer_Tick;
            videoEdit.PropertyChanged += VideoEdit_PropertyChanged;
            videoEdit.WorkDir = Settings.Default.SettingVideoTemp;
            string output_filename = filename + "_e.mp4";
            videoEdit.OutputFile = Path.Combine(Settings.Default.SettingVideoStore, output_filename);
            videoEdit.VideoFileName = baseVideo.File_name;
            videoEdit.Rotate = baseVideo.Rotate;
            videoEdit.Framerate = baseVideo.Framerate;
            videoEdit.Width = baseVideo.Width;
            videoEdit.Height = baseVideo.Height;
            videoEdit.Duration = baseVideo.Duration;
            videoEdit.JTokenFfprobe = baseVideo.JTokenFfprobe;
            videoEdit.Open();

            // Rebuilds earlier markings when the step carries a mark file, using converters for
            // shapes, marks, cuts and marking data. Only freeze_frames are replayed; an empty or
            // missing list adds nothing and leaves the snapshot null.
            if (string.IsNullOrEmpty(step.Video.Mark_file) == false)
            {
                string json = step.Video.Mark_file;
                videoMarkFile = JsonConvert.DeserializeObject<IxranexVideoMarkFile>(json, new JsonShapeConverter(),
                    new JsonIxranexVideoMarkConverter(), new JsonIxranexVideoCutConverter(), new JsonIxranexMarking2Converter());
                if (videoMarkFile.freeze_frames != null && videoMarkFile.freeze_frames.Count > 0)
                {
                    // prepare runs in the BusyDialog worker and reports its error text through
                    // err; the dialog has closed before rcode is read.
                    bool rcode = false;
                    string err = "";
                    BusyDialog wd = new BusyDialog(this, Properties.Resources.VideoEditPrepareMarkings,
                         delegate (object ss, DoWorkEventArgs ea)
                         {
                             rcode = prepare(ss, out err);
                         }, false);
                    wd.ShowDialog();
                    if (rcode == false)
                    {
                        MessageDialog md = new MessageDialog(this, err, "E109");
                        md.ShowDialog();
                        initError = true;
                        Close();
                        return;
                    }
                    // The snapshot is taken after prepare because prepare rewrites each marking
                    // string. An untouched session therefore compares equal in Cancel_Click and
                    // generate.
                    IxranexVideoMarkFile ff = generateIxranexVideoMarkFile();
                    originalIxranexVideoMarkFile = (ff == null) ? null : JsonConvert.SerializeObject(ff);
                    // 最初の freezeframe へ移動
                    videoEdit.MediaPlayer.Position = TimeSpan.Zero;
                    videoEdit.VideoCurrentPos = TimeSpan.Zero;
                    videoEdit.TotalCurrentPos = TimeSpan.Zero;
                    redrawTimeLine();
                    videoEdit.updateMarkingProp(true);
                }
            }

            // The position thumb becomes visible only once every setup step has succeeded.
            thumbPos.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Downloads the server video into file_name inside a BusyDialog; on failure it shows an
        /// E105 message and returns false. The worker starts an async WebClient download and polls
        /// every 500 ms until the completed event fires. If the network disappears, it calls
        /// CancelAsync once and keeps waiting for completion. When no network is available at the
        /// start, no download is attempted.
        /// </summary>
        private bool downloadVideoFile(String file_name)
        {
            bool rcode = true;
            AsyncCompletedEventArgs args = null;
            bool fNoNet = false;
            if (mainViewModel.IsNetworkAvailable == true)
            {
                BusyDialog wd1 = new BusyDialog(this, Properties.Resources.VideoEditVideoFileDownload, delegate (object ss, DoWorkEventArgs ea)
                {
                    BackgroundWorker worker = ss as BackgroundWorker;
                    bool fEnd = false;
                    using (WebClient wc = new WebClient())
                    {
                        // Progress events come from WebClient and are forwarded to the BusyDialog
                        // bar; the completed event stores its arguments for the error handling
                        // after the dialog closes.
                        wc.DownloadProgressChanged += delegate (object w_sender, DownloadProgressChangedEventArgs evt)
                        {
                            worker.ReportProgress(evt.ProgressPercentage);
                        };
                        wc.DownloadFileCompleted += delegate (object w_sender, AsyncCompletedEventArgs evt)
                        {
                            worker.ReportProgress(100);
                            args = evt;
                            fEnd = true;
                        };
                        wc.DownloadFileAsync(new Uri(this.baseVideo.Url_mp4_transcoded), file_name);
                        bool fNetCancel = false;
                        while (fEnd == false)
                        {
                            // fNetCancel makes sure CancelAsync is issued only once; the loop
                            // still ends only through DownloadFileCompleted.
                            if (NetworkInterface.GetIsNetworkAvailable() == false && fNetCancel == false)
                            {
                                wc.CancelAsync();
                                fNetCancel = true;
                            }
                            Thread.Sleep(500);
                        }
                    }
                }, false);
                wd1.ShowDialog();
            }
            else
            {
                fNoNet = true;
            }
            // Any failure removes the partial file. Window_ContentRendered reuses whatever file
            // exists in the store, so a partial file left behind would be taken for a complete
            // one.
            if (fNoNet == true || (args != null && args.Error != null))
            {
                if (File.Exists(file_name) == true)
                {
                    try { File.Delete(file_name); }
                    catch { }
                }
                string message;
                if (fNoNet == true)
                {
                    message = Properties.Resources.MessageVideoDownloadNetUnavailable;
                }
                else
                {
                    // The inner exception, when present, gives the local cause. For a WebException
                    // with UnknownError it selects among access denied, path too long, disk full,
                    // invalid operation and a general message. Other WebException statuses are
                    // reported as network errors.
                    Exception ex = (args.Error.InnerException == null) ? args.Error : args.Error.InnerException;
                    try { Trace.TraceError("video file download error \n" + args.Error.ToString()); }
                    catch { }
                    if (args.Error is System.Net.WebException)
                    {
                        if ((args.Error as System.Net.WebException).Status == System.Net.WebExceptionStatus.UnknownError)
                        {
                            if (ex is System.Security.SecurityException || ex is System.UnauthorizedAccessException)
                            {
                                message = Properties.Resources.MessageVideoDownloadError4;
                            }
                            else if (ex is System.IO.PathTooLongException)
                            {
                                message = Properties.Resources.MessageVideoDownloadError5;
                            }
                            else if (Win32.IsDiskFull(ex))
                            {
                                message = Properties.Resources.MessageVideoDownloadError8;
                            }
                            else if (ex is System.InvalidOperationException)
                            {
                                message = Properties.Resources.MessageVideoDownloadError9;
                            }
                            else
                            {
                                message = Properties.Resources.MessageVideoDownloadError;
                            }
                        }
                        else
                        {
                            message = Properties.Resources.MessageVideoDownloadNetError;
                        }
                    }
                    else if (args.Error is System.InvalidOperationException)
                    {
                        message = Properties.Resources.MessageVideoDownloadError9;
                    }
                    else
                    {
                        message = Properties.Resources.MessageVideoDownloadNetError;
                    }
                }

                MessageDialog md = new MessageDialog(this, message, "E105");
                md.ShowDialog();
                rcode = false;
            }
            return rcode;
        }
        /// <summary>
        /// Rebuilds the saved markings inside a BusyDialog worker. Most of the work is marshalled
        /// to the UI thread because it uses the media player and WPF visuals. For each freeze frame
        /// it seeks, waits, captures the frame, writes "&lt;ms&gt;.jpg", draws the saved shapes on
        /// a hidden EditCanvas, writes "&lt;ms&gt;_m.jpg", and adds a VideoMarking to VideoEdit and
        /// the timeline. It stops with a message at the first file error.
        /// </summary>
        private bool prepare(object ss, out string errMsg)
        {
            // Progress counts one unit for the player opening plus one per freeze frame. With 3
            // frames, itemNum is 4 and the bar goes 25, 50, 75, 100.
            int itemNum = videoMarkFile.freeze_frames.Count + 1;    // +1 はvideoを開いた時点の＋１
            int itemCount = 0;
            BackgroundWorker worker = ss as BackgroundWorker;
            worker.ReportProgress(0);
            // Waits until the player has opened, paused or failed. Each empty Background-priority
            // Invoke returns only after the dispatcher has handled its pending higher-priority
            // work; an error state still lets the loop continue.
            while ((videoEdit.State != VideoEdit.MediaplayerState.opened) &&
                (videoEdit.State != VideoEdit.MediaplayerState.paused) &&
                (videoEdit.State != VideoEdit.MediaplayerState.error))
            {
                System.Windows.Application.Current.Dispatcher.Invoke(delegate
                {
                }, DispatcherPriority.Background);
            }
            // When the base video had no probe data, VideoEdit's values are copied back into it.
            if (baseVideo.JTokenFfprobe == null || baseVideo.JTokenFfprobe.Type == JTokenType.Null)
            {
                baseVideo.JTokenFfprobe = videoEdit.JTokenFfprobe;
                baseVideo.Framerate = videoEdit.Framerate;
                baseVideo.Rotate = videoEdit.Rotate;
            }
            worker.ReportProgress(++itemCount * 100 / itemNum);

            bool opOk = true;
            string errTmp = "";
            foreach (IxranexVideoMark ixranexVideoMark in videoMarkFile.freeze_frames)
            {
                // Each frame is handled in one synchronous Invoke, so opOk can be checked right
                // afterwards. A return inside only leaves this delegate, and the break below then
                // ends the loop.
                this.Dispatcher.Invoke(delegate
                {
                    // videoをPositionへ移動
                    videoEdit.MediaPlayer.Position = TimeSpan.FromMilliseconds(ixranexVideoMark.start_time_base);
                    // 絵が動くのを待つ
                    DateTime st = DateTime.Now;
                    // Gives the player 400 ms to show the sought frame before capture. The nested
                    // Background Invokes keep the dispatcher processing during the wait.
                    TimeSpan wait_time = TimeSpan.FromMilliseconds(400);
                    while ((DateTime.Now - st) < wait_time)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(delegate
                        {
                        }, DispatcherPriority.Background);
                    }
                    // drawing への 描画
                    DrawingVisual drawingVisual = new DrawingVisual();
                    using (DrawingContext drawingContext = drawingVisual.RenderOpen())
                    {
                        // Captures at the video's stored size and 96 dpi. A nonzero Rotate turns
                        // the capture by that many degrees for the saved JPEG, while oriSource
                        // keeps the unturned frame.
                        drawingContext.DrawVideo(videoEdit.MediaPlayer, new Rect(0, 0, videoEdit.Width, videoEdit.Height));
                    }
                    RenderTargetBitmap bitmap = new RenderTargetBitmap(videoEdit.Width, videoEdit.Height, 96, 96, PixelFormats.Pbgra32);
                    bitmap.Render(drawingVisual);
                    // drawing を  BitmapSource へ
                    BitmapSource oriSource = bitmap;
                    BitmapSource resultSource = bitmap;
                    BitmapSource rotatedSource = bitmap;
                    if (videoEdit.Rotate != 0)
                    {
                        TransformedBitmap bitmap2 = new TransformedBitmap();
                        bitmap2.BeginInit();
                        bitmap2.Source = oriSource;
                        bitmap2.Transform = new RotateTransform(videoEdit.Rotate);
                        bitmap2.EndInit();
                        rotatedSource = bitmap2;
                    }
                    // File names come from the video position in milliseconds, so two markings at
                    // the same position write the same files and FileMode.Create overwrites the
                    // first.
                    string org_filename = ixranexVideoMark.start_time_base.ToString("G17") + ".jpg";
                    string mod_filename = ixranexVideoMark.start_time_base.ToString("G17") + "_m.jpg";
                    string org_path = Path.Combine(videoEdit.WorkDir, org_filename);
                    string mod_path = Path.Combine(videoEdit.WorkDir, mod_filename);
                    try
                    {
                        // orginal のファイルの生成（frame瞬間の動画静止画像）
                        using (FileStream outStream = new FileStream(org_path, FileMode.Create))
                        {
                            JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create(rotatedSource));
                            encoder.Save(outStream);
                            outStream.Close();
                        }
                    }
                    catch (SecurityException se)
                    {
                        // Each of these handlers turns the exception into a message through
                        // fileErrToMessage, marks failure and leaves the delegate, so no
                        // VideoMarking is added for this frame.
                        errTmp = fileErrToMessage(se);
                        opOk = false;
                        return;
                    }
                    catch (UnauthorizedAccessException ue)
                    {
                        errTmp = fileErrToMessage(ue);
                        opOk = false;
                        return;
                    }
                    catch (PathTooLongException pe)
                    {
                        errTmp = fileErrToMessage(pe);
                        opOk = false;
                        return;
                    }
                    catch (Exception e)
                    {
                        errTmp = fileErrToMessage(e);
                        opOk = false;
                        return;
                    }

                    // marking データの取り込み
                    if (string.IsNullOrEmpty(ixranexVideoMark.marking) == false)
                    {
                        // The marking JSON is parsed with the shape converter. When it has shapes,
                        // they are drawn on a temporary EditCanvas placed over the turned frame
                        // inside baseCanvas, which is shown only for this step so the canvas takes
                        // part in layout.
                        IxranexMarking2 tmk1 = JsonConvert.DeserializeObject<IxranexMarking2>(ixranexVideoMark.marking, new JsonShapeConverter());

                        if ((tmk1.marks != null) && (tmk1.marks.Count > 0))
                        {
                            baseCanvas.Visibility = Visibility.Visible;
                            // 描画のための土台
                            EditCanvas resultEditCanvas = new EditCanvas();
                            Canvas.SetLeft(resultEditCanvas, 0);
                            Canvas.SetTop(resultEditCanvas, 0);
                            baseCanvas.Children.Add(resultEditCanvas);
                            MyShapeLib lib = new MyShapeLib(resultEditCanvas, 0.0, 0.0, 0.0, 0.0);
                            resultEditCanvas.BackgroundSource = rotatedSource;
                            resultEditCanvas.Width = rotatedSource.Width;
                            resultEditCanvas.Height = rotatedSource.Height;

                            foreach (IxranexShape v1 in tmk1.marks)
                            {
                                // Shapes are added in stored order through generateIxranexShape,
                                // which skips any shape that throws.
                                generateIxranexShape(resultEditCanvas, lib, v1);
                            }
                            {
                                // Re-serializes the parsed marking, so the stored string takes the
                                // serializer's form. It then waits 400 ms, as before the capture,
                                // so the shapes are drawn before rendering.
                                string markingJson = JsonConvert.SerializeObject(tmk1);
                                ixranexVideoMark.marking = markingJson;
                                DateTime markStart = DateTime.Now;
                                TimeSpan markWait = TimeSpan.FromMilliseconds(400);
                                while ((DateTime.Now - markStart) < markWait)
                                {
                                    System.Windows.Application.Current.Dispatcher.Invoke(delegate
                                    {
                                    }, DispatcherPriority.Background);
                                }
                            }

                            // 描画
                            UIElement element = resultEditCanvas;
                            // The canvas is painted through a VisualBrush into a bitmap of the
                            // canvas size at 96 dpi. The rectangle uses the element's RenderSize,
                            // taken from its last layout.
                            RenderTargetBitmap rtb = new RenderTargetBitmap(
                                (int)resultEditCanvas.Width, (int)resultEditCanvas.Height, Const.DPI96, Const.DPI96, PixelFormats.Default);
                            VisualBrush sourceBrush = new VisualBrush(element);

                            drawingVisual = new DrawingVisual();
                            DrawingContext drawingContext = drawingVisual.RenderOpen();

                            using (drawingContext)
                            {
                                drawingContext.DrawRectangle(sourceBrush, null,
                                    new Rect(new Point(0, 0),
                                    new Point(element.RenderSize.Width, element.RenderSize.Height)));
                            }

                            rtb.Render(drawingVisual);

                            // modified のファイルの生成
                            try
                            {

                                using (FileStream outStream = new FileStream(mod_path, FileMode.Create))
                                {
                                    JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                                    encoder.Frames.Add(BitmapFrame.Create(rtb));
                                    encoder.Save(outStream);
                                    outStream.Close();
                                }
                            }
                            catch (SecurityException sse)
                            {
                                errTmp = fileErrToMessage(sse);
                                opOk = false;
                                return;
                            }
                            catch (UnauthorizedAccessException ue)
                            {
                                errTmp = fileErrToMessage(ue);
                                opOk = false;
                                return;
                            }
                            catch (PathTooLongException pe)
                            {
                                errTmp = fileErrToMessage(pe);
                                opOk = false;
                                return;
                            }
                            catch (Exception e)
                            {
                                errTmp = fileErrToMessage(e);
                                opOk = false;
                                return;
                            }
                            // resultSource is turned back by -Rotate to the same orientation as
                            // oriSource. Without shapes it stays the unturned capture, and no
                            // "_m.jpg" is written.
                            if (videoEdit.Rotate != 0)
                            {
                                TransformedBitmap resultSource2 = new TransformedBitmap();
                                resultSource2.BeginInit();
                                resultSource2.Source = rtb;
                                resultSource2.Transform = new RotateTransform(-videoEdit.Rotate);
                                resultSource2.EndInit();
                                resultSource = resultSource2;
                            }
                            else
                            {
                                resultSource = rtb;
                            }
                            // The temporary canvas is removed and baseCanvas hidden again, ready
                            // for the next frame.
                            baseCanvas.Children.Remove(resultEditCanvas);
                            baseCanvas.Visibility = Visibility.Hidden;
                        }
                    }
                    worker.ReportProgress(++itemCount * 100 / itemNum);

                    // The marking keeps both file paths, both images, the rotation and the
                    // possibly rewritten JSON. StartPos is the timeline time for this video
                    // position. The marking is added to VideoEdit first, then its Border to the
                    // timeline.
                    VideoMarking newMarking = new VideoMarking(org_path, mod_path, oriSource, resultSource, videoEdit.Rotate,
                        ixranexVideoMark.marking);
                    newMarking.VideoPos = TimeSpan.FromMilliseconds(ixranexVideoMark.start_time_base);
                    newMarking.StartPos = videoEdit.convertFromVideoPos(newMarking.VideoPos);
                    newMarking.Duration = TimeSpan.FromMilliseconds(ixranexVideoMark.duration);
                    videoEdit.addMarking(newMarking);
                    addMarking(newMarking);
                });
                if (opOk == false) break;
            }
            errMsg = errTmp;
            return opOk;
        }

        #region ファイル操作エラー詩のメッセージ生成
        /// <summary>
        /// Maps a file-writing exception to a marking error message: access denied, path too long,
        /// disk full, invalid operation, or a general message. Only one level of InnerException is
        /// unwrapped, and the inner exception replaces the outer one for all the checks.
        /// </summary>
        private string fileErrToMessage(Exception ex)
        {
            string message;
            if (ex.InnerException != null) ex = ex.InnerException;
            if (ex is System.Security.SecurityException || ex is System.UnauthorizedAccessException)
            {
                message = QuadaNor.Properties.Resources.MessageVideoMarkingError1;
            }
            else if (ex is System.IO.PathTooLongException)
            {
                message = QuadaNor.Properties.Resources.MessageVideoMarkingError2;
            }
            else if (Win32.IsDiskFull(ex))
            {
                message = QuadaNor.Properties.Resources.MessageVideoMarkingError3;
            }
            else if (ex is System.InvalidOperationException)
            {
                message = QuadaNor.Properties.Resources.MessageVideoMarkingError4;
            }
            else
            {
                message = QuadaNor.Properties.Resources.MessageVideoMarkingError;
            }
            return message;
        }
        #endregion

        /// <summary>
        /// Builds the WPF shape for one saved shape through MyShapeLib and adds it to the canvas,
        /// choosing by the shape's runtime type. A text shape with empty text is skipped and
        /// unmatched types add nothing. Exceptions are swallowed, so one bad shape does not stop
        /// the others in prepare.
        /// </summary>
        private void generateIxranexShape(EditCanvas myCanvas, MyShapeLib lib, Object v)
        {
            try
            {
                if (v is IxranexShapeText)
                {
                    MyTextPath view0 = lib.createText((IxranexShape)v);
                    if (string.IsNullOrEmpty(view0.Text) == false)
                    {
                        myCanvas.AddShape(view0);
                    }
                }
                else if (v is IxranexShapeRect)
                {
                    MyRectangle view1 = lib.createRect((IxranexShape)v);
                    myCanvas.AddShape(view1);
                }
                else if (v is IxranexShapeRectfill)
                {
                    MyRectangle view2 = lib.createRectfill((IxranexShape)v);
                    myCanvas.AddShape(view2);
                }
                else if (v is IxranexShapeCircle)
                {
                    MyEllipse view3 = lib.createCircle((IxranexShape)v);
                    myCanvas.AddShape(view3);
                }
                else if (v is IxranexShapeCirclefill)
                {
                    MyEllipse view4 = lib.createCirclefill((IxranexShape)v);
                    myCanvas.AddShape(view4);
                }
                else if (v is IxranexShapeLine)
                {
                    MyLine view5 = lib.createLine((IxranexShape)v);
                    myCanvas.AddShape(view5);
                }
                else if (v is IxranexShapeArrow)
                {
                    MyArrow view6 = lib.createArrow((IxranexShape)v);
                    myCanvas.AddShape(view6);
                }
                else if (v is IxranexShapeSpotRect)
                {
                    MyRectangle view7 = lib.createSpotRect((IxranexShape)v);
                    myCanvas.AddShape(view7);
                }
                else if (v is IxranexShapeSpotCircle)
                {
                    MyEllipse view8 = lib.createSpotCircle((IxranexShape)v);
                    myCanvas.AddShape(view8);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Like generateIxranexShape, but when the step's video has a positive Id, the coordinates
        /// and, for most types, the size are first scaled by ResizeRatio. This changes the shape
        /// object itself.
        /// </summary>
        private void adjustIxranexShape(EditCanvas myCanvas, MyShapeLib lib, Object v)
        {
            try
            {
                if (v is IxranexShapeText)
                {
                    // Scaling changes the shape object itself, so calling this twice on the same
                    // shape scales it twice.
                    if (step.Video.Id > 0)
                    {
                        IxranexShapeText vv = v as IxranexShapeText;
                        if (vv.coords != null)
                        {
                            for (int i = 0; i < vv.coords.Count; i++)
                            {
                                vv.coords[i] *= videoEdit.ResizeRatio;
                            }
                        }
                        // Sizes round to the nearest integer and never drop below 1. Size 3 at
                        // ratio 0.5 gives (int)(1.5 + 0.5) = 2; size 1 at ratio 0.4 gives (int)0.9
                        // = 0, which is raised to 1.
                        int size = (int)(vv.size * videoEdit.ResizeRatio + 0.5);
                        if (size == 0) size = 1;
                        vv.size = size;
                    }
                    MyTextPath view0 = lib.createText((IxranexShape)v);
                    if (string.IsNullOrEmpty(view0.Text) == false)
                    {
                        myCanvas.AddShape(view0);
                    }
                }
                else if (v is IxranexShapeRect)
                {
                    if (step.Video.Id > 0)
                    {
                        IxranexShapeRect vv = v as IxranexShapeRect;
                        if (vv.coords != null)
                        {
                            for (int i = 0; i < vv.coords.Count; i++)
                            {
                                vv.coords[i] *= videoEdit.ResizeRatio;
                            }
                        }
                        int size = (int)(vv.size * videoEdit.ResizeRatio + 0.5);
                        if (size == 0) size = 1;
                        vv.size = size;
                    }
                    MyRectangle view1 = lib.createRect((IxranexShape)v);
                    myCanvas.AddShape(view1);
                }
                else if (v is IxranexShapeRectfill)
                {
                    if (step.Video.Id > 0)
                    {
                        IxranexShapeRectfill vv = v as IxranexShapeRectfill;
                        // For filled rectangles, coordinates are scaled only when baseVideo also
                        // has a positive Id, and the size is never scaled.
                        if (vv.coords != null && baseVideo.Id > 0)
                        {
                            for (int i = 0; i < vv.coords.Count; i++)
                            {
                                vv.coords[i] *= videoEdit.ResizeRatio;
                            }
                        }
                    }
                    MyRectangle view2 = lib.createRectfill((IxranexShape)v);
                    myCanvas.AddShape(view2);
                }
                else if (v is IxranexShapeCircle)
                {
                    if (step.Video.Id > 0)
                    {
                        IxranexShapeCircle vv = v as IxranexShapeCircle;
                        if (vv.coords != null)
                        {
                            for (int i = 0; i < vv.coords.Count; i++)
                            {
                                vv.coords[i] *= videoEdit.ResizeRatio;
                            }
                        }
                        int size = (int)(vv.size * videoEdit.ResizeRatio + 0.5);
                        if (size == 0) size = 1;
                        vv.size = size;
                    }
                    MyEllipse view3 = lib.createCircle((IxranexShape)v);
                    myCanvas.AddShape(view3);
                }
                else if (v is IxranexShapeCirclefill)
                {
                    if (step.Video.Id > 0)
                    {
                        // Filled circles, like filled rectangles and spot circles, have only their
                        // coordinates scaled; their size stays as stored.
                        IxranexShapeCirclefill vv = v as IxranexShapeCirclefill;
                        if (vv.coords != null)
                        {
                            for (int i = 0; i < vv.coords.Count; i++)
                            {
                                vv.coords[i] *= videoEdit.ResizeRatio;
                            }
                        }
                    }
                    MyEllipse view4 = lib.createCirclefill((IxranexShape)v);
                    myCanvas.AddShape(view4);
                }
                else if (v is IxranexShapeLine)
                {
                    if (step.Video.Id > 0)
                    {
                        IxranexShapeLine vv = v as IxranexShapeLine;
                        if (vv.coords != null)
                        {
                            for (int i = 0; i < vv.coords.Count; i++)
                            {
                                vv.coords[i] *= videoEdit.ResizeRatio;
                            }
                        }
                        int size = (int)(vv.size * videoEdit.ResizeRatio + 0.5);
                        if (size == 0) size = 1;
                        vv.size = size;
                    }
                    MyLine view5 = lib.createLine((IxranexShape)v);
                    myCanvas.AddShape(view5);
                }
                else if (v is IxranexShapeArrow)
                {
                    if (step.Video.Id > 0)
                    {
                        IxranexShapeArrow vv = v as IxranexShapeArrow;
                        if (vv.coords != null)
                        {
                            for (int i = 0; i < vv.coords.Count; i++)
                            {
                                vv.coords[i] *= videoEdit.ResizeRatio;
                            }
                        }
                        int size = (int)(vv.size * videoEdit.ResizeRatio + 0.5);
                        if (size == 0) size = 1;
                        vv.size = size;
                    }
                    MyArrow view6 = lib.createArrow((IxranexShape)v);
                    myCanvas.AddShape(view6);
                }
                else if (v is IxranexShapeSpotRect)
                {
                    if (step.Video.Id > 0)
                    {
                        IxranexShapeSpotRect vv = v as IxranexShapeSpotRect;
                        if (vv.coords != null)
                        {
                            for (int i = 0; i < vv.coords.Count; i++)
                            {
                                (vv.coords[i]) *= videoEdit.ResizeRatio;
                            }
                        }
                        int size = (int)(vv.size * videoEdit.ResizeRatio + 0.5);
                        if (size == 0) size = 1;
                        vv.size = size;
                    }
                    MyRectangle view7 = lib.createSpotRect((IxranexShape)v);
                    myCanvas.AddShape(view7);
                }
                else if (v is IxranexShapeSpotCircle)
                {
                    if (step.Video.Id > 0)
                    {
                        IxranexShapeSpotCircle vv = v as IxranexShapeSpotCircle;
                        if (vv.coords != null)
                        {
                            for (int i = 0; i < vv.coords.Count; i++)
                            {
                                vv.coords[i] *= videoEdit.ResizeRatio;
                            }
                        }
                    }
                    MyEllipse view8 = lib.createSpotCircle((IxranexShape)v);
                    myCanvas.AddShape(view8);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Switches between maximized and normal; from any other state, such as minimized, it
        /// restores to normal.
        /// </summary>
        private void MaxMin_Click(object sender, RoutedEventArgs e)
        {
            if (this.WindowState == WindowState.Normal)
            {
                this.WindowState = WindowState.Maximized;
            }
            else
            {
                this.WindowState = WindowState.Normal;
            }
        }
        /// <summary>
        /// Pauses first, then asks for confirmation only when the serialized markings differ from
        /// the snapshot taken after loading. Null on both sides counts as unchanged. Declining
        /// keeps the window open.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (videoEdit.State == VideoEdit.MediaplayerState.playing)
            {
                doPause();
            }
            IxranexVideoMarkFile ff = generateIxranexVideoMarkFile();
            string fs = (ff == null) ? null : JsonConvert.SerializeObject(ff);
            if (originalIxranexVideoMarkFile != fs)
            {
                ConfirmDialog cd = new ConfirmDialog(this, Properties.Resources.VideoEditDiscardEdittedData);
                bool? result = cd.ShowDialog();
                if (result != true) return;
            }
            Close();
        }

        /// <summary>
        /// Pauses, builds the result and closes whether or not rendering succeeded; a failure
        /// leaves step.Video as it was.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if (videoEdit.State == VideoEdit.MediaplayerState.playing)
            {
                doPause();
            }
            generate();
            Close();
        }
        #region generate ixranex file
        /// <summary>
        /// With no markings, the step is reset to the base video, dropping any earlier generated
        /// result. With markings unchanged from the loaded ones, nothing is rendered and step.Video
        /// is kept. Otherwise the video is rendered, and a new IxranexVideo for the output file,
        /// carrying the mark JSON and the base video, replaces step.Video.
        /// </summary>
        private void generate()
        {
            if (videoEdit.ListVideoMarking == null || videoEdit.ListVideoMarking.Count == 0)
            {
                step.Video = baseVideo;
                return;
            }
            IxranexVideoMarkFile ff = generateIxranexVideoMarkFile();
            string fs = JsonConvert.SerializeObject(ff);
            if (originalIxranexVideoMarkFile != fs)
            {
                // The BusyDialog runs genVideo in its worker; rc is read only after ShowDialog has
                // returned.
                bool rc = false;
                BusyDialog wd = new BusyDialog(this, Properties.Resources.VideoEditGenerateVideo,
                     delegate (object ss, DoWorkEventArgs ea)
                     {
                         rc = genVideo(ss);
                     }, false);
                wd.ShowDialog();
                if (rc == true)
                {
                    IxranexVideo tv = new IxranexVideo(videoEdit.OutputFile);
                    tv.isDtaGen = true;
                    tv.Mark_file = fs;
                    tv.Base_video = baseVideo;
                    step.Video = tv;
                }
                else
                {
                    MessageDialog md = new MessageDialog(this, Properties.Resources.MessageVideoEditGenerateError, "E111");
                    md.ShowDialog();
                    return;
                }
            }
        }
        #region video 生成用部品
        /// <summary>
        /// Tries the UWP editor when VideoEdit reports it usable, and falls back to ffmpeg when UWP
        /// is unavailable or fails. A failed run leaves no output file behind.
        /// </summary>
        private bool genVideo(object ss)
        {
            bool rc = false;
            BackgroundWorker worker = ss as BackgroundWorker;
            if (videoEdit.IS_UWP_OK == true)
            {
                rc = doGenByUwp(worker);
            }
            if (rc == false)
            {
                rc = doGenByFfmpeg(worker);
            }
            if ((rc == false) && (File.Exists(videoEdit.OutputFile) == true))
            {
                try { File.Delete(videoEdit.OutputFile); }
                catch { }
            }
            return rc;
        }
        /// <summary>
        /// Builds the ffmpeg job: the split steps from VideoEdit, one step per marking in list
        /// order numbered from 1, and a final concatenation whose duration is the trimmed total.
        /// The worker polls every 200 ms until the program reports Finished, and progress is
        /// recomputed whenever the step count or percentage changes. The log goes to Trace as an
        /// error or as information depending on the exit code; success means exit code 0.
        /// </summary>
        private bool doGenByFfmpeg(BackgroundWorker worker)
        {
            ffmpeg_steps steps = videoEdit.generateSplitEachSteps(true);
            int i = 0;
            worker.ReportProgress(0);
            foreach (VideoMarking vm in videoEdit.ListVideoMarking)
            {
                ffmpeg_step step = new ffmpeg_step();
                step.Duration = vm.Duration;
                step.Parameter = videoEdit.generateMark(vm, i + 1, true);
                step.Title = String.Format("Marker {0}", i + 1);
                steps.Add(step);
                i++;
            }
            ffmpeg_step step1 = new ffmpeg_step();
            // The concatenation step's duration spans StartPos to TotalStopPos on the timeline,
            // which includes the freeze periods.
            step1.Duration = videoEdit.TotalStopPos - videoEdit.StartPos;
            step1.Parameter = videoEdit.generateConcat();
            step1.Title = "Concatenate";
            steps.Add(step1);
            bool done = false;
            ffmpegPgm ffmpeg = new ffmpegPgm();
            ffmpeg.PropertyChanged += delegate (Object sender, PropertyChangedEventArgs e)
            {
                ffmpegPgm f = sender as ffmpegPgm;
                if (e.PropertyName == "Finished")
                {
                    if (f.Finished == true)
                    {
                        done = true;
                    }
                }
                else if (e.PropertyName == "DoneOfSteps")
                {
                    int progress = calcProgress(ffmpeg);
                    worker.ReportProgress(progress);
                }
                else if (e.PropertyName == "Progress")
                {
                    int progress = calcProgress(ffmpeg);
                    worker.ReportProgress(progress);
                }
            };
            ffmpeg.Execute(steps);
            while (done == false)
            {
                System.Threading.Thread.Sleep(200);
            }
            worker.ReportProgress(100);
            try
            {
                if (ffmpeg.ExitCode != 0)
                {
                    Trace.TraceError("ffmpeg ERROR\n" + ffmpeg.Log);
                }
                else
                {
                    Trace.TraceInformation("ffmpeg Info\n" + ffmpeg.Log);
                }
            }
            catch { }
            return (ffmpeg.ExitCode == 0);
        }
        /// <summary>
        /// Combines finished steps with the current step's percentage. With 4 steps, 1 done and 50%
        /// progress: 100*1/4 + 50/4 = 37. When all steps are done it returns exactly 100.
        /// </summary>
        private int calcProgress(ffmpegPgm ffmpeg)
        {
            int rc = 0;
            if (ffmpeg.DoneOfSteps == ffmpeg.NumberOfSteps)
            {
                rc = 100;
            }
            else
            {
                rc = (int)((100.0 * ffmpeg.DoneOfSteps / ffmpeg.NumberOfSteps) + (ffmpeg.Progress / (double)ffmpeg.NumberOfSteps));
            }
            return rc;
        }
        /// <summary>
        /// Runs the UWP editor program with one parameter string covering the whole edit, waiting
        /// the same way as ffmpeg. Progress is reported as the program gives it, and the log is
        /// traced only on a nonzero exit code.
        /// </summary>
        private bool doGenByUwp(BackgroundWorker worker)
        {
            String output_param = videoEdit.generateMediaEditUwp();
            worker.ReportProgress(0);
            bool done = false;
            MediaEditUwpPgm mediaEditUwpPgm = new MediaEditUwpPgm();
            mediaEditUwpPgm.PropertyChanged += delegate (Object sender, PropertyChangedEventArgs e)
            {
                MediaEditUwpPgm f = sender as MediaEditUwpPgm;
                if (e.PropertyName == "Finished")
                {
                    if (f.Finished == true)
                    {
                        done = true;
                    }
                }
                else if (e.PropertyName == "Progress")
                {
                    worker.ReportProgress(mediaEditUwpPgm.Progress);
                }
            };
            mediaEditUwpPgm.Execute(output_param);
            while (done == false)
            {
                System.Threading.Thread.Sleep(200);
            }
            worker.ReportProgress(100);
            if (mediaEditUwpPgm.ExitCode != 0)
            {
                try
                {
                    Trace.TraceError(String.Format("UWP ERROR Exit Code:{0}\n{1}", mediaEditUwpPgm.ExitCode, mediaEditUwpPgm.Log));
                }
                catch { }
            }
            return (mediaEditUwpPgm.ExitCode == 0);
        }
        /// <summary>
        /// Runs one ffmpeg resize step and waits for it, like doGenByFfmpeg but with a single step
        /// and the program's own percentage as progress.
        /// </summary>
        private bool resizeVideoByFfmpeg(object ss, ffmpeg_step step)
        {
            BackgroundWorker worker = ss as BackgroundWorker;
            worker.ReportProgress(0);
            bool done = false;
            ffmpegPgm ffmpeg = new ffmpegPgm();
            ffmpeg.PropertyChanged += delegate (Object sender, PropertyChangedEventArgs e)
            {
                ffmpegPgm f = sender as ffmpegPgm;
                if (e.PropertyName == "Finished")
                {
                    if (f.Finished == true)
                    {
                        done = true;
                    }
                }
                else if (e.PropertyName == "Progress")
                {
                    worker.ReportProgress(ffmpeg.Progress);
                }
            };
            ffmpeg.Execute(step);
            while (done == false)
            {
                System.Threading.Thread.Sleep(200);
            }
            worker.ReportProgress(100);
            try
            {
                if (ffmpeg.ExitCode != 0)
                {
                    Trace.TraceError("ffmpeg ERROR\n" + ffmpeg.Log);
                }
                else
                {
                    Trace.TraceInformation("ffmpeg Info\n" + ffmpeg.Log);
                }
            }
            catch { }
            return (ffmpeg.ExitCode == 0);
        }
        /// <summary>
        /// Runs the UWP resize with the prepared parameter string and waits for it in the same way
        /// as resizeVideoByFfmpeg; success means exit code 0.
        /// </summary>
        private bool resizeVideoByUwp(object ss, String param)
        {
            BackgroundWorker worker = ss as BackgroundWorker;
            worker.ReportProgress(0);
            bool done = false;
            MediaEditUwpPgm mediaEditUwpPgm = new MediaEditUwpPgm();
            mediaEditUwpPgm.PropertyChanged += delegate (Object sender, PropertyChangedEventArgs e)
            {
                MediaEditUwpPgm f = sender as MediaEditUwpPgm;
                if (e.PropertyName == "Finished")
                {
                    if (f.Finished == true)
                    {
                        done = true;
                    }
                }
                else if (e.PropertyName == "Progress")
                {
                    worker.ReportProgress(mediaEditUwpPgm.Progress);
                }
            };
            mediaEditUwpPgm.Execute(param);
            while (done == false)
            {
                System.Threading.Thread.Sleep(200);
            }
            worker.ReportProgress(100);
            if (mediaEditUwpPgm.ExitCode != 0)
            {
                try
                {
                    Trace.TraceError(String.Format("UWP ERROR Exit Code:{0}\n{1}", mediaEditUwpPgm.ExitCode, mediaEditUwpPgm.Log));
                }
                catch { }
            }
            return (mediaEditUwpPgm.ExitCode == 0);
        }
        #endregion
        /// <summary>
        /// Converts VideoEdit's markings to the saved format, truncating times to whole
        /// milliseconds. It returns null for an empty list, so an empty edit compares equal with a
        /// null snapshot. cut_areas is always left empty.
        /// </summary>
        private IxranexVideoMarkFile generateIxranexVideoMarkFile()
        {
            IxranexVideoMarkFile vmf = null;
            if (videoEdit.ListVideoMarking != null && videoEdit.ListVideoMarking.Count > 0)
            {
                vmf = new IxranexVideoMarkFile();
                vmf.freeze_frames = new List<IxranexVideoMark>();
                vmf.cut_areas = new List<IxranexVideoCut>();
                foreach (VideoMarking v in videoEdit.ListVideoMarking)
                {
                    IxranexVideoMark m = new IxranexVideoMark();
                    m.duration = (int)v.Duration.TotalMilliseconds;
                    m.start_time_base = (int)v.VideoPos.TotalMilliseconds;
                    m.marking = v.Marking;

                    vmf.freeze_frames.Add(m);
                }
            }
            return vmf;
        }
        #endregion

        #region Drag and Marking
        /// <summary>
        /// Dispatches each VideoEdit timer tick by player state. Nothing happens without a player,
        /// or while the state is none, opening or error.
        /// </summary>
        void VideoEdit_Timer_Tick(object sender, EventArgs e)
        {
            if (videoEdit.MediaPlayer == null) return;
            switch (videoEdit.State)
            {
                case VideoEdit.MediaplayerState.none: break;
                case VideoEdit.MediaplayerState.opening: break;
                case VideoEdit.MediaplayerState.opened: opened(); break;
                case VideoEdit.MediaplayerState.playing: playing(); break;
                case VideoEdit.MediaplayerState.paused: paused(); break;
                case VideoEdit.MediaplayerState.error: break;
            }
        }
        /// <summary>
        /// Runs on every tick while the state is opened. It points the video area at the player
        /// through a VideoDrawing brush at the video's size, sizes the timeline and tick bars to
        /// the total duration, sets the zoom slider's lowest index from the length, and sets init.
        /// </summary>
        void opened()
        {
            Canvas.SetLeft(thumbPos, -thumbPos.Width / 2);

            VideoDrawing dd = new VideoDrawing();
            dd.Rect = new Rect(0, 0, videoEdit.Width, videoEdit.Height);
            dd.Player = videoEdit.MediaPlayer;
            this.bdrVideoArea.Background = new DrawingBrush(dd);
            this.bdrVideoArea.Width = this.videoEdit.Width;
            this.bdrVideoArea.Height = this.videoEdit.Height;
            gridTimeLine.Width = videoEdit.TotalDuration.TotalSeconds * zoom * oneSec;
            double wa = videoEdit.TotalDuration.TotalMilliseconds;
            tickSmall.Maximum = tickLarge.Maximum = wa;
            double sa = videoEdit.TotalDuration.TotalSeconds;
            // Longer videos allow a smaller zoom index. A 100 s video gets minimum 3, and rate[3]
            // = 256/8192 = 1/32, so the timeline can shrink to 100 * 46/32 ≈ 144 px. For 512 s and
            // longer the minimum is left unchanged.
            if (sa < 8)
            {
                sliderScale.Minimum = 7;
            }
            else if (sa < 16)
            {
                sliderScale.Minimum = 6;
            }
            else if (sa < 32)
            {
                sliderScale.Minimum = 5;
            }
            else if (sa < 64)
            {
                sliderScale.Minimum = 4;
            }
            else if (sa < 128)
            {
                sliderScale.Minimum = 3;
            }
            else if (sa < 256)
            {
                sliderScale.Minimum = 2;
            }
            else if (sa < 512)
            {
                sliderScale.Minimum = 1;
            }
            // Ticks every 1 s and every 200 ms, the same spacing tickL and tickS give at zoom
            // index 8.
            tickLarge.TickFrequency = 1000;
            tickSmall.TickFrequency = 200;
            init = true;
        }
        /// <summary>
        /// On each tick while playing, moves playback and the thumb. During a freeze the player
        /// stays paused and TotalCurrentPos is the marking's StartPos plus the wall time since
        /// markingStart; once past StartPos + Duration, the player resumes and the next marker is
        /// looked up. Example: StartPos 10 s with Duration 5 s resumes at the first tick after 15
        /// s. Outside a freeze, the player position drives the timeline.
        /// </summary>
        void playing()
        {
            MediaPlayer player = videoEdit.MediaPlayer;
            TimeSpan pos = player.Position;
            if (inMarking == true)
            {
                videoEdit.TotalCurrentPos = nextMarking.StartPos + (DateTime.Now - markingStart);
                if (videoEdit.TotalCurrentPos > (nextMarking.StartPos + nextMarking.Duration))
                {
                    inMarking = false;
                    nextMarking = videoEdit.findNextMarker();
                    videoEdit.MediaPlayer.Play();
                }
                if (thumbDragged == false)
                {
                    double v = gridTimeLine.ActualWidth;
                    double x = (videoEdit.TotalCurrentPos.TotalSeconds * zoom * oneSec);
                    Canvas.SetLeft(thumbPos, x - thumbPos.ActualWidth / 2);
                }
            }
            else
            {
                if (pos != videoEdit.VideoCurrentPos)
                {
                    // 再生中
                    videoEdit.VideoCurrentPos = pos;
                    // Passing VideoStopPos pauses playback at the trim end. Reaching the next
                    // marking's video position pauses the player and starts a freeze. Any other
                    // frame just maps the video position onto the timeline.
                    if (videoEdit.VideoStopPos < pos)
                    {
                        // トリミング終了位置に来た場合
                        videoEdit.MediaPlayer.Pause();
                        imgPlayPause.Source = imgPlay;
                        videoEdit.State = VideoEdit.MediaplayerState.paused;
                    }
                    else if (nextMarking != null && pos >= nextMarking.VideoPos)
                    {
                        // Marking
                        videoEdit.MediaPlayer.Pause();
                        inMarking = true;
                        markingStart = DateTime.Now;
                    }
                    else
                    {
                        videoEdit.updateCurrentPosFromVideoPos();
                    }
                    if (thumbDragged == false)
                    {
                        double v = gridTimeLine.ActualWidth;
                        double x = (videoEdit.TotalCurrentPos.TotalSeconds * zoom * oneSec);
                        Canvas.SetLeft(thumbPos, x - thumbPos.ActualWidth / 2);
                    }
                }
            }
        }
        /// <summary>
        /// On each tick while paused: after a freeze ended by pausing, only the video position is
        /// refreshed. Otherwise a moved player position, for example after a seek, is mapped onto
        /// the timeline, and the thumb is placed by its share of the timeline width, which equals
        /// seconds * zoom * oneSec.
        /// </summary>
        void paused()
        {
            MediaPlayer player =  videoEdit.MediaPlayer;
            TimeSpan dur = videoEdit.TotalDuration;
            TimeSpan pos = player.Position;
            if (inMarking == true)
            {
                // 表示終了から
                inMarking = false;
                videoEdit.VideoCurrentPos = pos;
            }
            else
            {
                if (pos != videoEdit.VideoCurrentPos)
                {
                    // 表示変更から
                    videoEdit.VideoCurrentPos = pos;
                    videoEdit.updateCurrentPosFromVideoPos();
                    if (thumbDragged == false)
                    {
                        double x = gridTimeLine.ActualWidth * (videoEdit.TotalCurrentPos.TotalMilliseconds / dur.TotalMilliseconds);
                        Canvas.SetLeft(thumbPos, x - thumbPos.ActualWidth / 2);
                    }
                }
            }
        }

        /// <summary>
        /// Toggles playback; in any other state the click does nothing.
        /// </summary>
        private void player_Clicked(object sender, RoutedEventArgs e)
        {
            if (videoEdit.State == VideoEdit.MediaplayerState.playing)
            {
                doPause();
            }
            else if (videoEdit.State == VideoEdit.MediaplayerState.paused)
            {
                doPlay();
            }
        }
        /// <summary>
        /// Starting inside a marking resumes the freeze with the elapsed part already counted: at
        /// TotalCurrentPos 12 s in a marking that starts at 10 s, markingStart is set 2 s in the
        /// past, and playing resumes the player when the freeze ends. Otherwise play is refused
        /// past TotalStopPos, a position before StartPos jumps to StartPos, and the next marker is
        /// found before the player starts.
        /// </summary>
        private void doPlay()
        {
            this.inMarking = (videoEdit.CurrentMarking != null);
            if (inMarking == true)
            {
                nextMarking = videoEdit.CurrentMarking;
                markingStart = DateTime.Now - (videoEdit.TotalCurrentPos - videoEdit.CurrentMarking.StartPos);
            }
            else
            {
                if (videoEdit.TotalCurrentPos > videoEdit.TotalStopPos)
                {
                    return;
                }
                // 再生中にストップの場合
                if (videoEdit.TotalCurrentPos < videoEdit.StartPos)
                {
                    videoEdit.TotalCurrentPos = videoEdit.StartPos;
                    videoEdit.updateVideoPosFromCurretPos();
                    videoEdit.MediaPlayer.Position = videoEdit.VideoCurrentPos;
                }
                nextMarking = videoEdit.findNextMarker();
                videoEdit.MediaPlayer.Play();
            }
            imgPlayPause.Source = imgPause;
            videoEdit.State = VideoEdit.MediaplayerState.playing;
        }
        /// <summary>
        /// Pausing during a freeze keeps the timeline at the frozen point; otherwise the timeline
        /// is resynced from the player's position.
        /// </summary>
        private void doPause()
        {
            imgPlayPause.Source = imgPlay;
            videoEdit.MediaPlayer.Pause();
            videoEdit.State = VideoEdit.MediaplayerState.paused;
            if (!inMarking)
            {
                // マーキング終了時に再生した場合の対策
                // （マーキング中に再生した場合は対象外とする、即ち、マーキング終了時に再生したと
                // 　きには、プレーヤーの位置をマーキング終了位置まで戻さない。）
                videoEdit.VideoCurrentPos = videoEdit.MediaPlayer.Position;
                videoEdit.updateCurrentPosFromVideoPos();
            }
        }
        /// <summary>
        /// Drags the position thumb, clamping its centre to the timeline width, and seeks. The
        /// centre's share of the width times TotalDuration gives the timeline time, which
        /// convertToVideoPos maps to a player position. Example: a centre at 230 px on a 2760 px
        /// timeline of 60 s gives 5000 ms.
        /// </summary>
        void onDragDeltaC(object sender, DragDeltaEventArgs e)
        {
            Thumb thumb = sender as Thumb;
            double loc = Canvas.GetLeft(thumb);
            double l = loc + e.HorizontalChange;
            if (l <= -thumb.ActualWidth / 2) l = -thumb.ActualWidth / 2;
            if (l >= gridTimeLine.ActualWidth - thumb.ActualWidth / 2) l = gridTimeLine.ActualWidth - thumb.ActualWidth / 2;
            if (loc != l)
            {
                double x = l + thumb.ActualWidth / 2;
                double msec = videoEdit.TotalDuration.TotalMilliseconds * x / gridTimeLine.ActualWidth;
                videoEdit.MediaPlayer.Position = videoEdit.convertToVideoPos(TimeSpan.FromMilliseconds(msec));
                videoEdit.TotalCurrentPos = TimeSpan.FromMilliseconds(msec);
                Canvas.SetLeft(thumb, l);
            }
        }
        void onDragStartedC(object sender, DragStartedEventArgs e)
        {
            ThumbDragged = true;
        }
        void onDragCompletedC(object sender, DragCompletedEventArgs e)
        {
            ThumbDragged = false;
        }
        /// <summary>
        /// Resizes a marking's Border by dragging its right thumb, clamped between one second and
        /// MaxMarkingLen seconds at the current zoom. The Duration is changed only when the drag
        /// completes.
        /// </summary>
        void onDragDeltaM(object sender, DragDeltaEventArgs e)
        {
            Border thumb = (sender as Thumb).Parent as Border;
            double cWidth = thumb.Width;
            double c = thumb.Width + e.HorizontalChange;
            if (c < oneSec * zoom) c = oneSec * zoom;
            if (c > oneSec * zoom * videoEdit.MaxMarkingLen) c = oneSec * zoom * videoEdit.MaxMarkingLen;
            if (c != cWidth)
            {
                thumb.Width = c;
            }
        }
        void onDragStartedM(object sender, DragStartedEventArgs e)
        {
            Panel thumb = (sender as Thumb).Parent as Panel;
        }
        /// <summary>
        /// Turns the Border width into a duration rounded up to whole seconds. Example: 240 px of a
        /// 2760 px timeline of 60 s is 5217 ms, and (5217 + 999) / 1000 = 6, so 6000 ms.
        /// VideoEdit.recalc then updates the totals, the current position is clamped to the
        /// marking's end, and all Borders are redrawn.
        /// </summary>
        void onDragCompletedM(object sender, DragCompletedEventArgs e)
        {
            Border thumb = (sender as Thumb).Parent as Border;
            VideoMarking current = thumb.Tag as VideoMarking;
            TimeSpan dur = TimeSpan.FromMilliseconds(((int)(videoEdit.TotalDuration.TotalMilliseconds * thumb.ActualWidth / canvasTimeLine.ActualWidth + 999) / 1000) * 1000);
            current.Duration = dur;

            videoEdit.recalc(current);
            gridTimeLine.Width = videoEdit.TotalDuration.TotalSeconds * zoom * oneSec;

            tickSmall.Maximum = tickLarge.Maximum = videoEdit.TotalDuration.TotalMilliseconds;
            if (videoEdit.TotalCurrentPos > (current.StartPos + current.Duration))
            {
                videoEdit.TotalCurrentPos = current.StartPos + current.Duration;
                videoEdit.updateVideoPosFromCurretPos();
            }

            redrawTimeLine();
        }
        /// <summary>
        /// Applies a length chosen in the combo box, which MarkingLenConverter has already written
        /// back to the current marking's Duration, using the same recalculation as a completed
        /// resize drag.
        /// </summary>
        void ComboBox_SelectionChanged(Object sender, SelectionChangedEventArgs e)
        {
            VideoMarking current = videoEdit.CurrentMarking;
            if (current != null)
            {
                videoEdit.recalc(current);
                gridTimeLine.Width = videoEdit.TotalDuration.TotalSeconds * zoom * oneSec;

                tickSmall.Maximum = tickLarge.Maximum = videoEdit.TotalDuration.TotalMilliseconds;
                if (videoEdit.TotalCurrentPos > (current.StartPos + current.Duration))
                {
                    videoEdit.TotalCurrentPos = current.StartPos + current.Duration;
                    videoEdit.updateVideoPosFromCurretPos();
                }
                redrawTimeLine();
            }
        }
        private void btnDelM_Clicked(Object sender, RoutedEventArgs e)
        {
            VideoMarking marker = videoEdit.CurrentMarking;
            delete(marker);
        }
        /// <summary>
        /// Edits the current marking. When there is none, it first inserts one at the current frame
        /// if VideoEdit allows more markings, and otherwise shows E102.
        /// </summary>
        private void btnEditM_Clicked(Object sender, RoutedEventArgs e)
        {
            if (videoEdit.CurrentMarking != null)
            {
                edit();
            }
            else
            {
                if (videoEdit.CanAddMarking() == true)
                {
                    if (insert() == true)
                    {
                        edit();
                    }
                }
                else
                {
                    MessageDialog md = new MessageDialog(this, QuadaNor.Properties.Resources.MessageVideoEditTooManyMarkings, "E102");
                    md.ShowDialog();
                    return;
                }
            }
        }
        /// <summary>
        /// Removes the marking from VideoEdit and the timeline and redraws. Its frame files are
        /// deleted only after that, and file errors are ignored; a null marking does nothing.
        /// </summary>
        private void delete(VideoMarking marker)
        {
            // もし削除した領域に現在位置があった場合、領域の先頭を指すようにする
            if (marker != null)
            {
                if (marker.StartPos <= videoEdit.TotalCurrentPos && videoEdit.TotalCurrentPos <= marker.StartPos + marker.Duration)
                {
                    videoEdit.VideoCurrentPos = marker.VideoPos;
                }
                videoEdit.removeMarking(marker);
                removeMarking(marker);

                this.gridTimeLine.Width = videoEdit.TotalDuration.TotalSeconds * zoom * oneSec;
                tickSmall.Maximum = tickLarge.Maximum = videoEdit.TotalDuration.TotalMilliseconds;

                redrawTimeLine();
                try { if (File.Exists(marker.RotatedOriginalFileName)) File.Delete(marker.RotatedOriginalFileName); } catch { }
                try { if (File.Exists(marker.RotatedEdittedFileName)) File.Delete(marker.RotatedEdittedFileName); } catch { }
            }
        }

        /// <summary>
        /// Opens the image editor modally on the current marking.
        /// </summary>
        private void edit()
        {
            ImageEditWindow iew = new ImageEditWindow(this, videoEdit.CurrentMarking);
            iew.ShowDialog();
        }
        /// <summary>
        /// Captures the current frame the same way prepare does, saves it as "&lt;ms&gt;.jpg", and
        /// adds a 5-second marking whose edited-file path is set but not yet written. Both image
        /// sources are the unturned capture. Returns false after showing E110 when the JPEG cannot
        /// be written.
        /// </summary>
        private bool insert()
        {
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
            {
                drawingContext.DrawVideo(videoEdit.MediaPlayer, new Rect(0, 0, videoEdit.Width, videoEdit.Height));
            }
            RenderTargetBitmap bitmap = new RenderTargetBitmap(videoEdit.Width, videoEdit.Height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(drawingVisual);
            BitmapSource oriSource = bitmap;
            BitmapSource resultSource = bitmap;
            if (videoEdit.Rotate != 0)
            {
                TransformedBitmap bitmap2 = new TransformedBitmap();
                bitmap2.BeginInit();
                bitmap2.Source = oriSource;
                bitmap2.Transform = new RotateTransform(videoEdit.Rotate);
                bitmap2.EndInit();
                resultSource = bitmap2;
            }
            string org_filename = videoEdit.VideoCurrentPos.TotalMilliseconds.ToString("G17") + ".jpg";
            string mod_filename = videoEdit.VideoCurrentPos.TotalMilliseconds.ToString("G17") + "_m.jpg";
            string org_path = Path.Combine(videoEdit.WorkDir, org_filename);
            string mod_path = Path.Combine(videoEdit.WorkDir, mod_filename);
            try
            {
                using (FileStream outStream = new FileStream(org_path, FileMode.Create))
                {
                    JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(resultSource));
                    encoder.Save(outStream);
                    outStream.Close();
                }
            }
            catch (SecurityException se)
            {
                string message = fileErrToMessage(se);
                MessageDialog md = new MessageDialog(this, message, "E110");
                md.ShowDialog();
                return false;
            }
            catch (UnauthorizedAccessException ue)
            {
                string message = fileErrToMessage(ue);
                MessageDialog md = new MessageDialog(this, message, "E110");
                md.ShowDialog();
                return false;
            }
            catch (PathTooLongException pe)
            {
                string message = fileErrToMessage(pe);
                MessageDialog md = new MessageDialog(this, message, "E110");
                md.ShowDialog();
                return false;
            }
            catch (Exception e)
            {
                string message = fileErrToMessage(e);
                MessageDialog md = new MessageDialog(this, message, "E110");
                md.ShowDialog();
                return false;
            }
            VideoMarking newMarking = new VideoMarking(org_path, mod_path, oriSource, oriSource,
                videoEdit.Rotate, null);
            newMarking.VideoPos = videoEdit.VideoCurrentPos;
            newMarking.StartPos = videoEdit.convertFromVideoPos(newMarking.VideoPos);
            newMarking.Duration = TimeSpan.FromSeconds(5);
            videoEdit.addMarking(newMarking);

            // The timeline is resized before addMarking places the new Border, so the Border's
            // position matches the grown total.
            this.gridTimeLine.Width = videoEdit.TotalDuration.TotalSeconds * zoom * oneSec;
            tickSmall.Maximum = tickLarge.Maximum = videoEdit.TotalDuration.TotalMilliseconds;

            addMarking(newMarking);
            videoEdit.updateMarkingProp(false);
            redrawTimeLine();

            return true;
        }
        /// <summary>
        /// Creates a marking's timeline Border: orange, positioned and sized from StartPos and
        /// Duration at the current zoom, with a click handler that seeks and a right-aligned 16 px
        /// thumb for resizing. The Border is stored on the marking so redraws and removal can find
        /// it.
        /// </summary>
        private void addMarking(VideoMarking marking)
        {
            double left = marking.StartPos.TotalSeconds * zoom * oneSec;
            Border bdr1 = new Border();
            Canvas.SetLeft(bdr1, left);
            Canvas.SetTop(bdr1, 1);
            bdr1.Width = marking.Duration.TotalSeconds * zoom * oneSec;
            bdr1.Height = canvasTimeLine.ActualHeight - 2;
            bdr1.Background = Brushes.DarkOrange;
            bdr1.Tag = marking;
            bdr1.MouseLeftButtonDown += new MouseButtonEventHandler(Border_MouseLeftButtonDown);

            Thumb tmb1 = new Thumb();
            tmb1.Cursor = Cursors.SizeWE;
            tmb1.Tag = "Mark";
            tmb1.Width = 16;
            tmb1.VerticalAlignment = VerticalAlignment.Center;
            tmb1.HorizontalAlignment = HorizontalAlignment.Right;
            tmb1.Style = (Style)this.FindResource("ThumbStyleRight");
            tmb1.DragDelta += new DragDeltaEventHandler(onDragDeltaM);
            tmb1.DragStarted += new DragStartedEventHandler(onDragStartedM);
            tmb1.DragCompleted += new DragCompletedEventHandler(onDragCompletedM);
            bdr1.Child = tmb1;

            this.canvasTimeLine.Children.Add(bdr1);
            marking.Border = bdr1;
        }
        /// <summary>
        /// Lays the timeline out again from the model: its width, the thumb (unless it is being
        /// dragged), every marking's Border, and stpMarkingLen aligned with the current marking's
        /// Border.
        /// </summary>
        private void redrawTimeLine()
        {
            this.gridTimeLine.Width = videoEdit.TotalDuration.TotalSeconds * zoom * oneSec;
            if (!thumbDragged)
            {
                double x = this.videoEdit.TotalCurrentPos.TotalSeconds * zoom * oneSec;
                Canvas.SetLeft(thumbPos, x - thumbPos.ActualWidth / 2);
            }
            foreach(VideoMarking m in videoEdit.ListVideoMarking)
            {
                Border bdr = m.Border;
                double x = m.StartPos.TotalSeconds * zoom * oneSec;
                Canvas.SetLeft(bdr, x);
                bdr.Width = m.Duration.TotalSeconds * zoom * oneSec;
            }
            if (videoEdit.CurrentMarking != null)
            {
                Canvas.SetLeft(stpMarkingLen, Canvas.GetLeft(videoEdit.CurrentMarking.Border));
            }
        }
        /// <summary>
        /// Detaches the click handler and removes the Border. Removing with a new delegate instance
        /// works because delegates compare by target and method.
        /// </summary>
        private void removeMarking(VideoMarking marking)
        {
            Border bdr = marking.Border;
            bdr.MouseLeftButtonDown -= new MouseButtonEventHandler(Border_MouseLeftButtonDown);
            this.canvasTimeLine.Children.Remove(bdr);
        }
        /// <summary>
        /// Clicking a marking's Border pauses playback and seeks to the clicked point, mapping x
        /// over canvasTimeLine's width to timeline time and then to a video position.
        /// </summary>
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (videoEdit.State == VideoEdit.MediaplayerState.playing)
            {
                doPause();
            }
            Point p = e.GetPosition(canvasTimeLine);
            double msec = videoEdit.TotalDuration.TotalMilliseconds * p.X / canvasTimeLine.ActualWidth;

            videoEdit.TotalCurrentPos = TimeSpan.FromMilliseconds(msec);
            videoEdit.updateVideoPosFromCurretPos();
            videoEdit.MediaPlayer.Position = videoEdit.VideoCurrentPos;
            Canvas.SetLeft(thumbPos, p.X - thumbPos.ActualWidth / 2);
        }

        /// <summary>
        /// Zoom factors indexed by the slider value. Each factor doubles the one before it: index 8
        /// gives 1.0 and index 10 gives 4.0.
        /// </summary>
        private static double[] rate = new double[]{
            256.0/65536,
            256.0/32768,
            256.0/16384,
            256.0/8192,
            256.0/4096,
            256.0/2048,
            256.0/1024,
            256.0/512,
            256.0/256,
            256.0/128,
            256.0/64
        };
        /// <summary>
        /// Spacing of the large ticks in milliseconds for each zoom index, used together with rate.
        /// </summary>
        private static int[] tickL = new int[]{
            60000
            ,30000
            ,30000
            ,10000
            ,10000
            ,5000
            ,5000
            ,1000
            ,1000
            ,1000
            ,1000
        };
        /// <summary>
        /// Spacing of the small ticks in milliseconds for each zoom index.
        /// </summary>
        private static int[] tickS = new int[]{
            10000
            ,5000
            ,5000
            ,2000
            ,2000
            ,1000
            ,1000
            ,200
            ,200
            ,100
            ,100
        };
        /// <summary>
        /// Ignored until opened has run. The slider value is truncated to an index into rate, tickL
        /// and tickS, which all have 11 entries.
        /// </summary>
        private void Slider_ValueChanged(Object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (init == false) return;
            int i = (int)(sender as Slider).Value;
            this.zoom = rate[i];
            this.tickLarge.TickFrequency = (double)tickL[i];
            this.tickSmall.TickFrequency = (double)tickS[i];
            this.redrawTimeLine();
        }
        #endregion

        /// <summary>
        /// Saves the bounds only in the normal state. When maximized, only the flag is saved,
        /// keeping the last normal bounds; a minimized window saves nothing.
        /// </summary>
        private void storePosition()
        {
            if (this.WindowState == WindowState.Normal)
            {
                Settings.Default.VideoEdit_Left = Left;
                Settings.Default.VideoEdit_Top = Top;
                Settings.Default.VideoEdit_Width = Width;
                Settings.Default.VideoEdit_Height = Height;
                Settings.Default.VideoEdit_Maximized = false;
                Settings.Default.Save();
            }
            else if (this.WindowState == WindowState.Maximized)
            {
                Settings.Default.VideoEdit_Maximized = true;
                Settings.Default.Save();
            }
        }
        /// <summary>
        /// Restores a maximized window, or the saved bounds when they fit wholly on one screen, and
        /// otherwise centres on the owner. Saved values are in device-independent units and are
        /// scaled by the owner's DPI for comparison with screen bounds in pixels: at 150% scaling,
        /// Left 100 becomes 150.
        /// </summary>
        private void restorePosition()
        {
            if (Settings.Default.VideoEdit_Maximized)
            {
                this.WindowState = WindowState.Maximized;
                this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else if (Settings.Default.VideoEdit_Width != 0)
            {
                this.WindowStartupLocation = WindowStartupLocation.Manual;
                PresentationSource source = PresentationSource.FromVisual(this.Owner);
                double sysDpiXRatio = 1.0;
                double sysDpiYRatio = 1.0;
                if (source != null)
                {
                    sysDpiXRatio = source.CompositionTarget.TransformToDevice.M11;
                    sysDpiYRatio = source.CompositionTarget.TransformToDevice.M22;
                }
                Drawing.Rectangle rect1 = new Drawing.Rectangle(
                    (int)((double)Settings.Default.VideoEdit_Left * sysDpiXRatio),
                    (int)((double)Settings.Default.VideoEdit_Top * sysDpiYRatio),
                    (int)((double)Settings.Default.VideoEdit_Width * sysDpiXRatio),
                    (int)((double)Settings.Default.VideoEdit_Height * sysDpiYRatio));
                bool frignt = false;
                foreach (System.Windows.Forms.Screen r in System.Windows.Forms.Screen.AllScreens)
                {
                    if (r.Bounds.Contains(rect1))
                    {
                        frignt = true;
                        break;
                    }
                }
                if (frignt)
                {
                    Left = Settings.Default.VideoEdit_Left;
                    Top = Settings.Default.VideoEdit_Top;
                    Width = Settings.Default.VideoEdit_Width;
                    Height = Settings.Default.VideoEdit_Height;
                }
                else
                {
                    this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
            }
            else
            {
                this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }

        #region Work Directory Utility
        /// <summary>
        /// Creates the temp folder, and the store folder only if that worked, turning the first
        /// failure into a message for the caller. A folder that already exists is not an error.
        /// </summary>
        private static bool createDirectories(ref string message)
        {
            bool rc = true;
            try { Directory.CreateDirectory(Properties.Settings.Default.SettingVideoTemp); }
            catch (Exception e)
            {

                if (e is System.Security.SecurityException || e is System.UnauthorizedAccessException)
                {
                    message = Properties.Resources.MessageVideoDownloadError1;
                }
                else if (e is System.IO.PathTooLongException)
                {
                    message = Properties.Resources.MessageVideoDownloadError2;
                }
                else if (Win32.IsDiskFull(e))
                {
                    message = Properties.Resources.MessageVideoDownloadError7;
                }
                else
                {
                    message = Properties.Resources.MessageVideoDownloadError3;
                }
                rc = false;
            }

            if (rc == true)
            {
                try { Directory.CreateDirectory(Properties.Settings.Default.SettingVideoStore); }
                catch (Exception e)
                {

                    if (e is System.Security.SecurityException || e is System.UnauthorizedAccessException)
                    {
                        message = Properties.Resources.MessageVideoDownloadError1;
                    }
                    else if (e is System.IO.PathTooLongException)
                    {
                        message = Properties.Resources.MessageVideoDownloadError2;
                    }
                    else if (Win32.IsDiskFull(e))
                    {
                        message = Properties.Resources.MessageVideoDownloadError7;
                    }
                    else
                    {
                        message = Properties.Resources.MessageVideoDownloadError3;
                    }
                    rc = false;
                }
            }
            return rc;
        }

        /// <summary>
        /// Empties a folder but keeps the folder itself; files or subfolders that cannot be deleted
        /// are skipped.
        /// </summary>
        private void deleteFiles(string folder)
        {
            DirectoryInfo dir = new DirectoryInfo(folder);
            foreach (FileInfo file in dir.GetFiles())
            {
                try { file.Delete(); }
                catch (Exception)
                {
                }
            }
            foreach (DirectoryInfo d in dir.GetDirectories())
            {
                try { d.Delete(true); }
                catch (Exception)
                {
                }
            }
        }
        #endregion

        /// <summary>
        /// Zoom buttons tagged "+" or "-" move the slider by SmallChange and ignore any step that
        /// would leave its range.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string s = (string)(sender as Button).Tag;
            if (s == "+")
            {
                double x = this.sliderScale.Value + this.sliderScale.SmallChange;
                if (x <= this.sliderScale.Maximum)
                {
                    this.sliderScale.Value = x;
                }
            }
            else if (s == "-")
            {
                double x = this.sliderScale.Value - this.sliderScale.SmallChange;
                if (x >= this.sliderScale.Minimum)
                {
                    this.sliderScale.Value = x;
                }
            }
        }
    }

    /// <summary>
    /// Shows a marking's Duration as whole seconds, the items of MarkingLenList, and turns a chosen
    /// length back into the Duration, which ComboBox_SelectionChanged then applies. A cleared
    /// selection leaves the Duration as it is.
    /// </summary>
    public class MarkingLenConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Truncates to whole seconds, so 5.9 s shows as 5; anything that is not a TimeSpan gives
        /// null.
        /// </summary>
        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is TimeSpan)
            {
                return (int)((TimeSpan)value).TotalSeconds;
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            // Only an int becomes a TimeSpan; any other value leaves the source untouched.
            if (value is int)
            {
                return TimeSpan.FromSeconds((int)value);
            }
            return System.Windows.Data.Binding.DoNothing;
        }
    }
}
