using System;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using QuadaNor.Dialog;
using QuadaNor.Model;

namespace QuadaNor.ViewModel
{
    /// <summary>
    /// State of the main window: the signed-in user and group, the rooms, the manuals shown for the
    /// selected room, the steps of the selected manual, the clipboard and the deletions waiting for
    /// the next sync. App.xaml and MainWindow.xaml create it; the window then hands itself over
    /// through View.
    /// </summary>
    public partial class MainViewModel : ViewModelBase
    {
        public MainViewModel()
        {
            Version = Assembly.GetExecutingAssembly().GetName().Version;

            // The lists are created once and only cleared and refilled afterwards, because the
            // window builds its grouped and sorted views on these very instances.
            Rooms = new RoomCollection();
            Manuals = new ManualCollection();
            _manuals = new ManualCollection();
            clipboards = new ClipCollection();
            ManualDeleted = new ManualCollection();
            StepDeleted = new StepCollection();
            ClipDeleted = new ClipCollection();
            aManual = new aNewManual();
            // The entry has no manual's title; the list shows it by the title of the dialog it opens.
            aManual.Title = Properties.Resources.StepDetailTitleManualCreate;

            // The sync worker adds and removes manuals and clips, and replaces the open manual's
            // steps, on its own thread. WPF takes such changes over to the window's thread only for
            // lists registered on that thread before the window binds them.
            BindingOperations.EnableCollectionSynchronization(Manuals, listsLock);
            BindingOperations.EnableCollectionSynchronization(clipboards, listsLock);

            // Windows' view of the network is taken as the first guess. NetworkCheck then asks the
            // server, but only while Windows reports a network.
            isNetworkAvailable0 = NetworkInterface.GetIsNetworkAvailable();
            isNetworkAvailable = isNetworkAvailable0;
            NetworkChange.NetworkAvailabilityChanged += networkAvailabilityChanged;

            IxranexImage.DownloadChanged += imageDownloadChanged;
        }

        private void networkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            isNetworkAvailable0 = e.IsAvailable;
            IsNetworkAvailable = e.IsAvailable;
        }

        /// <summary>
        /// Runs on a download thread. The loading mark in the window is shown while any image
        /// download runs.
        /// </summary>
        private void imageDownloadChanged(object sender, DownloadChangedEventArgs e)
        {
            ImageDownloadings = e.NumOfDownloading;
            MainWindow view = View;
            if (view == null)
            {
                return;
            }
            view.Dispatcher.BeginInvoke(new Action(() =>
            {
                ImageDownloading = ImageDownloadings;
                view.bdrLoadings.Visibility = ImageDownloading > 0 ? Visibility.Visible : Visibility.Hidden;
            }));
        }

        #region window and program

        /// <summary>
        /// The main window, set by the window itself once it has been built. It owns the dialogs
        /// the view model opens.
        /// </summary>
        public MainWindow View { get; set; }

        public Version Version { get; private set; }

        // The newest program version the server offers, read at check in.
        private string webDtaVersion;
        public string WebDtaVersion
        {
            get { return webDtaVersion; }
        }

        #endregion

        #region account

        private IxranexUser user;
        public IxranexUser User
        {
            get { return user; }
            set { SetProperty(ref user, value); }
        }

        private IxranexGroup group;
        public IxranexGroup Group
        {
            get { return group; }
            set { SetProperty(ref group, value); }
        }

        #endregion

        #region rooms, manuals, steps and clips

        // Every manual of the user, whatever its room. Manuals holds only those of SelectedRoom.
        internal ManualCollection _manuals;

        // The rooms as the server sent them. Rooms adds the all-rooms entry and a NoRoom
        // placeholder for each kind of room the user has none of (setRooms).
        internal IxranexRoom[] _rooms;

        // The "create a new manual" entry that heads Manuals when a single room is shown.
        private IxranexManual aManual;

        public RoomCollection Rooms { get; private set; }

        public ManualCollection Manuals { get; private set; }

        // The lock WPF takes when it reads the bound lists that the sync worker changes.
        private readonly object listsLock = new object();

        // The steps of the selected manual, or null when no manual is open. They are set on the
        // window's thread, and registered like the other bound lists.
        private StepCollection steps;
        public StepCollection Steps
        {
            get { return steps; }
            set
            {
                if (steps != value)
                {
                    if (value != null)
                    {
                        BindingOperations.EnableCollectionSynchronization(value, listsLock);
                    }
                    steps = value;
                    RaisePropertyChanged("Steps");
                }
            }
        }

        private ClipCollection clipboards;
        public ClipCollection Clipboards
        {
            get { return clipboards; }
        }

        // Items deleted while the server could not be told; the next sync deletes them there.
        public ManualCollection ManualDeleted { get; private set; }
        public StepCollection StepDeleted { get; private set; }
        public ClipCollection ClipDeleted { get; private set; }

        #endregion

        #region selection

