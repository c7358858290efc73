/*
 * Runs one dialog that edits a working object for a step, a clip, a manual cover, or a whole
 * manual with its steps, and writes the results back to the originals only in OK_Click. Each
 * constructor builds new working objects from its input: DataContextStep, and for manuals manual0
 * and the steps array. Clipboard paste, screen capture, drag and drop, file selection, video
 * recording and the edit windows all change those working objects. Videos that a change or a
 * cancel leaves unreferenced are gathered in unusedVideoSet and passed to the view model's
 * handleRemovedVideos before closing. Capture and recording results come back through callbacks
 * registered on the owning MainWindow, and the window's size and position are saved on closing and
 * restored on opening.
 */
using H.NotifyIcon;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using QuadaNor.Properties;
using System.IO;
using QuadaNor.Model;
using QuadaNor.ViewModel;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Windows.Threading;
using QuadaNorLib;
using static QuadaNor.VideoState;

namespace QuadaNor.Dialog
{
    public partial class StepDetailDialog : GoogleAnalyticsWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// step is the original step or clip that OK_Click writes back into; step0 backs
        /// DataContextStep, the working object the XAML binds to.
        /// </summary>
        private IxranexStep step, step0;
        /// <summary>
        /// The manual's own Steps collection. OK_Click writes steps[ii] back into stepCols[ii] by
        /// position, so its count and order must not change while the dialog is open.
        /// </summary>
        private StepCollection stepCols;
        /// <summary>
        /// Working steps built one-to-one from stepCols in the edit-all constructor; btnPrev_Click
        /// and btnNext_Click switch DataContextStep between them.
        /// </summary>
        private IxranexStep[] steps;
        /// <summary>
        /// manual is the original manual; manual0 is its working object. In manual mode
        /// DataContextStep is manual0 itself, so the shared media handlers change manual0 directly.
        /// </summary>
        private IxranexManual manual, manual0;
        /// <summary>
        /// isCollection is set only by the edit-all constructor and isManual only by the manual
        /// constructor; both false means a single step or clip. OK_Click and Cancel_Click test them
        /// in that order.
        /// </summary>
        private bool isCollection, isManual;
        /// <summary>
        /// Position in steps that is shown; any negative value shows the cover (manual0). Pressing
        /// Prev at index 0 gives -1, which shows the cover.
        /// </summary>
        private int index;
        /// <summary>
        /// Videos this dialog has detached from a step or manual, collected by OK_Click,
        /// Cancel_Click and VideoFileEdit and handed to vm.handleRemovedVideos.
        /// </summary>
        private HashSet<IxranexVideo> unusedVideoSet = new HashSet<IxranexVideo>();
        /// <summary>
        /// Chooses between the Create labels and the default Update labels in the constructors.
        /// </summary>
        public enum DetailType { Update, Create };

        /// <summary>
        /// Taken from the "myMainViewModel" resource in every constructor; used for capture, rooms,
        /// messages and video checks.
        /// </summary>
        private MainViewModel vm;
        /// <summary>
        /// The owner cast to MainWindow; null when the owner is another window type, in which case
        /// no image capture callback is registered.
        /// </summary>
        private MainWindow mw;
        /// <summary>
        /// Buttons that setUiInterraction switches on and off while a recording runs; a button left
        /// out of this array stays clickable during recording.
        /// </summary>
        private Button[] buttons;
        /// <summary>
        /// Original foreground of the record button text, captured in Window_Loaded so the
        /// recording cases can restore it after the orange recording colour.
        /// </summary>
        private Brush orgBrush;
        private BitmapImage IconVideoStart = null;
        private BitmapImage IconVideoStop = null;
        /// <summary>
        /// Current recording phase, set by videoCaptureInf and read by BtnVideo_Click to decide
        /// whether the record button starts, stops or cancels.
        /// </summary>
        private VideoState videoCaptureState;

