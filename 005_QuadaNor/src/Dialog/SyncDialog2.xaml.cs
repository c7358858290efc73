/*
 * Runs a caller-supplied DoWork handler on a worker, shows its progress in a dialog, and closes
 * the dialog when the work ends. The constructor wires up the handler and the progress and
 * completion callbacks, and the Loaded event starts the worker with the given parameter. Each
 * progress report is routed by its user state: a bare percentage moves the bar, a SyncItem is
 * turned into a three-part message by getProgressMsg and logged, and an object array supplies the
 * three parts directly. On completion the collected log and any error go to the trace.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuadaNor.Model;
using QuadaNorLib;

namespace QuadaNor.Dialog
{
    /// <summary>
    /// SyncDialog2.xaml の相互作用ロジック
    /// </summary>
    public partial class SyncDialog2 : MyWindow
    {
        /// <summary>
        /// Message fragments come in _Pre/_Post pairs that are placed before and after a middle
        /// text, usually a title, in three text blocks. They are read once, when the type is
        /// initialized, so a later change of the resource culture does not reach them.
        /// </summary>
        private static readonly string MAVFormat_Pre = Properties.Resources.SyncDialog2MAVFormat_Pre;
        private static readonly string MAVFormat_Post = Properties.Resources.SyncDialog2MAVFormat_Post;
        private static readonly string CAVFormat_Pre = Properties.Resources.SyncDialog2CAVFormat_Pre;
        private static readonly string CAVFormat_Post = Properties.Resources.SyncDialog2CAVFormat_Post;
        private static readonly string SAVFormat_Pre = Properties.Resources.SyncDialog2SAVFormat_Pre;
        private static readonly string SAVFormat_Post = Properties.Resources.SyncDialog2SAVFormat_Post;
        private static readonly string MIFormat_Pre = Properties.Resources.SyncDialog2MIFormat_Pre;
        private static readonly string MIFormat_Post = Properties.Resources.SyncDialog2MIFormat_Post;
        private static readonly string CIFormat_Pre = Properties.Resources.SyncDialog2CIFormat_Pre;
        private static readonly string CIFormat_Post = Properties.Resources.SyncDialog2CIFormat_Post;
        private static readonly string SIFormat_Pre = Properties.Resources.SyncDialog2SIFormat_Pre;
        private static readonly string SIFormat_Post = Properties.Resources.SyncDialog2SIFormat_Post;
        private static readonly string CRetrieving_Pre = Properties.Resources.SyncDialog2CRetrieving_Pre;
        private static readonly string CRetrieving_Post = Properties.Resources.SyncDialog2CRetrieving_Post;
        private static readonly string CUploading_Pre = Properties.Resources.SyncDialog2CUploading_Pre;
        private static readonly string CUploading_Post = Properties.Resources.SyncDialog2CUploading_Post;
        private static readonly string CDeleting_Pre = Properties.Resources.SyncDialog2CDeleting_Pre;
        private static readonly string CDeleting_Post = Properties.Resources.SyncDialog2CDeleting_Post;
        private static readonly string CProcessing_Pre = Properties.Resources.SyncDialog2CProcessing_Pre;
        private static readonly string CProcessing_Post = Properties.Resources.SyncDialog2CProcessing_Post;
        private static readonly string MRetrieving_Pre = Properties.Resources.SyncDialog2MRetrieving_Pre;
        private static readonly string MRetrieving_Post = Properties.Resources.SyncDialog2MRetrieving_Post;
        private static readonly string MDeleting_Pre = Properties.Resources.SyncDialog2MDeleting_Pre;
        private static readonly string MDeleting_Post = Properties.Resources.SyncDialog2MDeleting_Post;
        private static readonly string MProcessing_Pre = Properties.Resources.SyncDialog2MProcessing_Pre;
        private static readonly string MProcessing_Post = Properties.Resources.SyncDialog2MProcessing_Post;
        /// <summary>
        /// The clipboard message fills only the middle part, so it has no _Pre/_Post pair.
        /// </summary>
        private static readonly string CBProcessing = Properties.Resources.SyncDialog2CBProcessing;
        private static readonly string MCFormat_Pre = Properties.Resources.SyncDialog2MCFormat_Pre;
        private static readonly string MCFormat_Post = Properties.Resources.SyncDialog2MCFormat_Post;
        private static readonly string SDeleting_Pre = Properties.Resources.SyncDialog2SDeleting_Pre;
        private static readonly string SDeleting_Post = Properties.Resources.SyncDialog2SDeleting_Post;
        private static readonly string SUploading_Pre = Properties.Resources.SyncDialog2SUploading_Pre;
        private static readonly string SUploading_Post = Properties.Resources.SyncDialog2SUploading_Post;

        private ViewModel.MainViewModel vm;
        /// <summary>
        /// syncItems is the work parameter viewed as SyncItems and is null when the parameter is
        /// another type. doWorkParam keeps the parameter unchanged for RunWorkerAsync.
        /// </summary>
        private SyncItems syncItems;
        private Object doWorkParam;
        private MyBackgroundWorker _worker;
        /// <summary>
        /// Collects one line per SyncItem progress report. WorkerCompleted writes the whole log to
        /// the trace in a single call.
        /// </summary>
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        /// <summary>
        /// Only sets up the window and the worker; the work does not start until the Loaded event.
        /// title replaces the XAML title only when it is non-empty. hideDetail collapses the detail
        /// grid. infinite switches the bar to indeterminate and hides the percentage text.
        /// </summary>
        public SyncDialog2(Window _owner, Object _doWorkParam, DoWorkEventHandler handler, string title = null, bool hideDetail = false, bool infinite = false, bool isCancel = false, bool isShowFailedMessage = false)
        {
            InitializeComponent();
            Owner = _owner;
            syncItems = _doWorkParam as SyncItems;
            doWorkParam = _doWorkParam;
            if (!string.IsNullOrEmpty(title))
            {
                txtTitle.Text = title;
            }
            if (hideDetail)
            {
                gridDetail.Visibility = Visibility.Collapsed;
            }
            progressBar.IsIndeterminate = infinite;
            if (infinite)
            {
                txtProgress.Visibility = Visibility.Collapsed;
            }
            // The cast throws if the DataContext set by the XAML is of another type. A null
            // DataContext just leaves vm null.
            vm = (ViewModel.MainViewModel)this.DataContext;
            _worker = new MyBackgroundWorker();
            _worker.View = this;
            _worker.WorkerReportsProgress = true;
            _worker.WorkerSupportsCancellation = true;
            // All three event hookups happen here, before Loaded calls RunWorkerAsync, so no
            // progress or completion event can be raised before its listener is attached.
            _worker.DoWork += handler;
            _worker.ProgressChanged += new ProgressChangedEventHandler(ProgressChanged);
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkerCompleted);
        }

        /// <summary>
        /// Starting on Loaded rather than in the constructor means the window's controls exist and
        /// are shown before the first progress report updates them.
        /// </summary>
        private void MySyncDialog_Loaded(object sender, RoutedEventArgs e)
        {
            _worker.RunWorkerAsync(doWorkParam);
        }

        /// <summary>
        /// Runs once when the handler returns, throws or is cancelled. In every case the message
        /// blocks are cleared, the log and any error are traced, and the dialog closes.
        /// </summary>
        private void WorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            txtMessagePre.Text = "";
            txtMessage.Text = "";                 
            txtMessagePost.Text = "";

            string message = sb.ToString();
            // Trace calls sit in empty catch blocks, so a failing trace listener cannot stop the
            // window from closing.
            try{ System.Diagnostics.Trace.TraceInformation(message); }
            catch {}

            // A handler failure is written to the trace as an error.
            if (e.Error != null)
            {
                try{ System.Diagnostics.Trace.TraceError(e.Error.ToString()); }
                catch {}
            }

            // Close is reached through base, that is, MyWindow's implementation.
            base.Close();
         }

        /// <summary>
        /// Dispatches on e.UserState. Null means overall progress: the bar and txtProgress take the
        /// percentage, so 40 sets the bar to 40. A SyncItem means per-item progress, and its
        /// percentage appears only inside the message text, not on the bar. When a ProgressReport
        /// holds this dialog's worker, its upload reports arrive here with its syncItem as the user
        /// state. A user state of any other type is ignored.
        /// </summary>
        private void ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState == null)
            {
                progressBar.Value = e.ProgressPercentage;
                // The percentage is the {0} argument of the SyncDialog2MainProgress format.
                txtProgress.Text = String.Format(Properties.Resources.SyncDialog2MainProgress, e.ProgressPercentage);
            }
            else if (e.UserState is SyncItem)
            {
                SyncItem syncItem = e.UserState as SyncItem;
                // getProgressMsg always returns exactly three strings, possibly empty, so indexes
                // 0 to 2 are in range.
                string[] progressMsg = getProgressMsg(syncItem,e.ProgressPercentage);
                string progMessage = progressMsg[0] + progressMsg[1] + progressMsg[2];

                txtMessagePre.Text = progressMsg[0];
                txtMessage.Text = progressMsg[1];
                txtMessagePost.Text = progressMsg[2];

                try{ System.Diagnostics.Trace.TraceInformation(progMessage); }
                catch {}
                // Only SyncItem messages are logged. Overall percentages and object-array messages
                // are not kept.
                sb.AppendLine(progMessage);
            }
            else if (e.UserState is Object[])
            {
                // The array must have at least three elements. An element that is not a string
                // becomes null through 'as' and shows as empty text.
                Object[] msgInfo = e.UserState as Object[];

                txtMessagePre.Text = msgInfo[0] as string;
                txtMessage.Text = msgInfo[1] as string;
                txtMessagePost.Text = msgInfo[2] as string;
            }
        }

        /// <summary>
        /// Builds the pre, middle and post texts for one SyncItem from its ItemType and, for media,
        /// from the model that owns it. For audio, video and image items the middle text is the
        /// title of the owning manual or clip, with WatermarkNoTitle substituted for a null or
        /// empty title. An item owned by a step uses its manual's title plus the step number. Any
        /// case or parent type that is not matched leaves all three parts empty.
        /// </summary>
        private string[] getProgressMsg(SyncItem syncItem, int percent)
        {
            string pre = "";
            string mid = "";
            string post = "";
            SyncItemType itemType = syncItem.ItemType;
            switch (itemType)
            {
                // Audio: ParentModel picks the format pair. The MAV and SAV formats get (title,
                // location, type name, percent). The CAV formats get (title, type name, percent),
                // with no location. The location is the cover label for a manual or the formatted
                // step number for a step.
                case SyncItemType.Audio:
                    string syncItemInfo = "";
                    string resourceName = Properties.Resources.SyncItemTypeAudio;
                    if (syncItem.ParentModel is IxranexManual)
                    {
                        IxranexManual manual = (syncItem.ParentModel) as IxranexManual;
                        syncItemInfo = Properties.Resources.SyncDialog2Cover;
                        // pre is formatted before mid is assigned, so its {0} argument is the
                        // empty string; only post receives the title.
                        pre = String.Format(MAVFormat_Pre, mid, syncItemInfo, resourceName, percent);
                        mid = String.IsNullOrEmpty(manual.Title)?Properties.Resources.WatermarkNoTitle:manual.Title;
                        post = String.Format(MAVFormat_Post, mid, syncItemInfo, resourceName, percent);
                    }
                    else if (syncItem.ParentModel is IxranexClip)
                    {
                        IxranexClip clip = (syncItem.ParentModel) as IxranexClip;
                        pre = String.Format(CAVFormat_Pre, mid, resourceName, percent);
                        mid = String.IsNullOrEmpty(clip.Title)?Properties.Resources.WatermarkNoTitle:clip.Title;
                        post = String.Format(CAVFormat_Post, mid, resourceName, percent);
                    }
                    else if (syncItem.ParentModel is IxranexStep)
                    {
                        IxranexStep curStep = (syncItem.ParentModel) as IxranexStep;
                        // The step's own title is not used here. The middle text is the title of
                        // the step's manual, so curStep.Manual must be non-null.
                        IxranexManual manual = curStep.Manual;
                        syncItemInfo = String.Format(Properties.Resources.SyncDialog2Step, curStep.StepNo);
                        pre = String.Format(SAVFormat_Pre, mid, syncItemInfo, resourceName, percent);
                        mid = String.IsNullOrEmpty(manual.Title)?Properties.Resources.WatermarkNoTitle:manual.Title;
                        post = String.Format(SAVFormat_Post, mid, syncItemInfo, resourceName, percent);
                    }
                    break;
                // Video repeats the audio logic with the video type name and adds one case for an
                // item whose ParentModel is an IxranexVideo.
                case SyncItemType.Video:
                    string syncItemInfoV = "";
                    string resourceNameV = Properties.Resources.SyncItemTypeVideo;
                    if (syncItem.ParentModel is IxranexManual)
                    {
                        IxranexManual manual = (syncItem.ParentModel) as IxranexManual;
                        syncItemInfoV = Properties.Resources.SyncDialog2Cover;
                        pre = String.Format(MAVFormat_Pre, mid, syncItemInfoV, resourceNameV, percent);
                        mid = String.IsNullOrEmpty(manual.Title)?Properties.Resources.WatermarkNoTitle:manual.Title;
                        post = String.Format(MAVFormat_Post, mid, syncItemInfoV, resourceNameV, percent);
                    }
                    else if (syncItem.ParentModel is IxranexClip)
                    {
                        IxranexClip clip = (syncItem.ParentModel) as IxranexClip;
                        pre = String.Format(CAVFormat_Pre, mid, resourceNameV, percent);
                        mid = String.IsNullOrEmpty(clip.Title)?Properties.Resources.WatermarkNoTitle:clip.Title;
                        post = String.Format(CAVFormat_Post, mid, resourceNameV, percent);
                    }
                    else if (syncItem.ParentModel is IxranexStep)
                    {
                        IxranexStep curStep = (syncItem.ParentModel) as IxranexStep;
                        IxranexManual manual = curStep.Manual;
                        syncItemInfoV = String.Format(Properties.Resources.SyncDialog2Step, curStep.StepNo);
                        pre = String.Format(SAVFormat_Pre, mid, syncItemInfoV, resourceNameV, percent);
                        mid = String.IsNullOrEmpty(manual.Title)?Properties.Resources.WatermarkNoTitle:manual.Title;
                        post = String.Format(SAVFormat_Post, mid, syncItemInfoV, resourceNameV, percent);
                    }
                    else if ((syncItem.ParentModel is IxranexVideo) && (syncItem.Parent != null))
                    {
                        resourceNameV = Properties.Resources.SyncItemTypeVideoOriginal;
                        if (syncItem.Parent.ParentModel is IxranexManual)
                        {
                            IxranexManual manual = (syncItem.Parent.ParentModel) as IxranexManual;
                            syncItemInfoV = Properties.Resources.SyncDialog2Cover;
                            pre = String.Format(MAVFormat_Pre, mid, syncItemInfoV, resourceNameV, percent);
                            mid = String.IsNullOrEmpty(manual.Title)?Properties.Resources.WatermarkNoTitle:manual.Title;
                            post = String.Format(MAVFormat_Post, mid, syncItemInfoV, resourceNameV, percent);
                        }
                        else if (syncItem.Parent.ParentModel is IxranexClip)
                        {
                            IxranexClip clip = (syncItem.Parent.ParentModel) as IxranexClip;
                            pre = String.Format(CAVFormat_Pre, mid, resourceNameV, percent);
                            mid = String.IsNullOrEmpty(clip.Title)?Properties.Resources.WatermarkNoTitle:clip.Title;
                            post = String.Format(CAVFormat_Post, mid, resourceNameV, percent);
                        }
                        else if (syncItem.Parent.ParentModel is IxranexStep)
                        {
                            IxranexStep curStep = (syncItem.Parent.ParentModel) as IxranexStep;
                            IxranexManual manual = curStep.Manual;
                            syncItemInfoV = String.Format(Properties.Resources.SyncDialog2Step, curStep.StepNo);
                            pre = String.Format(SAVFormat_Pre, mid, syncItemInfoV, resourceNameV, percent);
                            mid = String.IsNullOrEmpty(manual.Title)?Properties.Resources.WatermarkNoTitle:manual.Title;
                            post = String.Format(SAVFormat_Post, mid, syncItemInfoV, resourceNameV, percent);
                        }
                    }
                    break;
                // The image formats are given no percent argument, so their resource strings must
                // not refer to one, or String.Format throws a FormatException.
                case SyncItemType.Image:
                    string syncItemInfoM = "";
                    string resourceNameM = Properties.Resources.SyncItemTypeImage;
                    if (syncItem.ParentModel is IxranexManual)
                    {
                        IxranexManual manual = (syncItem.ParentModel) as IxranexManual;
                        syncItemInfoM = Properties.Resources.SyncDialog2Cover;
                        pre = String.Format(MIFormat_Pre, mid, syncItemInfoM, resourceNameM);
                        mid = String.IsNullOrEmpty(manual.Title)?Properties.Resources.WatermarkNoTitle:manual.Title;
                        post = String.Format(MIFormat_Post, mid, syncItemInfoM, resourceNameM);
                    }
                    else if (syncItem.ParentModel is IxranexClip)
                    {
                        IxranexClip clip = (syncItem.ParentModel) as IxranexClip;
                        pre = String.Format(CIFormat_Pre, mid, resourceNameM);
                        mid = String.IsNullOrEmpty(clip.Title)?Properties.Resources.WatermarkNoTitle:clip.Title;
                        post = String.Format(CIFormat_Post, mid, resourceNameM);
                    }
                    else if (syncItem.ParentModel is IxranexStep)
                    {
                        IxranexStep curStep = (syncItem.ParentModel) as IxranexStep;
                        IxranexManual manual = curStep.Manual;
                        syncItemInfoM = String.Format(Properties.Resources.SyncDialog2Step, curStep.StepNo);
                        pre = String.Format(SIFormat_Pre, mid, syncItemInfoM, resourceNameM);
                        mid = String.IsNullOrEmpty(manual.Title)?Properties.Resources.WatermarkNoTitle:manual.Title;
                        post = String.Format(SIFormat_Post, mid, syncItemInfoM, resourceNameM);
                    }
                    break;
                // Clip: the title comes from SyncModel, or from NewModel when SyncModel is not a
                // clip; one of the two must be an IxranexClip, or the title lookup throws. OpType
                // only picks the fragment pair. Local creates and updates use the uploading pair,
                // server additions use the retrieving pair, local deletions use the deleting pair,
                // and the remaining server or both-side changes use the processing pair. These
                // fragments are used as they are, not formatted.
                case SyncItemType.Clip:
                    IxranexClip clipClip = syncItem.SyncModel as IxranexClip;
                    if (clipClip == null)
                        clipClip = syncItem.NewModel as IxranexClip;
                    mid = String.IsNullOrEmpty(clipClip.Title)?Properties.Resources.WatermarkNoTitle:clipClip.Title;
                    switch(syncItem.OpType)
                    {
                        case SyncOpType.AddedInServer:
                            pre = CRetrieving_Pre;
                            post = CRetrieving_Post;
                            break;
                        case SyncOpType.CreatedInLocal:
                            pre = CUploading_Pre;
                            post = CUploading_Post;
                            break;
                        case SyncOpType.DeletedInLocal:
                            pre = CDeleting_Pre;
                            post = CDeleting_Post;
                            break;
                        case SyncOpType.DeletedInServer:
                            pre = CProcessing_Pre;
                            post = CProcessing_Post;
                            break;
                        case SyncOpType.UpdatedInLocal:
                            pre = CUploading_Pre;
                            post = CUploading_Post;
                            break;
                        case SyncOpType.UpdatedInServer:
                            pre = CProcessing_Pre;
                            post = CProcessing_Post;
                            break;
                        case SyncOpType.UpdatedInBoth:
                            pre = CProcessing_Pre;
                            post = CProcessing_Post;
                            break;
                    }
                    break;
                // Manual: the title lookup works as for clips, but only server additions and local
                // deletions have their own fragments. Every other listed operation, including
                // local creation, uses the processing pair.
                case SyncItemType.Manual:
                    IxranexManual manual4Sync = syncItem.SyncModel as IxranexManual;
                    if (manual4Sync == null)
                        manual4Sync = syncItem.NewModel as IxranexManual;
                    mid = String.IsNullOrEmpty(manual4Sync.Title)?Properties.Resources.WatermarkNoTitle:manual4Sync.Title;
                    switch(syncItem.OpType)
                    {
                        case SyncOpType.AddedInServer:
                            pre = MRetrieving_Pre;
                            post = MRetrieving_Post;
                            break;
                        case SyncOpType.CreatedInLocal:
                            pre = MProcessing_Pre;
                            post = MProcessing_Post;
                            break;
                        case SyncOpType.DeletedInLocal:
                            pre = MDeleting_Pre;
                            post = MDeleting_Post;
                            break;
                        case SyncOpType.DeletedInServer:
                            pre = MProcessing_Pre;
                            post = MProcessing_Post;
                            break;
                        case SyncOpType.UpdatedInLocal:
                            pre = MProcessing_Pre;
                            post = MProcessing_Post;
                            break;
                        case SyncOpType.UpdatedInServer:
                            pre = MProcessing_Pre;
                            post = MProcessing_Post;
                            break;
                        case SyncOpType.UpdatedInBoth:
                            pre = MProcessing_Pre;
                            post = MProcessing_Post;
                            break;
                    }
                    break;
                // Clipboard: the fixed processing text becomes the middle part, and pre and post
                // stay empty.
                case SyncItemType.Clipboard:
                    mid = CBProcessing;
                    break;
                // Cover: the manual is taken from SyncModel only, with no NewModel fallback, so
                // SyncModel must be an IxranexManual.
                case SyncItemType.Cover:
                    string coverInfo = "";
                    IxranexManual covManual = syncItem.SyncModel as IxranexManual;
                    coverInfo = Properties.Resources.SyncDialog2Cover;
                    pre = String.Format(MCFormat_Pre, mid, coverInfo);
                    mid = String.IsNullOrEmpty(covManual.Title)?Properties.Resources.WatermarkNoTitle:covManual.Title;
                    post = String.Format(MCFormat_Post, mid, coverInfo);
                    break;
                // Step: a local deletion puts the step's own title between the step deleting
                // fragments and does not read the manual. Any other operation formats the step
                // uploading pair with the SyncDialog2Step label built from StepNo and uses the
                // manual's title as the middle text, so the step's manual must be non-null.
                case SyncItemType.Step:
                    string stepInfo = "";
                    if (syncItem.OpType==SyncOpType.DeletedInLocal)
                    {
                        IxranexStep syncStep = syncItem.SyncModel as IxranexStep;
                        pre = SDeleting_Pre;
                        mid = String.IsNullOrEmpty(syncStep.Title)?Properties.Resources.WatermarkNoTitle:syncStep.Title;
                        post = SDeleting_Post;
                    }
                    else
                    {
                        IxranexStep curStep = syncItem.SyncModel as IxranexStep;
                        IxranexManual stpManual = curStep.Manual;
                        stepInfo = String.Format(Properties.Resources.SyncDialog2Step, curStep.StepNo);
                        pre = String.Format(SUploading_Pre, mid, stepInfo);
                        mid = String.IsNullOrEmpty(stpManual.Title)?Properties.Resources.WatermarkNoTitle:stpManual.Title;
                        post = String.Format(SUploading_Post, mid, stepInfo);
                    }
                    break;
                // Link items get no message, so all three parts stay empty.
                case SyncItemType.Link:
                    break;
            }

            // The order pre, middle, post matches the three text blocks filled in ProgressChanged.
            string[] ret = {pre,mid,post};
            return ret;
        }

        /// <summary>
        /// DragMove works only while the left mouse button is down, so this handler belongs on a
        /// left-button-down event.
        /// </summary>
        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Returns true when the bound TreeViewItem is the last container of its parent ItemsControl;
    /// for example, with three items only the one at index 2 gives true. The value must be a
    /// TreeViewItem inside an ItemsControl, otherwise the cast or the member access throws.
    /// </summary>
    public class TreeViewLineConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            var item = (TreeViewItem)value;
            var itemsControl = ItemsControl.ItemsControlFromItemContainer(item);
            return itemsControl.ItemContainerGenerator.IndexFromContainer(item) == itemsControl.Items.Count - 1;
        }

        /// <summary>
        /// This converter is one-way: ConvertBack throws on every call, so a binding that uses it
        /// must not write back.
        /// </summary>
        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }

    /// <summary>
    /// Maps a SyncOpType to its localized label. A value that cannot be unboxed as SyncOpType, such
    /// as null, makes the cast throw. The exception is swallowed and the binding gets an empty
    /// string, the same result as an unlisted enum value.
    /// </summary>
    public class SyncOpConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            string retval = "";
            try
            {
                switch ((SyncOpType)value)
                {
                    case SyncOpType.AddedInServer:
                        retval = Properties.Resources.SyncOpTypeAddedInServer;
                        break;
                    case SyncOpType.CreatedInLocal:
                        retval = Properties.Resources.SyncOpTypeCreatedInLocal;
                        break;
                    case SyncOpType.DeletedInLocal:
                        retval = Properties.Resources.SyncOpTypeDeletedInLocal;
                        break;
                    case SyncOpType.DeletedInServer:
                        retval = Properties.Resources.SyncOpTypeDeletedInServer;
                        break;
                    case SyncOpType.UpdatedInBoth:
                        retval = Properties.Resources.SyncOpTypeUpdatedInBoth;
                        break;
                    case SyncOpType.UpdatedInLocal:
                        retval = Properties.Resources.SyncOpTypeUpdatedInLocal;
                        break;
                    case SyncOpType.UpdatedInServer:
                        retval = Properties.Resources.SyncOpTypeUpdatedInServer;
                        break;
                }
            }
            catch { }
            return retval;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }

    /// <summary>
    /// Colors a sync operation by kind: additions on either side use createdBrush, deletions are
    /// gray, updates on any side are orange, and anything else, including a value that fails the
    /// cast, is white.
    /// </summary>
    public class SyncOpColorConverter : IValueConverter
    {
        /// <summary>
        /// A single static brush instance is shared by every converter instance and every bound
        /// element, rather than created on each call.
        /// </summary>
        static System.Windows.Media.Brush createdBrush =
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 0, 174));
        
        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            System.Windows.Media.Brush retval = System.Windows.Media.Brushes.White;
            try
            {
                switch ((SyncOpType)value)
                {
                    case SyncOpType.AddedInServer:
                        retval = createdBrush;
                        break;
                    case SyncOpType.CreatedInLocal:
                        retval = createdBrush;
                        break;
                    case SyncOpType.DeletedInLocal:
                        retval = System.Windows.Media.Brushes.Gray;
                        break;
                    case SyncOpType.DeletedInServer:
                        retval = System.Windows.Media.Brushes.Gray;
                        break;
                    case SyncOpType.UpdatedInBoth:
                        retval = System.Windows.Media.Brushes.Orange;
                        break;
                    case SyncOpType.UpdatedInLocal:
                        retval = System.Windows.Media.Brushes.Orange;
                        break;
                    case SyncOpType.UpdatedInServer:
                        retval = System.Windows.Media.Brushes.Orange;
                        break;
                }
            }
            catch { }
            return retval;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }

    /// <summary>
    /// Turns a SyncStatus into the icon stored under the matching application resource key.
    /// FindResource throws when a key is missing, and that exception is caught. A resource that is
    /// not a BitmapSource yields null through 'as'. In both cases, and for an unlisted value, the
    /// binding gets null.
    /// </summary>
    public class SyncStatusConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            BitmapSource retimg = null;
            try
            {
                switch ((SyncStatus)value)
                {
                    case SyncStatus.Ready:
                        retimg = Application.Current.FindResource("IconReady") as BitmapSource;
                        break;
                    case SyncStatus.Executing:
                        retimg = Application.Current.FindResource("IconExecuting") as BitmapSource;
                        break;
                    case SyncStatus.Failure:
                        retimg = Application.Current.FindResource("IconFailure") as BitmapSource;
                        break;
                    case SyncStatus.Success:
                        retimg = Application.Current.FindResource("IconSuccess") as BitmapSource;
                        break;
                    case SyncStatus.Warning:
                        retimg = Application.Current.FindResource("IconWarning") as BitmapSource;
                        break;
                }
            }
            catch { }
            return retimg;
        }
        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