        private IxranexRoom selectedRoom;
        /// <summary>
        /// Choosing a room refills Manuals with that room's manuals (RoomChanged).
        /// </summary>
        public IxranexRoom SelectedRoom
        {
            get { return selectedRoom; }
            set
            {
                if (selectedRoom != value)
                {
                    selectedRoom = value;
                    RaisePropertyChanged("SelectedRoom");
                    RoomChanged(value);
                }
            }
        }

        private IxranexManual selectedManual;
        /// <summary>
        /// Choosing a manual opens it: its steps are loaded and shown (ManualChanged). While a
        /// manual is dragged in the list, the window opens it itself on mouse up; while RoomChange
        /// moves the list to another room, the same manual is only selected again.
        /// </summary>
        public IxranexManual SelectedManual
        {
            get { return selectedManual; }
            set
            {
                if (selectedManual != value)
                {
                    selectedManual = value;
                    RaisePropertyChanged("SelectedManual");
                    if (!roomChanging && (View == null || !View.manualListDrag))
                    {
                        ManualChanged(value);
                    }
                }
            }
        }

        private IxranexClip selectedClip;
        public IxranexClip SelectedClip
        {
            get { return selectedClip; }
            set { SetProperty(ref selectedClip, value); }
        }

        private bool roomChanging = false;

        /// <summary>
        /// Fills Manuals with the manuals of the room. Clearing the list also clears the list box
        /// selection, so the manual that was open is closed.
        /// </summary>
        internal void RoomChanged(IxranexRoom room)
        {
            Manuals.Clear();
            if (room != null)
            {
                getManuals();
            }
        }

        /// <summary>
        /// The selected manual was moved to the room roomId. When a single other room is shown,
        /// the list follows the manual into its new room (or to all rooms when that room is not
        /// listed) and the manual stays selected.
        /// </summary>
        internal void RoomChange(int roomId)
        {
            if (SelectedRoom == null || SelectedRoom.Status == -1 || SelectedRoom.Id == roomId)
            {
                return;
            }

            IxranexManual manual = SelectedManual;
            IxranexRoom room = Rooms.Search(roomId);
            if (room == null)
            {
                room = Rooms[0];
            }

            roomChanging = true;
            try
            {
                SelectedRoom = room;
                if (manual != null && Manuals.Contains(manual))
                {
                    SelectedManual = manual;
                }
            }
            finally
            {
                roomChanging = false;
            }
        }

        /// <summary>
        /// Opens the manual: its local steps are shown at once, then those read from the server
        /// (getStepsWithDialog). No selection and the "create a new manual" entry show no steps,
        /// and neither does a manual that could not be loaded. Choosing the entry creates a manual
        /// (createManual).
        /// </summary>
        internal void ManualChanged(IxranexManual manual)
        {
            if (manual == null || manual is aNewManual)
            {
                Steps = null;
                if (manual != null)
                {
                    // After the ListBox's selection change ends, so the reset in createManual takes.
                    View.Dispatcher.BeginInvoke(new Action(createManual));
                }
                return;
            }

            bool err;
            Steps = getStepsWithDialog(manual, out err, true);
        }

        /// <summary>
        /// A new blank manual of the selected room, made in StepDetailDialog's create mode. On
        /// Create it joins the lists as an imported one does and is created on the server
        /// (uploadManual2); a placeholder room (Id 0) has no room to create it in.
        /// </summary>
        private void createManual()
        {
            if (SelectedRoom == null || SelectedRoom.Id <= 0)
            {
                return;
            }
            IxranexManual manual = newManual();
            StepDetailDialog sdialog = new StepDetailDialog(View, manual, StepDetailDialog.DetailType.Create);
            if (sdialog.ShowDialog() == true)
            {
                addNewManual(manual);
                uploadManual2(manual, true);
            }
            View.GaSendScreenName();
            // Off the entry, so it can be chosen again and no reselection reopens the dialog.
            SelectedManual = null;
        }

        /// <summary>
        /// A single Office or PDF file chosen with "select pictures" becomes steps of the selected
        /// manual, one per page; importOffice tells PDF from Office by the same extension.
        /// </summary>
        private void createStepsFromImportedFile(string fileName, string ext)
        {
            importOffice(SelectedManual, fileName);
        }

        #endregion

        #region network

        // Whether the server can be reached, as far as is known; NetworkCheck keeps it current.
        private bool isNetworkAvailable;
        // Whether Windows reports any network at all.
        private bool isNetworkAvailable0;

        public bool IsNetworkAvailable
        {
            get { return isNetworkAvailable; }
            set { SetProperty(ref isNetworkAvailable, value); }
        }

        // Set once the background checks run; they run until the program ends.
        private bool backgroundChecksStarted = false;

        /// <summary>
        /// Starts SessionCheck, NetworkCheck and cachedCheck on background threads, once, at the
        /// first check in; a later check in finds them running.
        /// </summary>
        internal void startBackgroundChecks()
        {
            if (backgroundChecksStarted)
            {
                return;
            }
            backgroundChecksStarted = true;
            foreach (ThreadStart check in new ThreadStart[] { SessionCheck, NetworkCheck, cachedCheck })
            {
                Thread thread = new Thread(check);
                thread.IsBackground = true;
                thread.Start();
            }
        }