        /// <summary>INotifyPropertyChanged - https://msdn.microsoft.com/ja-jp/library/ms743695(v=vs.110).aspx </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property name, so DataContextStep's setter raises
        /// a change for "DataContextStep" and the bindings reread the new working object.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName]String propertyName = "")
        {
            // No subscribers means nothing to raise.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// The working object the XAML binds to. Switching it between steps or the cover is what
        /// changes the whole form's content.
        /// </summary>
        public IxranexStep DataContextStep
        {
            get { return step0; }
            set
            {
                // Only a different value is stored and announced; assigning the object already
                // shown raises nothing.
                if (value != step0)
                {
                    step0 = value;
                    NotifyPropertyChanged();
                }
            }
        }
        

        // for edit step
        public StepDetailDialog(Window owner, IxranexStep _step, DetailType detail = DetailType.Update)
        {
            // Constructor for editing one step. InitializeComponent must run first because the
            // named controls below are created by it.
            InitializeComponent();
            
            Owner = owner;
            // vm is resolved from resources and mw is only non-null when the owner really is a
            // MainWindow.
            vm = FindResource("myMainViewModel") as MainViewModel;
            mw = Owner as MainWindow;
            // Registers the image capture callback on the main window and fills the buttons array;
            // the callback only fires later, after DataContextStep is set below.
            setupEditting();
            
            step = _step;
            // The form binds to a new IxranexStep built from the original, which is given
            // setManual(null); the original keeps its manual, which is read below for
            // Is_long_text.
            DataContextStep = new IxranexStep(step);
            DataContextStep.setManual(null);

            if (detail == DetailType.Create)
            {
                DialogTitle.Text = Properties.Resources.StepDetailTitleCreate;
                ButtonOk.Content = Properties.Resources.StepDetailButtonCreate;
                ScreenName = "CreateStep";
            }
            else
                ScreenName = "EditStep";
            // Edit is enabled only when the image is not the shared no-image object, and video
            // edit only when a video exists; every media change in this class re-evaluates this
            // pair.
            BtnEdit.IsEnabled = DataContextStep.Image != IxranexImage.getNoImage();
            BtnVEdit.IsEnabled = DataContextStep.Video != null;

            // Data of version 1.0 gets no URL or manual link buttons.
            if (DataContextStep.DtaVersion == Const.DtaVersion_1_0)
            {
                BtnUrlLink.Visibility = Visibility.Collapsed;
                BtnManualLink.Visibility = Visibility.Collapsed;
            }

            // Both text boxes take their long-text mode from the original step's manual, not from
            // the working step.
            title.IsLongText = description.IsLongText = _step.Manual.Is_long_text;

            // Runs after Owner is set because it reads the owner's DPI.
            restorePosition();
        }

        /// <summary>
        /// Registers a callback that receives each captured bitmap. Null means nothing was
        /// captured. A bitmap that IxranexImage reports as an error shows the disk-full message
        /// E078 or the I/O message E079; otherwise it replaces the working image and clears
        /// Marking, as every image replacement in this class does. In every non-null case the main
        /// window returns to lastWindowState and the edit buttons are re-evaluated.
        /// </summary>
        private void setupEditting()
        {
            if (mw != null)
                mw.setImageCaptureCallback(bmp =>
                    {
                        if (bmp == null)
                            return;
                        var img = new IxranexImage(bmp);
                        if (img.IsError())
                        {
                            if (img.IsDiskFullError())
                                vm.showCapturedDiskFullMessage("E078");
                            else
                                vm.showCapturedDiskIoErrMessage("E079");
                        }
                        else
                        {
                            DataContextStep.Image = img;
                            DataContextStep.Marking = null;
                        }
                        // Puts the main window back into the state recorded in lastWindowState.
                        mw.WindowState = mw.lastWindowState;
                        BtnEdit.IsEnabled = DataContextStep.Image != IxranexImage.getNoImage();
                        BtnVEdit.IsEnabled = DataContextStep.Video != null;
                    }
                );
            // The list setUiInterraction disables during recording; btnRecord is re-enabled on its
            // own once recording starts.
            buttons = new Button[] { CloseButton, btnClip, btnCapture, btnRecord, btnSelect, btnDelete,
                BtnEdit, BtnVEdit, BtnUrlLink, BtnManualLink, BtnTag, ButtonOk, btnCancel };
        }

        /// <summary>
        /// Called from Window_Closed so that later captures no longer write into this closed
        /// dialog.
        /// </summary>
        private void resetEditting()
        {
            if (mw != null)
                mw.setImageCaptureCallback(null);
        }

        /// <summary>
        /// Three cases: a saved maximized flag maximizes the window; a nonzero saved width restores
        /// the saved bounds if they fit; anything else, including a width of 0 because nothing was
        /// saved yet, centres the dialog on its owner.
        /// </summary>
        private void restorePosition()
        {
            if (Settings.Default.StepDetail_Maximized)
            {
                WindowState = WindowState.Maximized;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else if (Settings.Default.StepDetail_Width != 0)
            {
                // Without a presentation source for the owner, the factors stay 1 and the DIP
                // values are used as pixels.
                var source = PresentationSource.FromVisual(Owner);
                double dpiFactorX = 1, dpiFactorY = 1;
                if (source != null)
                {
                    // M11 and M22 are the horizontal and vertical DIP-to-pixel scales; at 150%
                    // both are 1.5.
                    dpiFactorX = source.CompositionTarget.TransformToDevice.M11;
                    dpiFactorY = source.CompositionTarget.TransformToDevice.M22;
                }
                // Converts the saved DIP bounds to device pixels to match WinForms screen bounds.
                // At 150%, Left 100 and Width 800 become 150 and 1200 pixels.
                var safeBound = new System.Drawing.Rectangle((int)(Settings.Default.StepDetail_Left * dpiFactorX),
                    (int)(Settings.Default.StepDetail_Top * dpiFactorY),
                    (int)(Settings.Default.StepDetail_Width * dpiFactorX),
                    (int)(Settings.Default.StepDetail_Height * dpiFactorY));

                var screens = System.Windows.Forms.Screen.AllScreens;
                var isSafeRect = false;
                // Contains requires the whole rectangle inside a single screen, so saved bounds
                // that span two monitors or lie on a removed monitor fall back to centring.
                foreach (var s in screens)
                    if (s.Bounds.Contains(safeBound))
                    {
                        isSafeRect = true;
                        break;
                    }

                if (isSafeRect)
                {
                    // The stored DIP values are applied directly; the pixel conversion was only
                    // for the screen test.
                    Left = Settings.Default.StepDetail_Left;
                    Top = Settings.Default.StepDetail_Top;
                    Width = Settings.Default.StepDetail_Width;
                    Height = Settings.Default.StepDetail_Height;
                }
                else
                    WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        // for create clip or edit clip
        public StepDetailDialog(Window owner, IxranexClip _clip, DetailType detail = DetailType.Update)
        {
            // Constructor for creating or editing a clip. It matches the step constructor except
            // for the clip titles, and it leaves the long-text mode of the text boxes unset.
            InitializeComponent();

            Owner = owner;
            vm = FindResource("myMainViewModel") as MainViewModel;
            mw = Owner as MainWindow;
            setupEditting();

            step = _clip;
            // The clip is edited through a new IxranexStep built from it, and OK_Click writes back
            // into the clip through the step field.
            DataContextStep = new IxranexStep(step);
            DataContextStep.setManual(null);

            // The clip title is set first and replaced by the Create title when creating.
            DialogTitle.Text = Properties.Resources.StepDetailTitleClip;
            if (detail == DetailType.Create)
            {
                DialogTitle.Text = Properties.Resources.StepDetailTitleClipCreate;
                ButtonOk.Content = Properties.Resources.StepDetailButtonCreate;
                ScreenName = "CreateClip";
            }
            else
                ScreenName = "EditClip";
            BtnEdit.IsEnabled = DataContextStep.Image != IxranexImage.getNoImage();
            BtnVEdit.IsEnabled = DataContextStep.Video != null;

            if (DataContextStep.DtaVersion == Const.DtaVersion_1_0)
            {
                BtnUrlLink.Visibility = Visibility.Collapsed;
                BtnManualLink.Visibility = Visibility.Collapsed;
            }

            restorePosition();
        }

        // for create manual or edit manual
        public StepDetailDialog(Window owner, IxranexManual _manual, DetailType detail = DetailType.Update)
        {
            // Constructor for creating or editing a manual cover alone; isManual routes OK_Click
            // and Cancel_Click to the manual branch.
            InitializeComponent();
            
            Owner = owner;
            vm = FindResource("myMainViewModel") as MainViewModel;
            mw = Owner as MainWindow;
            setupEditting();

            isManual = true;
            manual = _manual;
            // The cover is edited through DataContextStep, which is why the shared handlers also
            // work on a IxranexManual.
            DataContextStep = manual0 = new IxranexManual(_manual);

            DialogTitle.Text = Properties.Resources.StepDetailTitleManual;
            title.Watermark = Properties.Resources.ManualDetailWaterMarkTitle;
            // For version 1.0 manuals the options panel, search tags and link buttons are hidden;
            // otherwise the room combo is filled, and selecting the manual's room fills the
            // category combo through roomCombo_SelectionChanged.
            if (manual0.DtaVersion == Const.DtaVersion_1_0)
            {
                pnlManualOpt.Visibility = System.Windows.Visibility.Collapsed;
                panelSearchTag.Visibility = Visibility.Collapsed;
                BtnUrlLink.Visibility = Visibility.Collapsed;
                BtnManualLink.Visibility = Visibility.Collapsed;
            }
            else
            {
                pnlManualOpt.Visibility = System.Windows.Visibility.Visible;
                panelSearchTag.Visibility = Visibility.Visible;
                setupRoomCombo(vm._rooms, manual0.RoomId);
            }

            if (detail == DetailType.Create)
            {
                DialogTitle.Text = Properties.Resources.StepDetailTitleManualCreate;
                ButtonOk.Content = Properties.Resources.StepDetailButtonCreate;
                ScreenName = "CreateCover";
            }
            else
                ScreenName = "EditCover";
            // Same edit-button rule as for steps, applied to the cover's image and video.
            BtnEdit.IsEnabled = DataContextStep.Image != IxranexImage.getNoImage();
            BtnVEdit.IsEnabled = DataContextStep.Video != null;

            // Long-text mode comes from the original manual.
            title.IsLongText = description.IsLongText = _manual.Is_long_text;

            restorePosition();
        }

        // for edit all
        public StepDetailDialog(Window owner, IxranexManual _manual, int idx)
        {
            // Constructor for editing a manual and all its steps with Prev and Next; idx picks the
            // step shown first, and a negative idx starts on the cover.
            InitializeComponent();

            Owner = owner;
            vm = FindResource("myMainViewModel") as MainViewModel;
            mw = Owner as MainWindow;
            setupEditting();

            // manual0 is always built here, but it is the bound object only while index is
            // negative.
            isCollection = true;
            manual = _manual;
            manual0 = new IxranexManual(_manual);

            stepCols = manual.Steps;
            index = idx;
            // One working step per stored step, in the same order, so OK_Click can pair them by
            // position.
            steps = new IxranexStep[stepCols.Count];
            for (var ii = 0; ii < stepCols.Count; ii++)
            {
                steps[ii] = new IxranexStep(stepCols[ii]);
                steps[ii].setManual(null);
            }

            // Both navigation buttons start visible; setupButtonsAndTitle then hides the ones that
            // do not apply to the current index.
            btnPrev.Visibility = System.Windows.Visibility.Visible;
            btnNext.Visibility = System.Windows.Visibility.Visible;
            if (index >= 0)
                DataContextStep = steps[index];
            else
                DataContextStep = manual0;

            ScreenName = "EditManual";
            // Sets title, watermark, navigation buttons, option panels and, for the cover, the
            // room combo.
            setupButtonsAndTitle();

            // Long-text mode comes from the original manual for every page of the collection.
            title.IsLongText = description.IsLongText = _manual.Is_long_text;

            restorePosition();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The record text's original brush and the start and stop icons are read once the
            // visual tree exists; the recording cases in videoCaptureInf depend on them.
            orgBrush = txtBtnRecord.Foreground;
            IconVideoStart = FindResource("IconVideoStart") as BitmapImage;
            IconVideoStop = FindResource("IconVideoStop") as BitmapImage;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Bounds are saved only from the normal state. Maximized saves just the flag, leaving
            // the previous normal bounds in settings, and a minimized window saves nothing.
            if (WindowState == WindowState.Normal)
            {
                Settings.Default.StepDetail_Left = Left;
                Settings.Default.StepDetail_Top = Top;
                Settings.Default.StepDetail_Width = Width;
                Settings.Default.StepDetail_Height = Height;
                Settings.Default.StepDetail_Maximized = false;
                Settings.Default.Save();
            }
            else if (WindowState == WindowState.Maximized)
            {
                Settings.Default.StepDetail_Maximized = true;
                Settings.Default.Save();
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Unregisters the image capture callback from the main window.
            resetEditting();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Edit-all mode. The room and category combos are not bound, so their values reach
            // manual0 only here or in btnNext_Click, and only while the cover is the shown object.
            if (isCollection)
            {
                if (DataContextStep.DtaVersion != Const.DtaVersion_1_0 && DataContextStep is IxranexManual)
                {
                    manual0.RoomId = ((IxranexRoom)roomCombo.SelectedItem).Id;
                    // Index 0 of the category combo is IxranexCategory.NoCategory, which is stored
                    // as a null Category.
                    manual0.Category = categoryCombo.SelectedIndex == 0 ? null : (IxranexCategory)categoryCombo.SelectedItem;
                }

                // Title, text, image and marking are copied back for every data version; the
                // remaining fields only for versions other than 1.0.
                manual.Title = manual0.Title;
                manual.Text = manual0.Text;
                manual.Image = manual0.Image;
                manual.Marking = manual0.Marking;

                if (manual0.DtaVersion != Const.DtaVersion_1_0)
                {
                    // A replaced video is queued as unused: original video A with working video B
                    // queues A; an unchanged A queues nothing.
                    if (manual.Video != null && manual.Video != manual0.Video &&
                        !unusedVideoSet.Contains(manual.Video))
                        unusedVideoSet.Add(manual.Video);

                    manual.Video = manual0.Video;
                    manual.Audio = manual0.Audio;
                    manual.Links = manual0.Links;
                    manual.Tag = manual0.Tag;

                    manual.Category = manual0.Category;

                    // setRoomCount(-1) is called while the manual still has the old RoomId and
                    // setRoomCount(1) after the new one is set, then vm is told about the new
                    // room.
                    if (manual.RoomId != manual0.RoomId)
                    {
                        vm.setRoomCount(manual, -1);
                        manual.RoomId = manual0.RoomId;
                        vm.setRoomCount(manual, 1);

                        vm.RoomChange(manual.RoomId);
                    }
                }

                // Each working step is written into the stored step at the same position, using
                // the stored step's own data version to decide whether media, links and tag are
                // copied.
                for (var ii = 0; ii < steps.Length; ii++)
                {
                    var cur = stepCols[ii];
                    var stp = steps[ii];

                    cur.Title = stp.Title;
                    cur.Text = stp.Text;
                    cur.Image = stp.Image;
                    cur.Marking = stp.Marking;

                    if (cur.DtaVersion != Const.DtaVersion_1_0)
                    {
                        if (cur.Video != null && cur.Video != stp.Video &&
                            !unusedVideoSet.Contains(cur.Video))
                            unusedVideoSet.Add(cur.Video);

                        cur.Video = stp.Video;
                        cur.Audio = stp.Audio;
                        cur.Links = stp.Links;
                        cur.Tag = stp.Tag;
                    }
                }
            }
            else if (isManual)
            {
                // look at the roomCombo
                if (manual0.DtaVersion != Const.DtaVersion_1_0)
                {
                    // Same combo read as in edit-all mode, but here the manual is always the shown
                    // object.
                    manual0.RoomId = ((IxranexRoom)roomCombo.SelectedItem).Id;
                    manual0.Category = categoryCombo.SelectedIndex == 0 ? null : (IxranexCategory)categoryCombo.SelectedItem;
                }

                // Core fields are copied back for every version.
                manual.Title = manual0.Title;
                manual.Text = manual0.Text;
                manual.Image = manual0.Image;
                manual.Marking = manual0.Marking;
                
                if (manual.DtaVersion != Const.DtaVersion_1_0)
                {
                    // The original's video is queued as unused when the working manual ends with a
                    // different or no video.
                    if (manual.Video != null && manual.Video != manual0.Video &&
                        !unusedVideoSet.Contains(manual.Video))
                        unusedVideoSet.Add(manual.Video);

                    manual.Video = manual0.Video;
                    manual.Audio = manual0.Audio;
                    manual.Links = manual0.Links;
                    manual.Tag = manual0.Tag;

                    manual.Category = manual0.Category;

                    if (manual.RoomId != manual0.RoomId)
                    {
                        // For a manual whose Id is 0 or negative, room counts are left alone;
                        // RoomId and RoomChange are still applied.
                        if (manual.Id > 0)
                            vm.setRoomCount(manual, -1);

                        manual.RoomId = manual0.RoomId;

                        if (manual.Id > 0)
                            vm.setRoomCount(manual, 1);

                        vm.RoomChange(manual.RoomId);
                    }
                }
            }
            else
            {
                // Single step or clip: the working object's fields are copied into the original.
                step.Title = DataContextStep.Title;
                step.Text = DataContextStep.Text;
                step.Image = DataContextStep.Image;
                step.Marking = DataContextStep.Marking;

                if (step.DtaVersion != Const.DtaVersion_1_0)
                {
                    // Same rule as for manuals: the original's replaced or removed video is queued
                    // as unused.
                    if (step.Video != null && step.Video != DataContextStep.Video &&
                        !unusedVideoSet.Contains(step.Video))
                        unusedVideoSet.Add(step.Video);

                    step.Video = DataContextStep.Video;
                    step.Audio = DataContextStep.Audio;
                    step.Links = DataContextStep.Links;
                    step.Tag = DataContextStep.Tag;
                }
            }

            // Sends the OK event under the screen name chosen in the constructor.
            GaSendEvent(ScreenName, "OK");

            // Runs even when no video was queued, passing an empty set.
            vm.handleRemovedVideos(unusedVideoSet);

            // DialogResult true is what callers of ShowDialog see as a confirmed edit.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel sets no DialogResult. It queues the videos the working objects gained but the
            // originals do not hold, so a recording or file added during the session is handed
            // over as unused.
            GaSendEvent(ScreenName, "Cancel");

            if (isCollection)
            {
                if (manual0.DtaVersion != Const.DtaVersion_1_0)
                {
                    // Working cover video B that differs from the original's A is queued; A stays
                    // with the manual.
                    if (manual0.Video != null && manual.Video != manual0.Video && !unusedVideoSet.Contains(manual0.Video))
                        unusedVideoSet.Add(manual0.Video);
                }

                // The same test per step: a working step's new video that the stored step does not
                // share is queued.
                for (var ii = 0; ii < steps.Length; ii++)
                {
                    var cur = stepCols[ii];
                    var stp = steps[ii];

                    // video movies occupy the disk spaces so we delete unused movies
                    if (stp.DtaVersion != Const.DtaVersion_1_0)
                    {
                        if (stp.Video != null && cur.Video != stp.Video && !unusedVideoSet.Contains(stp.Video))
                            unusedVideoSet.Add(stp.Video);
                    }
                }
            }
            else if (isManual)
            {
                // Manual mode applies the same cover test as edit-all mode.
                if (manual0.DtaVersion != Const.DtaVersion_1_0)
                {
                    if (manual0.Video != null && manual.Video != manual0.Video && 
                        !unusedVideoSet.Contains(manual0.Video))
                        unusedVideoSet.Add(manual0.Video);
                }
            }
            else
            {
                // video movies occupy the disk spaces so we delete unused movies
                if (DataContextStep.DtaVersion != Const.DtaVersion_1_0)
                {
                    // For a step or clip, a video added in the dialog is queued, and the
                    // original's video is kept.
                    if (DataContextStep.Video != null && step.Video != DataContextStep.Video &&
                        !unusedVideoSet.Contains(DataContextStep.Video))
                        unusedVideoSet.Add(DataContextStep.Video);
                }
            }

            // The queued videos go to the view model before the window closes.
            vm.handleRemovedVideos(unusedVideoSet);

            Close();
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            // Lets the custom title area move the window.
            DragMove();
        }

        /// <summary>
        /// The four helpers report whether the resulting size stays positive. Height 300 with
        /// VerticalChange -350 gives 300 + (-350) = -50 for the plus case, so it is refused.
        /// </summary>
        private bool canResizeVerticalPlus(DragDeltaEventArgs e)
        {
            return (Height + e.VerticalChange > 0) ? true : false;
        }

        private bool canResizeVerticalMinus(DragDeltaEventArgs e)
        {
            return (Height - e.VerticalChange > 0) ? true : false;
        }

        private bool canResizeHorizontalPlus(DragDeltaEventArgs e)
        {
            return (Width + e.HorizontalChange > 0) ? true : false;
        }

        private bool canResizeHorizontalMinus(DragDeltaEventArgs e)
        {
            return (Width - e.HorizontalChange > 0) ? true : false;
        }

        /// <summary>
        /// Dragging the top edge down by 20 shrinks Height by 20 and moves Top down by 20, keeping
        /// the bottom edge in place; Height 500, Top 100 becomes 480 and 120.
        /// </summary>
        private void Top_DragDelta(object sender, DragDeltaEventArgs e)
        {
            var validVerticalChange = canResizeVerticalMinus(e);

            if (Height > MinHeight && validVerticalChange)
            {
                Height -= e.VerticalChange;
                Top += e.VerticalChange;
            }
        }

        /// <summary>
        /// The bottom edge only changes Height, since the top stays put.
        /// </summary>
        private void Btm_DragDelta(object sender, DragDeltaEventArgs e)
        {
            var validVerticalChange = canResizeVerticalPlus(e);

            if (Height > MinHeight && validVerticalChange)
            {
                Height += e.VerticalChange;
            }
        }

        /// <summary>
        /// The right edge only changes Width.
        /// </summary>
        private void Rgt_DragDelta(object sender, DragDeltaEventArgs e)
        {
            var validHorizontalChange = canResizeHorizontalPlus(e);

            if (Width > MinWidth && validHorizontalChange)
            {
                Width += e.HorizontalChange;
            }
        }

        /// <summary>
        /// The left edge moves Left by the same amount Width changes, keeping the right edge in
        /// place.
        /// </summary>
        private void Lft_DragDelta(object sender, DragDeltaEventArgs e)
        {
            var validHorizontalChange = canResizeHorizontalMinus(e);

            if (Width > MinWidth && validHorizontalChange)
            {
                Width -= e.HorizontalChange;
                Left += e.HorizontalChange;
            }
        }

        /// <summary>
        /// Corners apply the vertical and horizontal rules independently, so one axis can still
        /// move while the other is blocked.
        /// </summary>
        private void TopLeft_DragDelta(object sender, DragDeltaEventArgs e)
        {
            var validVerticalChange = canResizeVerticalMinus(e);

            if (Height > MinHeight && validVerticalChange)
            {
                Height -= e.VerticalChange;
                Top += e.VerticalChange;
            }

            var validHorizontalChange = canResizeHorizontalMinus(e);

            if (Width > MinWidth && validHorizontalChange)
            {
                Width -= e.HorizontalChange;
                Left += e.HorizontalChange;
            }
        }

        /// <summary>
        /// Top edge behaviour vertically, right edge behaviour horizontally.
        /// </summary>
        private void TopRight_DragDelta(object sender, DragDeltaEventArgs e)
        {
            var validVerticalChange = canResizeVerticalMinus(e);

            if (Height > MinHeight && validVerticalChange)
            {
                Height -= e.VerticalChange;
                Top += e.VerticalChange;
            }

            var validHorizontalChange = canResizeHorizontalPlus(e);

            if (Width > MinWidth && validHorizontalChange)
            {
                Width += e.HorizontalChange;
            }
        }

        /// <summary>
        /// Bottom edge behaviour vertically, left edge behaviour horizontally.
        /// </summary>
        private void BottomLeft_DragDelta(object sender, DragDeltaEventArgs e)
        {
            var validVerticalChange = canResizeVerticalPlus(e);

            if (Height > MinHeight && validVerticalChange)
            {
                Height += e.VerticalChange;
            }

            var validHorizontalChange = canResizeHorizontalMinus(e);

            if (Width > MinWidth && validHorizontalChange)
            {
                Width -= e.HorizontalChange;
                Left += e.HorizontalChange;
            }
        }

        /// <summary>
        /// Both axes grow with positive deltas, as for the bottom and right edges.
        /// </summary>
        private void BottomRight_DragDelta(object sender, DragDeltaEventArgs e)
        {
            var validVerticalChange = canResizeVerticalPlus(e);

            if (Height > MinHeight && validVerticalChange)
            {
                Height += e.VerticalChange;
            }

            var validHorizontalChange = canResizeHorizontalPlus(e);

            if (Width > MinWidth && validHorizontalChange)
            {
                Width += e.HorizontalChange;
            }
        }

        private void Image_DragEnter(object sender, DragEventArgs e)
        {
            // The adorner is told whether the dragged data is an image, audio or video, the three
            // kinds Image_Drop can take.
            DragDropData.CreateOverAdorner(e.OriginalSource as DependencyObject, sender as FrameworkElement,
                DragDropData.CheckDragDropDataForImage(e) ||
                DragDropData.CheckDragDropDataForAudio(e) ||
                DragDropData.CheckDragDropDataForVideo(e));
        }

        private void Image_DragLeave(object sender, DragEventArgs e)
        {
            // Removes the target adorner only if one was created.
            if (DragDropData._dragTargetAdorner != null)
                DragDropData.CleanUpTargetAdorner();
        }

        private void Image_DragOver(object sender, DragEventArgs e)
        {
            // Unsupported data is shown as not droppable.
            if (!DragDropData.CheckDragDropDataForImage(e) &&
                !DragDropData.CheckDragDropDataForAudio(e) &&
                !DragDropData.CheckDragDropDataForVideo(e))
                e.Effects = DragDropEffects.None;

            // The content adorner follows the pointer in screen coordinates, so the position is
            // converted from window coordinates first.
            Point dragPos = this.PointToScreen(e.GetPosition(this));
            if (DragDropData._dragContentAdorner != null)
                DragDropData._dragContentAdorner.SetScreenPosition(dragPos);

            e.Handled = true;
        }

        /// <summary>
        /// Handles one dropped file, classified by extension. is_success collects the outcome
        /// across the image, audio and video branches; when it stays false one message is chosen,
        /// checked in order: image, missing media player, movie too long, video, audio, anything
        /// else. A dropped .txt file matches no branch and gets FileSelectionError4.
        /// </summary>
        private void Image_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files != null)
                {
                    // Drops of several files are ignored apart from the cleanup at the end.
                    if (files.Length == 1)      // support only one file
                    {
                        GaSendEvent(ScreenName, "DropFile");

                        var fpath = files[0];

                        var fi = new FileInfo(fpath);
                        var fn = fi.Name;
                        var fex = fi.Extension;

                        var isImageFile = DragDropData.IsImageFileExtension(fex);
                        var isVideoFile = DragDropData.IsVideoFileExtension(fex);
                        var isAudioFile = DragDropData.IsAudioFileExtension(fex);

                        var isMovieLong = false;
                        var isMediaErr = false;

                        var is_success = false;

                        if (isImageFile)
                        {
                            BitmapSource source = null;

                            try
                            {
                                // A load failure is swallowed here and reported through the file
                                // error message below.
                                source = DragDropData.GetNoTransparentImage(fpath);
                                is_success = true;
                            }
                            catch { }

                            if (is_success)
                            {
                                // A disk error while creating the image shows its own message;
                                // is_success is already true, so the generic file error is not
                                // shown as well.
                                var timg = new IxranexImage(source);
                                if (timg.IsError())
                                {
                                    if (timg.IsDiskFullError())
                                        vm.showDiskFullMessage("E082", null);
                                    else
                                        vm.showDiskIoErrMessage("E083", null);
                                }
                                else
                                {
                                    DataContextStep.Image = timg;
                                    DataContextStep.Marking = null;
                                }
                            }
                        }

                        if (isAudioFile)
                        {
                            // Version 1.0 data cannot hold audio. E041 is shown and is_success set
                            // so that the generic error does not follow it.
                            if (DataContextStep.DtaVersion == Const.DtaVersion_1_0)     // v1
                            {
                                var dialog = new MessageDialog(this, Properties.Resources.MessageOldTypeData, "E041");
                                dialog.ShowDialog();
                                is_success = true;
                            }
                            else
                            {
                                IxranexAudio audio = null;
                                try
                                {
                                    // A constructor exception leaves is_success false, leading to
                                    // FileSelectionError3.
                                    audio = new IxranexAudio(fpath);

                                    is_success = true;
                                }
                                catch { }

                                if (is_success)
                                    DataContextStep.Audio = audio;
                            }
                        }

                        if (isVideoFile)
                        {
                            if (DataContextStep.DtaVersion == Const.DtaVersion_1_0)     // v1
                            {
                                var dialog = new MessageDialog(this, Properties.Resources.MessageOldTypeData, "E041");
                                dialog.ShowDialog();
                                is_success = true;
                            }
                            else
                            {
                                IxranexVideo video = null;
                                BitmapSource image = null;
                                // The wait cursor covers the media check; the catch swallows every
                                // exception, so the previous cursor is always restored.
                                var prev_cursor = Cursor;

                                Cursor = Cursors.Wait;

                                try
                                {
                                    // A missing media player sets isMediaErr; a file that is too
                                    // short, fails to open or has no video stream sets no flag and
                                    // falls through to FileSelectionError2; CheckVideoFile failing
                                    // sets isMovieLong.
                                    var fc = new MultiMediaFileChecker(fpath);
                                    if (fc.NoMediaPlayer)
                                        isMediaErr = fc.NoMediaPlayer;
                                    else if (!fc.IsTooShort && !fc.IsOpenErr && fc.HasVideo)
                                    {
                                        if (vm.CheckVideoFile(fc))
                                        {
                                            video = new IxranexVideo(fpath, fc);
                                            image = fc.ImageData;

                                            is_success = true;
                                        }
                                        else
                                            isMovieLong = true;

                                    }
                                }
                                catch { }

                                Cursor = prev_cursor;

                                if (is_success)
                                {
                                    // The video's still image, when present, replaces the step
                                    // image and gets a thumbnail.
                                    DataContextStep.Video = video;

                                    if (image != null)
                                    {
                                        DataContextStep.Image = new IxranexImage(image);
                                        DataContextStep.Marking = null;
                                        DataContextStep.Image.GenerateThumbnail();
                                    }
                                }
                            }
                        }

                        if (!is_success)
                        {
                            var meg = "";

                            if (isImageFile)
                                meg = string.Format(Properties.Resources.FileSelectionError1, fn);
                            else if (isMediaErr)
                                meg = Properties.Resources.FileSelectionError7;
                            else if (isMovieLong)
                            {
                                // The too-long message differs by whether the group has the movie
                                // option.
                                if (vm.Group.Has_movie_option)
                                    meg = string.Format(Properties.Resources.FileSelectionError5, fn);
                                else
                                    meg = string.Format(Properties.Resources.FileSelectionError6, fn);
                            }
                            else if (isVideoFile)
                                meg = string.Format(Properties.Resources.FileSelectionError2, fn);
                            else if (isAudioFile)
                                meg = string.Format(Properties.Resources.FileSelectionError3, fn);
                            else
                                meg = string.Format(Properties.Resources.FileSelectionError4, fn);

                            var dialog = new MessageDialog(this, meg, "E029");
                            dialog.ShowDialog();

                        }
                    }
                }
            }
            // Cleanup runs for every drop, handled or not.
            DragDropData.CleanUpData();
            e.Handled = true;
            // Re-evaluates the edit buttons after whatever the drop changed.
            BtnEdit.IsEnabled = DataContextStep.Image != IxranexImage.getNoImage();
            BtnVEdit.IsEnabled = DataContextStep.Video != null;
        }

        private void BtnClip_Click(object sender, RoutedEventArgs e)
        {
            // Pasted images are converted to Bgr32, which drops any alpha channel before the image
            // is stored.
            if (Clipboard.ContainsImage())
            {
                GaSendEvent(ScreenName, "PasteImageFromWindowsClipboard");

                var source = Clipboard.GetImage();
                var noTransparentSource = new FormatConvertedBitmap(source, PixelFormats.Bgr32, null, 0);
                DataContextStep.Image = new IxranexImage(noTransparentSource);
                DataContextStep.Marking = null;
            }
            else
            {
                // W012 tells the user the clipboard holds no image.
                var dialog = new MessageDialog(this, Properties.Resources.MessageNoClipboardData, "W012");
                dialog.ShowDialog();
            }

            BtnEdit.IsEnabled = DataContextStep.Image != IxranexImage.getNoImage();
            BtnVEdit.IsEnabled = DataContextStep.Video != null;
        }

        private void BtnCapture_Click(object sender, RoutedEventArgs e)
        {
            // With a view model the capture command runs, and its bitmap comes back through the
            // callback registered in setupEditting.
            if (vm != null)     // for new
            {
                GaSendEvent(ScreenName, "CaptureStart");
                vm.CaptureCommand.Execute(null);
            }
            else if (mw != null)
                mw.WindowState = WindowState.Minimized;
        }

        private void setUiInterraction(bool state)
        {
            // false shows the rectBlock overlay and makes every listed button ignore clicks; true
            // hides the overlay and restores them.
            rectBlock.Visibility = state ? Visibility.Hidden : Visibility.Visible;
            foreach (var button in buttons)
                button.IsHitTestVisible = state;
        }

        private void setVideoFile(string fn, BitmapSource image)
        {
            // Recorded files are wrapped with a null checker argument, unlike dropped or selected
            // files, which pass their MultiMediaFileChecker.
            var video = new IxranexVideo(fn, null);
            DataContextStep.Video = video;
            if (image != null)
            {
                DataContextStep.Image = new IxranexImage(image);
                DataContextStep.Marking = null;
                DataContextStep.Image.GenerateThumbnail();
            }

            BtnEdit.IsEnabled = DataContextStep.Image != IxranexImage.getNoImage();
            BtnVEdit.IsEnabled = DataContextStep.Video != null;
        }

        /// <summary>
        /// Callback for each phase of a video recording. Calls from other threads are sent
        /// synchronously to the UI thread and handled there. Each phase sets videoCaptureState; the
        /// error, cancel and finish phases also unregister the callback, restore the main window
        /// and record button, set isRecording false and return the state to None, which lets
        /// BtnVideo_Click start a new recording.
        /// </summary>
        private void videoCaptureInf(VideoState state, string fn = null, VideoCapture vc = null)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() =>
                {
                    videoCaptureInf(state, fn, vc);
                });
                return;
            }

            // Owner is used as a MainWindow throughout this method.
            var owner = Owner as MainWindow;
            videoCaptureState = state;

            switch (state)
            {
                // While the recording area is chosen, the dialog is blocked and the record overlay
                // is shown.
                case VideoAreaSelecting:
                    myTextRecoring.Text = Properties.Resources.VideoCaptureSelecting;
                    setUiInterraction(false);
                    rectBtnRecord.Visibility = Visibility.Visible;
                    owner.isRecording = true;
                    break;
                case VideoCaptureWaiting:
                    myTextRecoring.Text = Properties.Resources.VideoCaptureWaiting;
                    setUiInterraction(false);
                    rectBtnRecord.Visibility = Visibility.Visible;

                    // The waiting balloon is given this method as its callback, so its result
                    // arrives back here.
                    var balloon = new FancyBalloon3(videoCaptureInf, vm.PrintKey);
                    owner.IxranexIcon.ShowCustomBalloon(balloon, PopupAnimation.Slide, null);
                    owner.isRecording = true;
                    break;
                // Once recording runs, the record button becomes a stop button and is the only
                // listed button left clickable.
                case VideoCaptureStarted:
                    btnRecord.ToolTip = Properties.Resources.StepDetailButtonRecStopTooltip;
                    imgBtnRecord.Source = IconVideoStop;
                    txtBtnRecord.Text = Properties.Resources.StepDetailButtonRecStop;
                    txtBtnRecord.Foreground = Brushes.Orange;
                    setUiInterraction(false);
                    rectBtnRecord.Visibility = Visibility.Hidden;
                    myTextRecoring.Text = Properties.Resources.VideoCaptureRecording;
                    btnRecord.IsHitTestVisible = true;
                    owner.taskBarItemInfo.ProgressState = TaskbarItemProgressState.Indeterminate;
                    owner.isRecording = true;
                    break;
                // On an error the recording is reported as canceled in a balloon and E095 is
                // shown.
                case VideoCaptureError:
                    owner.setVideoCaptureCallBack(null);
                    Owner.WindowState = owner.lastWindowState;
                    btnRecord.ToolTip = Properties.Resources.StepDetailButtonRecordTooltip;
                    imgBtnRecord.Source = IconVideoStart;
                    txtBtnRecord.Text = Properties.Resources.StepDetailButtonRecord;
                    txtBtnRecord.Foreground = orgBrush;
                    setUiInterraction(true);
                    rectBtnRecord.Visibility = Visibility.Hidden;
                    owner.taskBarItemInfo.ProgressState = TaskbarItemProgressState.None;

                    var msg = Properties.Resources.MessageVideoRecordingCanceled;
                    var fname = "";
                    owner.showVideoCaptureBalloon(msg, fname);

                    var dialog = new MessageDialog(this, Properties.Resources.MessageFfmpegError, "E095");
                    dialog.ShowDialog();

                    owner.isRecording = false;
                    videoCaptureState = VideoState.None;
                    break;
                case VideoCaptureCanceled:
                    owner.setVideoCaptureCallBack(null);
                    Owner.WindowState = owner.lastWindowState;
                    btnRecord.ToolTip = Properties.Resources.StepDetailButtonRecordTooltip;
                    imgBtnRecord.Source = IconVideoStart;
                    txtBtnRecord.Text = Properties.Resources.StepDetailButtonRecord;
                    txtBtnRecord.Foreground = orgBrush;
                    setUiInterraction(true);
                    rectBtnRecord.Visibility = Visibility.Hidden;
                    owner.taskBarItemInfo.ProgressState = TaskbarItemProgressState.None;

                    // msg, fname, dialog, reason and vs are declared in earlier case sections; a
                    // switch block shares one scope, so later sections assign them without
                    // redeclaring.
                    msg = Properties.Resources.MessageVideoRecordingCanceled;
                    fname = "";
                    owner.showVideoCaptureBalloon(msg, fname);

                    owner.isRecording = false;
                    videoCaptureState = VideoState.None;
                    break;
                case VideoCaptureFinished:
                    owner.setVideoCaptureCallBack(null);
                    Owner.WindowState = owner.lastWindowState;
                    btnRecord.ToolTip = Properties.Resources.StepDetailButtonRecordTooltip;
                    imgBtnRecord.Source = IconVideoStart;
                    txtBtnRecord.Text = Properties.Resources.StepDetailButtonRecord;
                    txtBtnRecord.Foreground = orgBrush;
                    owner.taskBarItemInfo.ProgressState = TaskbarItemProgressState.None;
                    string reason;
                    BitmapSource vs;
                    // videoFileCheck returns the failure reason and a still image. On success the
                    // file is attached through setVideoFile; on failure the file is deleted,
                    // ignoring delete errors, and the reason is shown as E097.
                    if (owner.videoFileCheck(fn, out reason, out vs))
                    {
                        msg = Properties.Resources.MessageVideoRecordingFinished;

                        var fi = new FileInfo(fn);
                        fname = fi.Name;

                        owner.showVideoCaptureBalloon(msg, fname);

                        setUiInterraction(true);
                        rectBtnRecord.Visibility = Visibility.Hidden;

                        setVideoFile(fn, vs);
                    }
                    else
                    {
                        try
                        {
                            File.Delete(fn);
                        }
                        catch { }

                        msg = Properties.Resources.MessageVideoRecordingCanceled;
                        fname = "";
                        owner.showVideoCaptureBalloon(msg, fname);

                        setUiInterraction(true);
                        rectBtnRecord.Visibility = Visibility.Hidden;

                        dialog = new MessageDialog(this, reason, "E097");
                        dialog.ShowDialog();
                    }

                    owner.isRecording = false;
                    videoCaptureState = VideoState.None;

                    break;
                case VideoCaptureFinishedByTO:      // finshed by timeout
                    owner.setVideoCaptureCallBack(null);
                    Owner.WindowState = owner.lastWindowState;
                    btnRecord.ToolTip = Properties.Resources.StepDetailButtonRecordTooltip;
                    imgBtnRecord.Source = IconVideoStart;
                    txtBtnRecord.Text = Properties.Resources.StepDetailButtonRecord;
                    txtBtnRecord.Foreground = orgBrush;
                    owner.taskBarItemInfo.ProgressState = TaskbarItemProgressState.None;

                    // A timeout finish behaves like a normal finish, but shows warning W017 before
                    // attaching a valid file.
                    if (owner.videoFileCheck(fn, out reason, out vs))
                    {
                        msg = Properties.Resources.MessageVideoRecordingFinished;

                        var fi = new FileInfo(fn);
                        fname = fi.Name;

                        owner.showVideoCaptureBalloon(msg, fname);

                        setUiInterraction(true);
                        rectBtnRecord.Visibility = Visibility.Hidden;

                        dialog = new MessageDialog(this, Properties.Resources.MessageVideoRecordingFinishedByTO, "W017", Properties.Resources.MessageWarning);
                        dialog.ShowDialog();
                        setVideoFile(fn, vs);
                    }
                    else
                    {
                        try
                        {
                            File.Delete(fn);
                        }
                        catch { }

                        msg = Properties.Resources.MessageVideoRecordingCanceled;
                        fname = "";
                        owner.showVideoCaptureBalloon(msg, fname);

                        setUiInterraction(true);
                        rectBtnRecord.Visibility = Visibility.Hidden;

                        dialog = new MessageDialog(this, reason, "E097");
                        dialog.ShowDialog();
                    }

                    owner.isRecording = false;
                    videoCaptureState = VideoState.None;

                    break;
            }
        }

        private void BtnVideo_Click(object sender, RoutedEventArgs e)
        {
            // Version 1.0 data cannot hold video, so recording is refused with E096.
            if (DataContextStep.DtaVersion == Const.DtaVersion_1_0)     // v1
            {
                var dialog = new MessageDialog(this, Properties.Resources.MessageOldTypeData, "E096");
                dialog.ShowDialog();
                return;
            }

            // With no recording running, the callback is registered, the main window minimized and
            // the capture method chooser shown.
            if (videoCaptureState == VideoState.None)
            {
                mw.setVideoCaptureCallBack(videoCaptureInf);

                mw.WindowState = WindowState.Minimized;
                mw.showVideoCaptureMethod();
            }
            else if (videoCaptureState == VideoCaptureStarted)
            {
                // While recording, the same button stops it; the finish arrives through
                // videoCaptureInf.
                mw.startStopVideoCapture();
            }
            else if (videoCaptureState == VideoCaptureWaiting)
            {
                // While waiting, area selecting or after an error, the button cancels the capture.
                mw.cancelVideoCapture();
            }
            else // VideoState.VideoAreaSelecting or VideoState.VideoCaptureError
                mw.cancelVideoCapture();
        }

        private void BtnSelect_Click(object sender, RoutedEventArgs e)
        {
            // The file filter depends on the data version; only one file can be chosen.
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.CheckFileExists = true;
            if (DataContextStep.DtaVersion == Const.DtaVersion_1_0)     // v1
                dialog.Filter = Properties.Resources.FileSelectionFilterV1;
            else
                dialog.Filter = Properties.Resources.FileSelectionFilterV2;
            dialog.Multiselect = false;
            dialog.Title = Properties.Resources.SelectPictures;

            if (dialog.ShowDialog(this) == true)    // show dialog
            {
                GaSendEvent(ScreenName, "SelectFile");

                // The chosen file goes through the same checks as Image_Drop, but with error codes
                // E080, E081, E040 and E030 and the captured-disk messages for image errors.
                var fpath = dialog.FileName;

                var fi = new FileInfo(fpath);
                var fn = fi.Name;
                var fex = fi.Extension;

                var isImageFile = DragDropData.IsImageFileExtension(fex);
                var isVideoFile = DragDropData.IsVideoFileExtension(fex);
                var isAudioFile = DragDropData.IsAudioFileExtension(fex);

                var isMovieLong = false;
                var isMediaErr = false;

                var is_success = false;

                if (isImageFile)
                {
                    BitmapSource source = null;

                    try
                    {
                        source = DragDropData.GetNoTransparentImage(fpath);
                        is_success = true;
                    }
                    catch { }

                    if (is_success)
                    {
                        var timg = new IxranexImage(source);
                        if (timg.IsError())
                        {
                            if (timg.IsDiskFullError())
                                vm.showCapturedDiskFullMessage("E080");
                            else
                                vm.showCapturedDiskIoErrMessage("E081");
                        }
                        else
                        {
                            DataContextStep.Image = timg;
                            DataContextStep.Marking = null;
                        }
                    }
                }

                // Audio into version 1.0 data shows E040 and counts as handled.
                if (isAudioFile)
                {
                    if (DataContextStep.DtaVersion == Const.DtaVersion_1_0)     // v1
                    {
                        var dialog1 = new MessageDialog(this, Properties.Resources.MessageOldTypeData, "E040");
                        dialog1.ShowDialog();
                        is_success = true;
                    }
                    else
                    {
                        IxranexAudio audio = null;
                        try
                        {
                            audio = new IxranexAudio(fpath);
                            is_success = true;
                        }
                        catch { }
                        
                        if (is_success)
                            DataContextStep.Audio = audio;
                    }
                }

                if (isVideoFile)
                {
                    if (DataContextStep.DtaVersion == Const.DtaVersion_1_0)     // v1
                    {
                        var dialog1 = new MessageDialog(this, Properties.Resources.MessageOldTypeData, "E040");
                        dialog1.ShowDialog();
                        is_success = true;
                    }
                    else
                    {
                        IxranexVideo video = null;
                        BitmapSource image = null;
                        var prev_cursor = Cursor;

                        Cursor = Cursors.Wait;

                        // A missing player, a failed open, a too-short file, no video stream and a
                        // too-long movie are told apart by the flags read when choosing the
                        // message.
                        try
                        {
                            var fc = new MultiMediaFileChecker(fpath);
                            if (fc.NoMediaPlayer)
                                isMediaErr = fc.NoMediaPlayer;
                            else if (!fc.IsTooShort && !fc.IsOpenErr && fc.HasVideo)
                            {
                                if (vm.CheckVideoFile(fc))
                                {
                                    video = new IxranexVideo(fpath, fc);
                                    image = fc.ImageData;

                                    is_success = true;
                                }
                                else
                                    isMovieLong = true;

                            }
                        }
                        catch { }

                        Cursor = prev_cursor;

                        if (is_success)
                        {
                            DataContextStep.Video = video;

                            if (image != null)
                            {
                                DataContextStep.Image = new IxranexImage(image);
                                DataContextStep.Marking = null;
                                DataContextStep.Image.GenerateThumbnail();
                            }
                        }
                    }
                }

                // Same message order as for drops: image, media player, length, video, audio,
                // other.
                if (!is_success)
                {
                    var meg = "";

                    if (isImageFile)
                        meg = string.Format(Properties.Resources.FileSelectionError1, fn);
                    else if (isMediaErr)
                        meg = Properties.Resources.FileSelectionError7;
                    else if (isMovieLong)
                    {
                        if (vm.Group.Has_movie_option)
                            meg = string.Format(Properties.Resources.FileSelectionError5, fn);
                        else
                            meg = string.Format(Properties.Resources.FileSelectionError6, fn);
                    }
                    else if (isVideoFile)
                        meg = string.Format(Properties.Resources.FileSelectionError2, fn);
                    else if (isAudioFile)
                        meg = string.Format(Properties.Resources.FileSelectionError3, fn);
                    else
                        meg = string.Format(Properties.Resources.FileSelectionError4, fn);

                    var dialog1 = new MessageDialog(this, meg, "E030");
                    dialog1.ShowDialog();
                }
            }

            BtnEdit.IsEnabled = DataContextStep.Image != IxranexImage.getNoImage();
            BtnVEdit.IsEnabled = DataContextStep.Video != null;
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            // The confirmation names the image, plus the video when the data version is not 1.0
            // and a video exists.
            var del = Properties.Resources.StepDetailImage;

            if (DataContextStep.DtaVersion != Const.DtaVersion_1_0 && DataContextStep.Video != null)
                del += Properties.Resources.StepDetailSeparator + Properties.Resources.StepDetailVideo;

            var msg = string.Format(Properties.Resources.StepDetailDeleteMsg, del);

            var dialog = new ConfirmDialog(this, msg);
            var dr = dialog.ShowDialog();

            if (dr != null && dr == true)
            {
                GaSendEvent(ScreenName, "DeleteImage/Video/Audio");

                // Only the working object loses image, marking, video and audio; when OK_Click
                // sees the original's video differ from the null here, that video is queued as
                // unused.
                DataContextStep.Image = IxranexImage.getNoImage();
                DataContextStep.Marking = null;

                if (DataContextStep.DtaVersion != Const.DtaVersion_1_0)
                {
                    DataContextStep.Video = null;
                    DataContextStep.Audio = null;
                }

                BtnEdit.IsEnabled = DataContextStep.Image != IxranexImage.getNoImage();
                BtnVEdit.IsEnabled = DataContextStep.Video != null;
            }
        }

        private void setupButtonsAndTitle()
        {
            if (index >= 0)
            {
                // Step page: the title shows a 1-based position, so index 2 of 5 steps formats 3
                // and 5.
                DialogTitle.Text = Properties.Resources.StepDetailTitle + string.Format(Properties.Resources.StepDetailTitleFormat, index + 1, steps.Length);
                title.Watermark = Properties.Resources.StepDetailWaterMarkTitle;

                btnPrev.Visibility = Visibility.Visible;
                // Next is hidden on the last step; Prev stays visible because it leads back to the
                // cover.
                btnNext.Visibility = index < steps.Length - 1 ? Visibility.Visible : Visibility.Hidden;

                // Manual options and search tags belong to the cover only.
                pnlManualOpt.Visibility = Visibility.Collapsed;
                panelSearchTag.Visibility = Visibility.Collapsed;

                if (DataContextStep.DtaVersion == Const.DtaVersion_1_0)
                {
                    BtnUrlLink.Visibility = Visibility.Collapsed;
                    BtnManualLink.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                DialogTitle.Text = Properties.Resources.StepDetailTitleManual;
                title.Watermark = Properties.Resources.ManualDetailWaterMarkTitle;

                // Cover page: Prev is hidden. Next shows when steps exist, since -1 < Length - 1
                // holds for one step or more; with zero steps -1 < -1 is false and Next is hidden.
                btnPrev.Visibility = Visibility.Hidden;
                btnNext.Visibility = index < steps.Length - 1 ? Visibility.Visible : Visibility.Hidden;

                if (DataContextStep.DtaVersion == Const.DtaVersion_1_0)
                {
                    pnlManualOpt.Visibility = Visibility.Collapsed;
                    panelSearchTag.Visibility = Visibility.Collapsed;
                    BtnUrlLink.Visibility = Visibility.Collapsed;
                    BtnManualLink.Visibility = Visibility.Collapsed;
                }
                else
                {
                    pnlManualOpt.Visibility = Visibility.Visible;
                    panelSearchTag.Visibility = Visibility.Visible;
                    // The combo is rebuilt from manual0.RoomId on each visit to the cover, which
                    // btnNext_Click stored when the cover was left.
                    setupRoomCombo(vm._rooms, manual0.RoomId);
                }
            }
            BtnEdit.IsEnabled = DataContextStep.Image != IxranexImage.getNoImage();
            BtnVEdit.IsEnabled = DataContextStep.Video != null;
        }

        private void setupRoomCombo(IxranexRoom[] rooms, int id)
        {
            // Rooms are grouped by Status through StatusToGroupConverter and sorted by S0to2, then
            // Display_name, using the current UI culture.
            var cv = new ListCollectionView(rooms);
            cv.GroupDescriptions.Add(new PropertyGroupDescription("Status", new StatusToGroupConverter()));
            cv.SortDescriptions.Add(new SortDescription("S0to2", ListSortDirection.Ascending));
            cv.SortDescriptions.Add(new SortDescription("Display_name", ListSortDirection.Ascending));
            cv.Culture = System.Globalization.CultureInfo.CurrentUICulture;
            roomCombo.ItemsSource = cv;
            // The room shown is the one vm.Rooms finds for the given id.
            roomCombo.SelectedItem = vm.Rooms.Search(id);
        }

        private void roomCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var room = roomCombo.SelectedItem as IxranexRoom;

            // The category list is rebuilt for each room choice, with NoCategory always first, so
            // index 0 means no category in OK_Click and btnNext_Click.
            var cc = new CategoryCollection();
            cc.Add(IxranexCategory.NoCategory);
            if (room != null && room.Room_categories != null)
            {
                foreach (var cat in room.Room_categories)
                    cc.Add(cat);
                categoryCombo.ItemsSource = cc;

                // The manual's category is looked up by Id within the newly chosen room; a
                // category the room lacks falls back to index 0.
                if (manual0.Category != null)
                {
                    var cat = room.Room_categories.Search(manual0.Category.Id);
                    if (cat != null)
                        categoryCombo.SelectedItem = cat;
                    else
                        categoryCombo.SelectedIndex = 0;
                }
                else
                    categoryCombo.SelectedIndex = 0;
            }
            else
            {
                // With no room or no room categories, only NoCategory is offered.
                categoryCombo.ItemsSource = cc;
                categoryCombo.SelectedIndex = 0;
            }
        }

        private void btnPrev_Click(object sender, RoutedEventArgs e)
        {
            GaSendEvent(ScreenName, "Previous");
            // Prev is hidden on the cover, so leaving the cover by Prev needs no combo read; a
            // negative index shows manual0.
            index--;
            if (index >= 0)
                DataContextStep = steps[index];
            else
                DataContextStep = manual0;

            setupButtonsAndTitle();
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            GaSendEvent(ScreenName, "Next");

            // index moves first, but DataContextStep is still the page being left, so the combo
            // values are saved only when that page is the cover. Next is hidden on the last step,
            // which keeps index within steps.
            index++;

            if (DataContextStep.DtaVersion != Const.DtaVersion_1_0 && DataContextStep is IxranexManual)
            {
                manual0.RoomId = ((IxranexRoom)roomCombo.SelectedItem).Id;
                manual0.Category = categoryCombo.SelectedIndex == 0 ? null : (IxranexCategory)categoryCombo.SelectedItem;
            }

            DataContextStep = steps[index];

            setupButtonsAndTitle();
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag string picks image or video editing; any other Tag does nothing.
            var tag = (string)(sender as Button).Tag;
            if (tag == "Image")
                ImageFileEdit();
            else if (tag == "Video")
                VideoFileEdit();
        }

        private void ImageFileEdit()
        {
            // Editing needs a real image whose UrlImage is not a null image.
            if (DataContextStep.Image != IxranexImage.getNoImage() && !IxranexImage.IsNullImage(DataContextStep.Image.UrlImage))
            {
                if (!DataContextStep.Image.hitTestOriginImage())
                {
                    // When hitTestOriginImage is false, getOriginImage runs inside a BusyDialog
                    // before editing.
                    var busyd = new BusyDialog(this, string.Format(Properties.Resources.BusyLoading, Properties.Resources.ImageEditOriginDowmload), (ss, ea) => { DataContextStep.Image.getOriginImage(); }, true);
                    busyd.ShowDialog();
                }

                string info;
                if (IxranexImage.IsNullImage(DataContextStep.Image.OriginImage))
                {
                    // An origin image that is still null shows E054, adding the capture folder
                    // when captures are saved to disk.
                    info = "E054";

                    if (Settings.Default.SettingCapture2Disk)
                    {
                        var msg = Properties.Resources.MessageTempOriginCorrupted + "\n\n" + string.Format(Properties.Resources.MessageCapturedFolder, Settings.Default.SettingCapture2DiskFolder);
                        var dialog1 = new MessageDialog2(this, msg, info);
                        dialog1.ShowDialog();
                    }
                    else
                    {
                        var dialog2 = new MessageDialog(this, Properties.Resources.MessageTempOriginCorrupted, info);
                        dialog2.ShowDialog();
                    }
                }
                else
                {
                    var ev = new ImageEditWindow(this, DataContextStep);

                    // The edit window works on DataContextStep directly.
                    var result = ev.ShowDialog();

                    GaSendScreenName();

                    // Only the cover in edit-all mode regenerates its thumbnail, and only after a
                    // true result.
                    if (isCollection && index < 0)
                    {
                        if (result == true)
                            DataContextStep.Image.GenerateThumbnail();
                    }
                }
            }
            else
            {
                var dialog2 = new MessageDialog(this, Properties.Resources.MessageNoImageData, "W013");
                dialog2.ShowDialog();
            }
        }

        private void VideoFileEdit()
        {
            if (DataContextStep.Video != null)
            {
                // The video and its base video are remembered so that those the edit window drops
                // or replaces can be queued as unused.
                var oldVideo = DataContextStep.Video;
                var oldBnase = DataContextStep.Video.Base_video;

                var ev = new VideoEditWindow(this, DataContextStep);
                ev.ShowDialog();

                // 編集後の状態の調査
                if (DataContextStep.Video == null)
                {
                    // A removed video is queued.
                    unusedVideoSet.Add(oldVideo);
                }
                else
                {
                    // Video A edited into B with the same base X queues A and keeps X; if the base
                    // also changes, the old base is queued too.
                    if (DataContextStep.Video != oldVideo && !unusedVideoSet.Contains(oldVideo))
                        unusedVideoSet.Add(oldVideo);
                    if (oldBnase != null && DataContextStep.Video.Base_video != oldBnase &&
                        !unusedVideoSet.Contains(oldBnase))
                        unusedVideoSet.Add(oldBnase);
                }
            }
        }

        private void BtnUrlLink_Click(object sender, RoutedEventArgs e)
        {
            // A fresh collection from copyLinks is built on every click, so edits from earlier
            // link dialogs in this session are carried into the next one.
            var s = DataContextStep;
            s.Links = copyLinks(s.Links);

            var ld = new LinkDialog(this, LinkType.Url, s.Links);
            ld.ShowDialog();
        }

        private void VideoPlayBtnClick(object sender, RoutedEventArgs e)
        {
            if (DataContextStep.Video != null)
            {
                // Plays when the video has a positive Id or its file exists; otherwise E048 is
                // shown and the video is cleared from the working object.
                if (DataContextStep.Video.Id > 0 || File.Exists(DataContextStep.Video.File_name))
                {
                    var player = new VideoPlayer(this, DataContextStep);
                    player.ShowDialog();
                }
                else
                {
                    var meg = Properties.Resources.VideoFileNotFound1;
                    var info = "E048";
                    var dialog = new MessageDialog(this, meg, info);
                    dialog.ShowDialog();

                    DataContextStep.Video = null;
                }
            }
        }

        private void BtnManualLink_Click(object sender, RoutedEventArgs e)
        {
            // Same copy-then-edit steps as the URL links, with LinkType.Manual.
            var s = DataContextStep;
            s.Links = copyLinks(s.Links);

            var ld = new LinkDialog(this, LinkType.Manual, s.Links);
            ld.ShowDialog();
        }

        /// <summary>
        /// A collection of the working copy's own for LinkDialog to fill: the copy shares the
        /// step's links or has none, and the edits reach the step only when OK_Click copies Links
        /// back.
        /// </summary>
        private static LinkCollection copyLinks(LinkCollection links)
        {
            // A null input yields an empty collection, so LinkDialog never receives null.
            var copy = new LinkCollection();
            if (links != null)
                foreach (var link in links)
                    copy.Add(link);
            return copy;
        }

        private void BtnTag_Click(object sender, RoutedEventArgs e)
        {
            var s = DataContextStep;

            // The tag is replaced only when the dialog returns true.
            var std = new SearchTagDialog(this, s.Tag);

            var result = std.ShowDialog();

            if (result == true)
                s.Tag = std.tag;
        }
    }
}