        #endregion

        #region local data, sync, upload and publish

        // Set when the local data was saved in an older format; cleared once it has been upgraded
        // from the server's copy.
        private bool needToUpgrade = false;
        // Set when the server's copy for the upgrade has been read.
        private bool gotServerData = false;

        // The items the running sync, upload or publish works on, and those of them that failed.
        private SyncItems executingSyncItems;
        private SyncItems errorSyncItems;

        // Results handed from the worker of SyncDialog2 to uploadManual2 and publish2.
        private CommServiceResult uploadedSessionResult;
        private CommServiceResult uploadedManualResult;
        private CommServiceResult publishManualResult;
        private CommServiceResult unpublishManualResult;
        private IxranexManual publishedManual;
        // Whether the group is told about the publishing (PublishDialog).
        private bool notifyPublishing = false;

        #endregion

        #region messages shown once

        private bool corruptedDialogShown = false;
        private bool diskFullDialogShown = false;
        private bool diskIoErrorDialogShown = false;
        private object corruptedObj = new object();

        #endregion

        #region capture

        // The window shown while the main window waits minimized for the capture key; the main
        // window closes it when it is restored or the capture starts.
        public Window CaptureDialog { get; set; }

        // The notice shown before a video capture (VideoCaptureStart); it clears this when closed.
        public Window VideoCaptureDialog { get; set; }

        // The key that captures the screen (PrintScreen, F11 or F12), hooked at check in.
        public uint PrintKey { get; set; }

        /// <summary>
        /// Starts an image capture: the main window is minimized, the capture key then captures,
        /// and the capture goes into a new step of the open manual or into the step being edited.
        /// </summary>
        public ICommand CaptureCommand
        {
            get { return captureCommand ?? (captureCommand = new RelayCommand(() =>
                    {
                        View.WindowState = WindowState.Minimized;
                    })); }
        }

        #endregion

        #region image downloads

        // The number of image downloads running, as the download threads report it.
        public int ImageDownloadings { get; private set; }

        // The number the loading mark in the window was last set for.
        public int ImageDownloading { get; private set; }

        #endregion

        #region commands

        private ICommand showUrlCommand;
        private ICommand manualEditCommand;
        private ICommand manualDeleteCommand;
        private ICommand helpCommand;
        private ICommand fullImageCommand;
        private ICommand playVideoCommand;
        private ICommand updateCheckCommand;
        private ICommand downloadDtaCommand;
        private ICommand unpublishCommand;
        private ICommand publishCommand;
        private ICommand limitedPublishCommand;
        private ICommand captureCommand;
        private ICommand testCommand;
        private ICommand reloadImageUser;
        private ICommand reloadImageRooms;
        private ICommand reloadImageManualList;
        private ICommand reloadImageManual;
        private ICommand reloadImageClips;
        private ICommand reloadImageAll;
        private ICommand crashImages;
        private ICommand crashCommand;
        private ICommand settingsCommand;
        private ICommand syncCommand;
        private ICommand selectPicturesCommand;
        private ICommand addStepCommand;
        private ICommand uploadCommand;
        private ICommand stepDeleteCommand;

        // Never set: the crash test (crash2) relies on showing it failing.
        private Window crashW;

        public ICommand SettingsCommand
        {
            get { return settingsCommand ?? (settingsCommand = new RelayCommand(() =>
                    {
                        settings();
                    })); }
        }

        public ICommand SyncCommand
        {
            get { return syncCommand ?? (syncCommand = new RelayCommand(() =>
                    {
                        Sync2();
                    })); }
        }

        public ICommand SelectPicturesCommand
        {
            get { return selectPicturesCommand ?? (selectPicturesCommand = new RelayCommand(() =>
                    {
                        selectPictures();
                    })); }
        }

        /// <summary>
        /// A new step of the open manual, made in StepDetailDialog's create mode; it joins the
        /// manual's steps only when the dialog is confirmed.
        /// </summary>
        public ICommand AddStepCommand
        {
            get { return addStepCommand ?? (addStepCommand = new RelayCommand(() =>
                    {
                        IxranexStep step = new IxranexStep(SelectedManual);
                        StepDetailDialog sdialog = new StepDetailDialog(View, step, StepDetailDialog.DetailType.Create);
                        if (sdialog.ShowDialog() == true)
                        {
                            Steps.Add(step);
                        }
                        View.GaSendScreenName();
                    })); }
        }

        public ICommand UploadCommand
        {
            get { return uploadCommand ?? (uploadCommand = new RelayCommand<object>(arg =>
                    {
                        uploadManual2(arg as IxranexManual);
                    })); }
        }

        // The parameter is the ListBoxItem of the step or clip, as the list templates hand it.
        public ICommand StepDeleteCommand
        {
            get { return stepDeleteCommand ?? (stepDeleteCommand = new RelayCommand<object>(arg =>
                    {
                        stepDelete(arg);
                    })); }
        }

        #endregion
    }
}
