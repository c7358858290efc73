namespace QuadaNor {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Automation.Peers;
    using System.Windows.Automation.Provider;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Forms;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Imaging;
    using System.Windows.Shell;
    using System.Windows.Threading;
    using Comm;
    using Comm.Enum;
    using Dialog;
    using Microsoft.Win32;
    using Model;
    using Newtonsoft.Json.Linq;
    using Properties;
    using Size = System.Windows.Size;
    using Point = System.Windows.Point;
    using Application = System.Windows.Application;
    using Brush = System.Windows.Media.Brush;
    using Brushes = System.Windows.Media.Brushes;
    using Button = System.Windows.Controls.Button;
    using ListBox = System.Windows.Controls.ListBox;
    using RadioButton = System.Windows.Controls.RadioButton;
    using Cursors = System.Windows.Input.Cursors;
    using KeyEventArgs = System.Windows.Input.KeyEventArgs;
    using MouseEventArgs = System.Windows.Input.MouseEventArgs;
    using DragEventArgs = System.Windows.DragEventArgs;
    using DragDropEffects = System.Windows.DragDropEffects;
    using DataFormats = System.Windows.DataFormats;
    using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
    using ViewModel;
    using View;
    using QuadaNorLib;
    using System.Runtime.InteropServices;
    using System.ComponentModel.Design;
    using H.NotifyIcon;
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow {
        /// <summary>
        /// Taken from the XAML DataContext in the constructor; it stays null in a window created
        /// for a second app instance, which is why Closing and Closed return early when it is null.
        /// </summary>
        private MainViewModel vm;
        private App app;
        /// <summary>
        /// Set when the saved window rectangle, converted to device pixels, lies wholly inside one
        /// screen; only then are the saved position, size and column widths applied.
        /// </summary>
        private bool screenRestored=false;
        /// <summary>
        /// Set in Loaded; Sort_Checked ignores radio-button events raised before then, because
        /// customSorter is only created after InitializeComponent.
        /// </summary>
        private bool loaded = false;
        /// <summary>
        /// Held open from the constructor until Closing, which closes it and deletes the _._ file
        /// in the image working folder.
        /// </summary>
        private FileStream lockFile = null;
        /// <summary>
        /// The tile view is created on first use and then reused, so switching views with
        /// ViewButton_Clicked keeps the same control instance and its state.
        /// </summary>
        public ManualView1 TileView {
            get {
                if (manualView1 == null) {
                    manualView1 = new ManualView1();
                }
                return manualView1;
            }
        }
        private ManualView1 manualView1 = null;
        /// <summary>
        /// Same lazy pattern for the list view, which is the view shown at start.
        /// </summary>
        public ManualView3 ListView {
            get {
                if (manualView3 == null) {
                    manualView3 = new ManualView3();
                }
                return manualView3;
            }
        }
        private ManualView3 manualView3 = null;
        /// <summary>
        /// The record button's text brush as it was in Loaded, so the states that end a recording
        /// can replace the orange recording colour with it.
        /// </summary>
        private Brush orgBrush;
        /// <summary>
        /// Start and stop icons for the record button, looked up from resources in Loaded.
        /// </summary>
        private BitmapImage IconVideoStart;
        private BitmapImage IconVideoStop;
        /// <summary>
        /// True while this window's handler is attached to KeyHooker; postCheckIn uses it to detach
        /// and unhook before hooking again, so a repeated check-in does not attach the handler
        /// twice.
        /// </summary>
        private bool keyHooked = false;
        /// <summary>
        /// Last window state that was not minimized, kept by StateChanged; video capture and the
        /// Ctrl hotkey return to it after minimizing the window.
        /// </summary>
        internal WindowState lastWindowState;
        /// <summary>
        /// While true together with draggedManual, releasing the left button over the manual list
        /// selects that manual; starting a new manual drag clears both.
        /// </summary>
        internal bool manualListDrag = false;
        internal IxranexManual draggedManual = null;
        /// <summary>
        /// Set by a clipboard double-click so that the next left button press on the clipboard list
        /// is ignored once instead of starting a drag.
        /// </summary>
        private bool doubleClick = false;
        public MainWindow() {
            // A second app instance returns before InitializeComponent, leaving vm null and the
            // controls unbuilt.
            app = (App)Application.Current;
            if (!app.isNew) { // not new app instance
                return;
            }
            InitializeComponent();
            vm = (MainViewModel) DataContext;
            vm.View = this;
            // A GUID is generated once and saved, so it stays the same across later runs.
            if (string.IsNullOrEmpty(Properties.Settings.Default.GUID2)) {
                Properties.Settings.Default.GUID2 = System.Guid.NewGuid().ToString();
                Properties.Settings.Default.Save();
            }
            // Each Init flag makes its folder default apply only on first run; after that the
            // user's saved folder is kept even if it differs.
            if (!Properties.Settings.Default.SettingCapture2DiskInit) {
                Properties.Settings.Default.SettingCapture2DiskInit = true;
                Properties.Settings.Default.SettingCapture2DiskFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures) + @"\Ixranex";
                Properties.Settings.Default.Save();
            }
            if (!Properties.Settings.Default.SettingVideo2DiskInit) {
                Properties.Settings.Default.SettingVideo2DiskInit = true;
                Properties.Settings.Default.SettingVideo2DiskFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyVideos) + @"\Ixranex";
                Properties.Settings.Default.Save();
            }
            if (!Properties.Settings.Default.SettingVideoEditInit) {
                Properties.Settings.Default.SettingVideoEditInit = true;
                Properties.Settings.Default.SettingVideoStore = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyVideos) + @"\IxranexWork";
                // Folder creation failures are ignored here; the path is still stored in the
                // setting.
                try {
                    System.IO.Directory.CreateDirectory(Properties.Settings.Default.SettingVideoStore);
                }
                catch (Exception) {
                }
                // The temp folder is placed under the MyDocument setting rather than under a
                // system special folder.
                Properties.Settings.Default.SettingVideoTemp = Properties.Settings.Default.MyDocument+@"\VideoTemp";
                try {
                    System.IO.Directory.CreateDirectory(Properties.Settings.Default.SettingVideoTemp);
                }
                catch (Exception) {
                }
                Properties.Settings.Default.Save();
            }
            if (!Properties.Settings.Default.SettingImportInit) {
                Properties.Settings.Default.SettingImportInit = true;
                Properties.Settings.Default.SettingImportTemp = Properties.Settings.Default.MyDocument + @"\ImportTemp";
                try {
                    System.IO.Directory.CreateDirectory(Properties.Settings.Default.SettingImportTemp);
                }
                catch (Exception) {
                }
                Properties.Settings.Default.Save();
            }
            // A zero width means no geometry has been saved yet, so the XAML default position and
            // size are kept.
            if (Settings.Default.Window_Width != 0.0) {
                var window = new System.Windows.Interop.WindowInteropHelper(System.Windows.Application.Current.MainWindow);
                Graphics graphics = Graphics.FromHwnd(window.Handle);
                // Saved values are in WPF units of 1/96 inch while Screen.Bounds is in device
                // pixels, so they are scaled by DPI first; at 144 DPI a saved left of 100 becomes
                // 150 pixels.
                System.Drawing.Rectangle rect = new System.Drawing.Rectangle((int)(Settings.Default.Window_Left* graphics.DpiX / 96), (int)(Settings.Default.Window_Top*graphics.DpiY/96), (int)(Settings.Default.Window_Width * graphics.DpiX / 96), (int)(Settings.Default.Window_Height * graphics.DpiY/96));
                Screen[] screens = Screen.AllScreens;
                screenRestored = false;
                // The rectangle must fit entirely inside one screen; a window that straddled two
                // monitors, or sat on a monitor no longer attached, is not restored.
                foreach(Screen screen in screens) {
                    if (screen.Bounds.Contains(rect)) {
                        screenRestored = true;
                        break;
                    }
                }
                if(screenRestored) {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = Settings.Default.Window_Left;
                    Top = Settings.Default.Window_Top;
                    Width = Settings.Default.Window_Width;
                    Height = Settings.Default.Window_Height;
                    // For the room and manual columns the Exp flag means collapsed, so the column
                    // shrinks to MinWidth while Tag keeps the saved width for reopening.
                    column0.Width = Settings.Default.Window_Col0_Exp ? new GridLength(column0.MinWidth) : new GridLength(Settings.Default.Window_Col0);
                    column0.Tag = Settings.Default.Window_Col0;
                    column1.Width = Settings.Default.Window_Col1_Exp ? new GridLength(column1.MinWidth) : new GridLength(Settings.Default.Window_Col1);
                    column1.Tag = Settings.Default.Window_Col1;
                    // The clip column works the other way round: its Exp flag means open, so it
                    // gets the saved width when true and MinWidth when false.
                    column3.Width = Settings.Default.Window_Col3_Exp ? new GridLength(Settings.Default.Window_Col3) : new GridLength(column3.MinWidth);
                    column3.Tag = Settings.Default.Window_Col3;
                    this.expRoom.IsChecked = Settings.Default.Window_Col0_Exp;
                    this.expManual.IsChecked = Settings.Default.Window_Col1_Exp;
                    this.expClip.IsChecked = Settings.Default.Window_Col3_Exp;
                }
            }
            // The maximized state is applied even when the saved rectangle was rejected.
            if (Properties.Settings.Default.Window_Maximized) {
                WindowState = WindowState.Maximized;
            }

            manualView.Content = this.ListView;
            // Live grouping and sorting re-evaluate a room's group and position when its
            // properties change, not only when items are added or removed.
            RoomList.Items.IsLiveGrouping = true;
            RoomList.Items.IsLiveSorting = true;
            var vw = CollectionViewSource.GetDefaultView(vm.Rooms);
            // Rooms are grouped by Status through StatusToGroupConverter, then ordered by S0to2
            // and then by Name_Count.
            vw.GroupDescriptions.Add(new PropertyGroupDescription("Status", new StatusToGroupConverter()));
            vw.SortDescriptions.Add(new SortDescription("S0to2", ListSortDirection.Ascending));
            vw.SortDescriptions.Add(new SortDescription("Name_Count", ListSortDirection.Ascending));
            vw.Culture = System.Globalization.CultureInfo.CurrentUICulture;

            ManualList.Items.IsLiveFiltering = true;
            ManualList.Items.IsLiveSorting = true;
            // The view is cast to ListCollectionView because that type offers CustomSort; sorting
            // and filtering share one CustomSortFilter, which the search and sort handlers later
            // change before refreshing.
            var vw2 = CollectionViewSource.GetDefaultView(vm.Manuals) as ListCollectionView;
            vw2.Culture = System.Globalization.CultureInfo.CurrentUICulture;

            customSorter = new CustomSortFilter();
            vw2.CustomSort = customSorter;
            vw2.Filter = customSorter.CustomFilter;
            // The lock file is created and kept open; if creating it fails, the error is ignored
            // and lockFile stays null, so Closing skips the delete.
            try {
                lockFile = System.IO.File.Create(IxranexImage.workingDir + @"\Images\_._");
            }
            catch {
            }

        }

        /// <summary>
        /// Toolbar elements whose hit testing setUiInterraction switches off while a video target
        /// is chosen or a recording runs; filled in Loaded.
        /// </summary>
        FrameworkElement[] felements;
        /// <summary>
        /// True from area selection until the recording ends or is canceled; while it is set,
        /// Closing cancels every close attempt.
        /// </summary>
        internal bool isRecording = false;
        private CustomSortFilter customSorter;

        private void ixranexWindow_Loaded(object sender, EventArgs e) {
            loaded = true;
            // The brush is saved before any recording can turn the text orange.
            orgBrush = txtBtnRecord.Foreground;
            IconVideoStart = FindResource("IconVideoStart") as BitmapImage;
            IconVideoStop = FindResource("IconVideoStop") as BitmapImage;
            felements = new FrameworkElement[] { btnSearch, txtSearch, btnSearchClear, menuHome,
                btnSetting, btnSync, detailIcon, btnTile, btnCapture, btnRecord, btnSelect, btnAddStep, btnUpload, btnUnpublish, btnPublish,
                btnHelp
            };
        }
        // manual sort
        private void Sort_Checked(object sender, RoutedEventArgs e) {
            if (!loaded) {
                return;
            }
            // Tag selects the order: Name sorts by title and Edit by last content edit, newest
            // first; Refresh re-sorts the view with the changed flag.
            RadioButton control = sender as RadioButton;
            if (control != null) {
                switch ((string)control.Tag) {
                    case "Name":
                        var vw = CollectionViewSource.GetDefaultView(vm.Manuals);
                        customSorter.CompFlag = true;
                        vw.Refresh();
                        break;
                    case "Edit":
                        var vw2 = CollectionViewSource.GetDefaultView(vm.Manuals);
                        customSorter.CompFlag = false;
                        vw2.Refresh();
                        break;
                }
            }
        }
        private void txtSearch_KeyDown(object sender, KeyEventArgs e) {
            // Enter in the search box runs the same search as the button.
            if(e.Key == Key.Return) {
                btnSearch_Click(sender, null);
            }
        }

        private void btnSearch_Click(object sender, RoutedEventArgs e) {
            // The text is stored on the shared filter and the view is refreshed, so CustomFilter
            // re-tests every manual against it.
            var filterText = txtSearch.Text;
            customSorter.filterText = filterText;
            var vw = CollectionViewSource.GetDefaultView(vm.Manuals);
            vw.Refresh();
        }

        /// <summary>
        /// Only empties the box and focuses it; the current filter stays in place until a search is
        /// run.
        /// </summary>
        private void btnSearchClear_Click(object sender, RoutedEventArgs e) {
            txtSearch.Text = "";
            txtSearch.Focus();
        }
        /// <summary>
        /// Empties the box and runs the search, which with empty text lets every manual through.
        /// </summary>
        internal void clearSearch() {
            txtSearch.Text = "";
            btnSearch_Click(null, null);
        }
        /// <summary>
        /// Chooses how the session starts once the window is shown: by default from saved local
        /// data, while holding Shift with a saved user ID opens StartDialog to pick the start
        /// action. Each successful path hooks the capture key, sets the tracker user and checks for
        /// updates. If every path fails, the check-in dialog is shown and the window closes when
        /// that fails too.
        /// </summary>
        private void ixranexWindow_ContentRendered(object sender, EventArgs e) {
            EnumStartAction action = EnumStartAction.StartFromLocalData;
            if (Properties.Settings.Default.CheckInUserID != 0 && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) {
                var dialog = new StartDialog(this, true, true, Properties.Settings.Default.MyOfflineMode);
                dialog.ShowDialog();
                base.GaSendScreenName();
                action = dialog.StartAction;
            }
            if(action== EnumStartAction.StartFromLocalData) {
                // Local data is used only in offline mode with a saved offline file that still
                // exists; otherwise, or when loading fails, control falls through to the check-in
                // dialog.
                if (Properties.Settings.Default.MyOfflineMode && !string.IsNullOrEmpty(Properties.Settings.Default.MyOfflineFile) && System.IO.File.Exists(Properties.Settings.Default.MyOfflineFile)) {
                    var fileName = Properties.Settings.Default.MyOfflineFile;
                    if (vm.loadVmData(IxranexImage.workingDir, fileName, Properties.Settings.Default.CheckInUserID)) {
                        postCheckIn();
                        try {
                            Trace.TraceWarning(vm.User.Id.ToString());
                        }
                        catch { }
                        app.tracker.UserID = vm.User.Id.ToString();
                        base.GaSendScreenName();
                        // A true result offers the update unless the user turned update notices
                        // off and also skipped exactly this web version.
                        bool? available = vm.UpdatedDtaAvailable();
                        if (available == true) {
                            if (!Settings.Default.VersionDoNotShowUpdate || Properties.Settings.Default.VersionSkipNo != vm.WebDtaVersion) {
                                vm.updateCheck();
                            }
                        }
                        // The update runs on its own thread; its first argument is true when
                        // availability came back null, followed by the loaded user and group IDs.
                        HandleDtaUserGroupUpdate(available==null,vm.User.Id, vm.Group.Id);
                        Focus();
                        return;
                    }
                }
            }
            CommServiceResult res = null;
            // Reuses the session saved by an exit without check-out; on success it returns just
            // like the local-data path.
            if (action == EnumStartAction.StartFromSameCheckIn) {
                if (vm.CheckInCont(Properties.Settings.Default.CheckInUserID, Properties.Settings.Default.CheckInGroupID
                    , Properties.Settings.Default.authenticityToken
                    , Properties.Settings.Default.CheckInCookie, Properties.Settings.Default.CheckInDomain
                    , ref res)) {
                    postCheckIn();
                    try {
                        Trace.TraceWarning(vm.User.Id.ToString());
                    } catch { }
                    app.tracker.UserID = vm.User.Id.ToString();
                    base.GaSendScreenName();
                    bool? available = vm.UpdatedDtaAvailable();
                    if (available == true) {
                        if (!Settings.Default.VersionDoNotShowUpdate || Properties.Settings.Default.VersionSkipNo != vm.WebDtaVersion) {
                            vm.updateCheck();
                        }
                    }
                    Focus();
                    return;
                }
                // A failure that produced a result shows a network, server or generic message, and
                // the code then falls through to a fresh check-in.
                if (res != null) {
                    if (!vm.IsNetworkAvailable) {
                        var msg = Properties.Resources.MessageNoNetwork;
                        var errd = new MessageDialog(this, msg, "E001");
                        errd.ShowDialog();
                    }
                    else if (res.isServerErr()) {
                        var msg = Properties.Resources.MessageServerError;
                        var errd = new MessageDialog(this, msg, "E001");
                        errd.ShowDialog();
                    }
                    else {
                        var errd = new MessageDialog(this, ErrorMessageType.FailToCheckIn, "E001");
                        errd.ShowDialog();
                    }
                }
            }
            // A fresh check-in is also the fallback for every failed path above.
            var IsNewCheckIn = CheckIn();
            if (IsNewCheckIn) {
                try {
                    Trace.TraceWarning(vm.User.Id.ToString());
                } catch { }
                base.GaSendScreenName();
                app.tracker.UserID = vm.User.Id.ToString();
                bool? available = vm.UpdatedDtaAvailable();
                if (available == true) {
                    if (!Settings.Default.VersionDoNotShowUpdate || Properties.Settings.Default.VersionSkipNo != vm.WebDtaVersion) {
                        vm.updateCheck();
                    }
                }
                Focus();
            }
            // Closing here ends the app when the user cancels or fails every check-in attempt.
            if (!IsNewCheckIn) {
                Close();
            }

        }
        /// <summary>
        /// Shows the check-in dialog up to three times, refilling it with the previously typed
        /// group, ID and password after each failure. Canceling the dialog ends the loop. On
        /// success it stores the IDs and a password hash, hooks the capture key and returns true.
        /// </summary>
        internal bool CheckIn() {
            bool result = false;
            CommServiceResult res = null;
            string checkInID = "";
            string groupID = "";
            string password = "";
            for (int i = 0; i < 3; i++) {
                var dialog = new CheckInDialog(false);
                dialog.Owner = this;
                dialog.GroupID = groupID;
                dialog.CheckInID = checkInID;
                dialog.Password = password;               
                var dr = dialog.ShowDialog();
                base.GaSendScreenName();
                if (dr != true) {
                    break;
                }

                checkInID = dialog.CheckInID;
                groupID=dialog.GroupID;
                password=dialog.Password;
                if (vm.CheckIn3(dialog.GroupID, dialog.CheckInID, dialog.Password
                    , ref res)) {
                    Properties.Settings.Default.LastGroupID = dialog.GroupID;
                    Properties.Settings.Default.LastCheckInID= dialog.CheckInID;
                    // The setting holds the random salt, then the salted PBKDF2 hash, as hex.
                    var pbkdf2 = new Rfc2898DeriveBytes(dialog.Password, 16, 10000, HashAlgorithmName.SHA256);
                    var hashed = pbkdf2.Salt.Concat(pbkdf2.GetBytes(32)).ToArray();
                    StringBuilder sb = new StringBuilder();
                    for (var j=0;j<hashed.Length;j++) {
                        sb.Append(hashed[j].ToString("x2"));
                    }
                    Properties.Settings.Default.PasswordHash = sb.ToString();
                    Properties.Settings.Default.Save();
                    postCheckIn();
                    result = true;
                    break;
                }
                // Failures are reported in this order: no network; then 404 or 403 with the login
                // name taken from the response; then proxy authentication; then server errors; and
                // finally a generic message.
                if (!vm.IsNetworkAvailable) {
                    var msg = Properties.Resources.MessageNoNetwork;
                    var errd = new MessageDialog(this, msg, "E000");
                    errd.ShowDialog();
                }
                else if (res.statusCode == System.Net.HttpStatusCode.NotFound || res.statusCode == System.Net.HttpStatusCode.Forbidden) {
                    var loginId = res.response;
                    var msg = string.Format(Properties.Resources.MessageLoginError, loginId);
                    var errd = new MessageDialog(this, msg, "E000");
                    errd.ShowDialog();
                }
                else if(res.statusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired) {
                    var errd = new MessageDialog(this, ErrorMessageType.NeedProxyAuthentication, "E407");
                    errd.ShowDialog();
                }
                else if(res.isServerErr()) {
                    var msg = Properties.Resources.MessageServerError;
                    var errd = new MessageDialog(this, msg, "E000");
                    errd.ShowDialog();
                }
                else {
                    var errd = new MessageDialog(this, ErrorMessageType.FailToCheckIn, "E000");
                    errd.ShowDialog();
                }
            }
            return result;
        }
        /// <summary>
        /// Runs after every successful start or check-in. It selects the first room once pending
        /// dispatcher work has run, reinstalls the keyboard hook for the chosen capture key, marks
        /// the cache manager initialized and starts the background checks.
        /// </summary>
        private void postCheckIn() {
            Application.Current.Dispatcher.InvokeAsync(() => {
                RoomList.SelectedIndex = 0;
            }, DispatcherPriority.Normal);
            // Detaching before attaching stops a repeated check-in from handling each key press
            // twice.
            if (keyHooked) {
                KeyHooker.PrintScreenBtnEvent -= PrintScreenEvent;
                KeyHooker.UnHookKeyboard();
                keyHooked = false;
            }
            KeyHooker.PrintScreenBtnEvent += PrintScreenEvent;
            uint key = 0x2C;   // PrintScreen
            // SettingCapture values 0, 1 and 2 choose PrintScreen, F11 and F12; any other value
            // keeps PrintScreen.
            switch (Properties.Settings.Default.SettingCapture) {
                case 0:
                    key = 0x2C;
                    break;
                case 1:
                    key = 0x7A;   // F11
                    break;
                case 2:
                    key = 0x7B;   // F12
                    break;
            }
            KeyHooker.HookKeyboard(this, key);
            keyHooked = true;
            // The key is also kept on the view model, which passes it to the recording balloon
            // when a recording waits for its start key.
            vm.PrintKey = key;
            IxranexCacheMgr.Initialized = true;
            vm.startBackgroundChecks();
        }
        /// <summary>
        /// Runs DtaUserGroupUpdate on a background thread so the UI is not blocked; the three
        /// values travel together in one object array.
        /// </summary>
        private void HandleDtaUserGroupUpdate(bool dta = false, int userId = 0, int groupId = 0) {
            var thread = new System.Threading.Thread(vm.DtaUserGroupUpdate);
            thread.IsBackground = true;
            thread.Start(new object[] { dta, userId, groupId });
        }
        /// <summary>
        /// Close sequence: refuse while recording, confirm unsynced changes, release the lock file,
        /// pick an exit action, save the layout, then check out, keep the session or save offline
        /// data. A secondary instance, whose vm is null, closes without any of this.
        /// </summary>
        private void ixranexWindow_Closing(object sender, CancelEventArgs e) {
            if (isRecording) {
                e.Cancel = true;
                return;
            }
            if (vm == null) {
                return;
            }
            if (vm.needToRefresh()) {
                var confirm = new ConfirmDialog(this, Properties.Resources.MessageNeedToSync);
                if (confirm.ShowDialog() != true) {
                    e.Cancel = true;
                    return;
                }
            }
            if (lockFile != null) {
                lockFile.Close();
                System.IO.File.Delete(IxranexImage.workingDir + @"\Images\_._");
                lockFile = null;
            }
            // When not checked in, the only action is a full check-out, which just clears the
            // saved session.
            EnumExitAction exitAction = EnumExitAction.ExitWithCheckOut;
            if (CommService.getSvc().checked_in) {
                exitAction = (EnumExitAction)Settings.Default.ExitSetting;
                bool doNotAsk = Settings.Default.ExitDoNotAsk;
                // The exit dialog is skipped when the user chose not to be asked again, unless
                // Shift is held.
                if (!doNotAsk || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) {
                    var dialog = new ExitDialog(this);
                    dialog.ExitAction = exitAction;
                    dialog.IsDoSameNext = doNotAsk;
                    var dr = dialog.ShowDialog();
                    base.GaSendScreenName();
                    if (dr != true) {
                        e.Cancel = true;
                        return;
                    }
                    exitAction = dialog.ExitAction;
                    Settings.Default.ExitSetting = (byte)exitAction;
                    Settings.Default.ExitDoNotAsk = dialog.IsDoSameNext;
                }
            }
            else {
                exitAction = EnumExitAction.ExitWithCheckOut;
            }
            // Position and size are stored only in the Normal state, so closing while maximized or
            // minimized keeps the last normal geometry.
            if (WindowState == WindowState.Normal) {
                Settings.Default.Window_Left = Left;
                Settings.Default.Window_Top = Top;
                Settings.Default.Window_Width = Width;
                Settings.Default.Window_Height = Height;
            }
            if (WindowState == WindowState.Normal || WindowState == WindowState.Maximized) {
                Settings.Default.Window_Col0_Exp = expRoom.IsChecked == true;
                Settings.Default.Window_Col1_Exp = expManual.IsChecked == true;
                Settings.Default.Window_Col3_Exp = expClip.IsChecked == true;
                // A collapsed room or manual column saves its Tag, the width it had before
                // collapsing, so reopening after restart gives that width rather than MinWidth.
                Settings.Default.Window_Col0 = (expRoom.IsChecked == true && column0.Tag != null) ? (double)column0.Tag : column0.ActualWidth;
                Settings.Default.Window_Col1 = (expManual.IsChecked == true && column1.Tag != null) ? (double)column1.Tag : column1.ActualWidth;
                // The clip column is collapsed when unchecked, so the checkbox test is inverted
                // here.
                Settings.Default.Window_Col3 = (expClip.IsChecked == false && column3.Tag != null) ? (double)column3.Tag : column3.ActualWidth;
            }
            Settings.Default.Window_Maximized = WindowState == WindowState.Maximized;
            // The cache manager is stopped before any exit action runs.
            IxranexCacheMgr.Initialized = false;
            IxranexCacheMgr.Running = false;
            string offlineFile = null;
            bool offlineMode = false;
            switch (exitAction) {
                // A full check-out clears every stored session value, so the next start cannot
                // reuse the session.
                case EnumExitAction.ExitWithCheckOut:
                    if (CommService.getSvc().checked_in) {
                        CommService.getSvc().CheckOut();
                    }
                    Settings.Default.CheckInGroupID = 0;
                    Settings.Default.CheckInGroupJson = "";
                    Settings.Default.CheckInUserID = 0;
                    Settings.Default.CheckInUserJson = "";
                    Settings.Default.CheckInCookie = null;
                    Settings.Default.CheckInDomain = null;
                    Settings.Default.authenticityToken = null;
                    offlineMode = false;
                    break;
                // Keeps the session token, cookie and domain plus the group and user as JSON;
                // StartFromSameCheckIn uses them on the next start.
                case EnumExitAction.ExitWithoutCheckOut: {
                        string token, cookie, domain;
                        CommService.getSvc().getSession(out token, out cookie, out domain);
                        Settings.Default.CheckInCookie = cookie;
                        Settings.Default.CheckInDomain = domain;
                        Settings.Default.authenticityToken = token;
                        Settings.Default.CheckInGroupID = vm.Group.Id;
                        var json = new JObject();
                        vm.Group.ToJObject(json);
                        Settings.Default.CheckInGroupJson = json.ToString();
                        Settings.Default.CheckInUserID = vm.User.Id;
                        json = new JObject();
                        vm.User.ToJObject(json);
                        Settings.Default.CheckInUserJson = json.ToString();
                        offlineMode = false;
                    }
                    break;
                // Keeps the session and IDs but not the JSON, and writes all data to a file so
                // that the next start can load it in offline mode.
                case EnumExitAction.ExitSaveAndWoCheckOut: {
                        string token, cookie, domain;
                        CommService.getSvc().getSession(out token, out cookie, out domain);
                        Settings.Default.CheckInCookie = cookie;
                        Settings.Default.CheckInDomain = domain;
                        Settings.Default.authenticityToken = token;
                        Settings.Default.CheckInGroupID = vm.Group.Id;
                        Settings.Default.CheckInGroupJson = "";
                        Settings.Default.CheckInUserID = vm.User.Id;
                        Settings.Default.CheckInUserJson = "";
                        // A timestamp names the file; colons are replaced because Windows file
                        // names cannot contain them.
                        offlineFile = IxranexBaseModel.getTimeStamp().Replace(":", "_");
                        offlineFile = Settings.Default.MyDocument + @"\" + offlineFile;
                        // Up to four save attempts are made. Each of the first three failures
                        // shows a disk-full or general error with a retry button. The fourth
                        // failure gives up and clears the file name, so no offline start is
                        // recorded.
                        for (int retry = 0; retry < 4; retry++) {
                            Exception saveError = vm.saveVmData(IxranexImage.workingDir, offlineFile);
                            if (saveError == null) {
                                try {
                                    Trace.TraceInformation("offline mode");
                                } catch { }
                                offlineMode = true;
                                break;
                            }
                            try {
                                Trace.TraceError("saveVmData error \n" + saveError.ToString());
                            } catch { }
                            if (retry < 3) {
                                if (Win32.IsDiskFull(saveError)) {
                                    var errd = new MessageDialog(this, Properties.Resources.MessageSaveDiskFull, "E055", Properties.Resources.MessageError, Properties.Resources.MessageRetry);
                                    errd.ShowDialog();
                                }
                                else {
                                    var errd = new MessageDialog(this, Properties.Resources.MessageSaveError, "E056", Properties.Resources.MessageError, Properties.Resources.MessageRetry);
                                    errd.ShowDialog();
                                }
                            }
                            else {
                                var errd = new MessageDialog(this, Properties.Resources.MessageNoSave, "E057");
                                errd.ShowDialog();
                                offlineFile = null;
                            }
                            offlineMode = false;
                        }
                    }
                    break;
            }
            // The previous offline file is deleted whatever the exit action; a new save, if there
            // is one, has a different timestamp name.
            if (!string.IsNullOrEmpty(Settings.Default.MyOfflineFile) && System.IO.File.Exists(Settings.Default.MyOfflineFile)) {
                try {
                    System.IO.File.Delete(Settings.Default.MyOfflineFile);
                } catch {
                }
            }
            Settings.Default.MyOfflineFile = offlineFile;
            Settings.Default.MyOfflineMode = offlineMode;
            Settings.Default.Save();
            // Stored videos are removed unless their data was just saved for offline use.
            if (!offlineMode) {
                vm.removeAllVideos();
            }
        }
        /// <summary>
        /// Unhooks the keyboard, disposes the tray icon and deletes the whole working folder,
        /// ignoring delete errors.
        /// </summary>
        private void ixranexWindow_Closed(object sender, EventArgs e) {
            if (vm == null) {
                return;
            }
            KeyHooker.UnHookKeyboard();
            IxranexIcon.Dispose();
            IxranexCacheMgr.Running = false;
            try {
                System.IO.Directory.Delete(IxranexImage.workingDir, true);
            } catch {
            }
        }
        /// <summary>
        /// Leaving the minimized state closes any open capture dialog; the window state is kept in
        /// lastWindowState whenever it is not minimized.
        /// </summary>
        private void ixranexWindow_StateChanged(object sender, EventArgs e) {
            if (WindowState != WindowState.Minimized) {
                if (vm.CaptureDialog != null) {
                    vm.CaptureDialog.Close();
                    vm.CaptureDialog = null;
                }
                if (lastWindowState == WindowState.Minimized) {
                    base.GaSendScreenName();
                }
                lastWindowState = WindowState;
            }
        }
        private void ViewButton_Clicked(object sender, RoutedEventArgs e) {
            Button button = sender as Button;
            if (button != null) {
                // The button Tag picks the view, and the content presenter gets the lazily created
                // tile or list view.
                switch ((string)button.Tag) {
                    case "SmallIcon":
                        base.GaSendEvent(ScreenName, "TileView");
                        manualView.Content = this.TileView;
                        break;
                    case "DetailIcon":
                        base.GaSendEvent(ScreenName, "ListView");
                        manualView.Content = this.ListView;
                        break;
                }
            }
        }
        /// <summary>
        /// The hotkey is handled on the UI thread through InvokeAsync, so this returns at once
        /// whatever thread raised it; PrintScreenEvent2 reads the hotkey ID from sender.
        /// </summary>
        private void PrintScreenEvent(object sender, EventArgs e) {
            Application.Current.Dispatcher.InvokeAsync(() => {
                PrintScreenEvent2(sender, e);
            });
        }

        /// <summary>
        /// Marks the hovered manual as a valid or invalid target. No item refuses the drag, the
        /// new-manual entry accepts only Office files, and other manuals accept what
        /// CheckDragDropDataManualList approves.
        /// </summary>
        private void ManualList_PreviewDragEnter(object sender, DragEventArgs e) {
            var list = sender as ItemsControl;
            if (list == null) {
                return;
            }
            var item = ExtensionMethods.GetItemData(list, e.OriginalSource as DependencyObject);
            if (item == null) {
                e.Effects = DragDropEffects.None;
                return;
            }
            if (item is aNewManual && !DragDropData.CheckDragDropDataForOffice(e)) {
                DragDropData.CreateOverAdorner(e.OriginalSource as DependencyObject, list, false);
                e.Effects = DragDropEffects.None;
                return;
            }
            DragDropData.CreateOverAdorner(e.OriginalSource as DependencyObject, list, DragDropData.CheckDragDropDataManualList(e));
        }
        private void ManualList_PreviewDragLeave(object sender, DragEventArgs e) {
            if (DragDropData._dragTargetAdorner != null) {
                DragDropData.CleanUpTargetAdorner();
            }
        }
        /// <summary>
        /// Refuses data that is neither manual-list data nor an Office file, and refuses a position
        /// over no item or over the new-manual entry without an Office file; it also keeps the drag
        /// preview under the pointer.
        /// </summary>
        private void ManualList_PreviewDragOver(object sender, DragEventArgs e) {
            if (!DragDropData.CheckDragDropDataManualList(e) && !DragDropData.CheckDragDropDataForOffice(e)) {
                e.Effects = DragDropEffects.None;
            }
            Point pos = PointToScreen(e.GetPosition(this));
            if (DragDropData._dragContentAdorner != null) {
                DragDropData._dragContentAdorner.SetScreenPosition(pos);
            }
            var list = sender as ItemsControl;
            if (list == null) {
                return;
            }
            var item = ExtensionMethods.GetItemData(list, e.OriginalSource as DependencyObject);
            if (item == null) {
                e.Effects = DragDropEffects.None;
            }
            if (item is aNewManual && !DragDropData.CheckDragDropDataForOffice(e)) {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }
        /// <summary>
        /// Applies a drop on a manual. Office files are imported, clips and steps are copied into
        /// new steps, and media files become new steps. Each branch calls CleanUpData before
        /// returning.
        /// </summary>
        private void ManualList_PreviewDrop(object sender, DragEventArgs e) {
            var list = sender as ItemsControl;
            if (list == null) {
                DragDropData.CleanUpData();
                return;
            }
            var manual = ExtensionMethods.GetItemData(list, e.OriginalSource as DependencyObject) as IxranexManual;
            if (manual == null) {
                DragDropData.CleanUpData();
                return;
            }
            if (manual is aNewManual && !DragDropData.CheckDragDropDataForOffice(e)) {
                DragDropData.CleanUpData();
                return;
            }
            if (DragDropData.CheckDragDropDataForOffice(e)) {
                if (manual is aNewManual) {
                    var officeFile = (e.Data.GetData(DataFormats.FileDrop) as string[])[0];
                    base.GaSendEvent("Drag&Drop", "DropFileToManualListNew");
                    vm.importOffice(manual, officeFile);
                    // If nothing is selected after the import, index 1 is chosen, the first entry
                    // after the new-manual entry that CustomSortFilter sorts first.
                    if (ManualList.SelectedIndex == -1) {
                        ManualList.SelectedIndex = 1;
                    }
                }
                else {
                    // Steps may not be loaded yet; they are loaded with a progress dialog first,
                    // and a cancel there stops the drop.
                    if (stepsLoadCanceled(manual)) {
                        DragDropData.CleanUpData();
                        return;
                    }
                    if (manual.Steps != null) {
                        var officeFile = (e.Data.GetData(DataFormats.FileDrop) as string[])[0];
                        base.GaSendEvent("Drag&Drop", "DropOfficeToManualList");
                        vm.importOffice(manual, officeFile);
                    }
                }
                DragDropData.CleanUpData();
                return;
            }
            // Tag, Links and OrgLinks are cleared on the dropped clip itself before it is copied
            // into a step with Id 0.
            var clip = (IxranexClip)e.Data.GetData(typeof(IxranexClip));
            if (clip != null) {
                clip.Tag = null;
                clip.Links = null;
                clip.OrgLinks = null;
                // A manual whose Id is -1 takes no clip, step or file drops; only the Office
                // branch above handles it.
                if (manual.Id != -1) {
                    if (stepsLoadCanceled(manual)) {
                        DragDropData.CleanUpData();
                        return;
                    }
                    if (manual.Steps != null) {
                        base.GaSendEvent("Drag&Drop", "DropClipToManualList");
                        var step = new IxranexStep(clip);
                        step.Id = 0;
                        step.setManual(manual);
                        // A positive image Id gets a new image with Id -2 and a Bitmap source
                        // type; a negative Id gets a plain copy; Id 0 is left as the step
                        // constructor set it.
                        if (step.Image.Id > 0) {
                            step.Image = new IxranexImage(step.Image);
                            step.Image.Id = -2;
                            step.Image.sourceType = IxranexImageSource.Bitmap;
                        }
                        else if (step.Image.Id < 0) {
                            step.Image = new IxranexImage(step.Image);
                        }
                        manual.Steps.Add(step);
                    }
                }
                DragDropData.CleanUpData();
                return;
            }
            var srcStep = (IxranexStep)e.Data.GetData(typeof(IxranexStep));
            if (srcStep != null) {
                srcStep.Tag = null;
                srcStep.Links = null;
                srcStep.OrgLinks = null;
                if (manual.Id != -1) {
                    if (stepsLoadCanceled(manual)) {
                        DragDropData.CleanUpData();
                        return;
                    }
                    if (manual.Steps != null) {
                        base.GaSendEvent("Drag&Drop", "DropStepToManualList");
                        var step = new IxranexStep(srcStep);
                        step.Id = 0;
                        step.setManual(manual);
                        // Moving a step from a long-text manual into a normal one shortens the
                        // title to 50 and the text to 200, as measured by GetTextLength.
                        if (srcStep.Manual.Is_long_text && !manual.Is_long_text) {
                            if (DragDropData.GetTextLength(step.Title) > 50) {
                                step.Title = DragDropData.AdjustText(step.Title, 50, false);
                            }
                            if (DragDropData.GetTextLength(step.Text) > 200) {
                                step.Text = DragDropData.AdjustText(step.Text, 200, false);
                            }
                        }
                        if (step.Image.Id > 0) {
                            step.Image = new IxranexImage(step.Image);
                            step.Image.Id = -2;
                            step.Image.sourceType = IxranexImageSource.Bitmap;
                        }
                        else if (step.Image.Id < 0) {
                            step.Image = new IxranexImage(step.Image);
                        }
                        manual.Steps.Add(step);
                    }
                }
                DragDropData.CleanUpData();
                return;
            }
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files != null) {
                if (manual.Id != -1) {
                    if (stepsLoadCanceled(manual)) {
                        DragDropData.CleanUpData();
                        return;
                    }
                    if (manual.Steps != null) {
                        base.GaSendEvent("Drag&Drop", "DropFilesToManualList");
                        // After the first image that fails to store, later images in the same drop
                        // are read but not added, and no further error is shown for them.
                        bool diskError = false;
                        foreach (string file in files) {
                            var fi = new FileInfo(file);
                            bool isImage = DragDropData.IsImageFileExtension(fi.Extension);
                            bool isVideo = DragDropData.IsVideoFileExtension(fi.Extension);
                            bool isAudio = DragDropData.IsAudioFileExtension(fi.Extension);
                            bool noMediaPlayer = false;
                            bool videoRejected = false;
                            bool done = false;
                            // A file can match several type checks; done becomes true if any
                            // loader succeeds, otherwise one error dialog names the file.
                            if (isImage) {
                                BitmapSource bitmap;
                                done = loadImageFile(file, out bitmap);
                                if (done && !diskError) {
                                    var step = new IxranexStep(manual);
                                    var image = new IxranexImage(bitmap);
                                    if (image.IsError()) {
                                        if (image.IsDiskFullError()) {
                                            vm.showDiskFullMessage("E066", null);
                                        }
                                        else {
                                            vm.showDiskIoErrMessage("E067", null);
                                        }
                                        diskError = true;
                                    }
                                    else {
                                        step.Image = image;
                                        manual.Steps.Add(step);
                                    }
                                }
                            }
                            if (isAudio) {
                                IxranexAudio audio;
                                if (loadAudioFile(file, out audio)) {
                                    done = true;
                                    var step = new IxranexStep(manual);
                                    step.Audio = audio;
                                    manual.Steps.Add(step);
                                }
                            }
                            if (isVideo) {
                                IxranexVideo video;
                                BitmapSource thumb;
                                if (loadVideoFile(file, out video, out thumb, out noMediaPlayer, out videoRejected)) {
                                    done = true;
                                    var step = new IxranexStep(manual);
                                    step.Video = video;
                                    if (thumb != null) {
                                        step.Image = new IxranexImage(thumb);
                                        step.Marking = null;
                                        step.Image.GenerateThumbnail();
                                    }
                                    manual.Steps.Add(step);
                                }
                            }
                            // The message text is picked by fileErrorMessage from the type flags
                            // and the video checker's results.
                            if (!done) {
                                var errd = new MessageDialog(this, fileErrorMessage(fi.Name, isImage, noMediaPlayer, videoRejected, isVideo, isAudio), "E031");
                                errd.ShowDialog();
                            }
                        }
                    }
                }
                DragDropData.CleanUpData();
                return;
            }
            DragDropData.CleanUpData();
        }
        /// <summary>
        /// Scrolls one small step per wheel notch of 120: a delta of 240 scrolls up twice, -120
        /// scrolls down once, and a partial delta such as 60 scrolls nothing. The event is marked
        /// handled in every case.
        /// </summary>
        private void ManualList_PreviewMouseWheel(object sender, MouseWheelEventArgs e) {
            var scroller = UIElementAutomationPeer.CreatePeerForElement(sender as ListBox).GetPattern(PatternInterface.Scroll) as IScrollProvider;
            int notches = e.Delta / 120;
            try {
                if (notches > 0) {
                    for (int i = 0; i < notches; i++) {
                        scroller.Scroll(ScrollAmount.NoAmount, ScrollAmount.SmallDecrement);
                    }
                }
                else {
                    for (int i = 0; i < -notches; i++) {
                        scroller.Scroll(ScrollAmount.NoAmount, ScrollAmount.SmallIncrement);
                    }
                }
            }
            catch {
            }
            e.Handled = true;
        }
        /// <summary>
        /// Records a possible drag start: the item under the pointer, its list, the screen position
        /// and the item index. The grab offset is scaled by 0.7, so a press 100 by 40 units into
        /// the item holds the preview 70 by 28 from the pointer.
        /// </summary>
        private void ManualList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            var list = sender as ItemsControl;
            var element = e.OriginalSource as FrameworkElement;
            if (list == null || element == null) {
                return;
            }
            DragDropData._draggedData = ExtensionMethods.GetItemData(list, element);
            if (DragDropData._draggedData == null) {
                return;
            }
            DragDropData._draggedItemsControl = list;
            DragDropData._initialPosition = PointToScreen(e.GetPosition(this));
            Point offset = ExtensionMethods.PointToItem(list, element, DragDropData._initialPosition.Value);
            offset.X = offset.X * 0.7;
            offset.Y = offset.Y * 0.7;
            DragDropData._mouseOffsetFromItem = offset;
            DragDropData._draggedItemIndex = ExtensionMethods.GetItemIndex(list, DragDropData._draggedData);
        }
        private void ManualList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            if (manualListDrag && draggedManual != null) {
                // ManualChanged runs only when the selection actually changed, and only after both
                // drag flags have been cleared.
                bool changed = vm.SelectedManual != draggedManual;
                if (changed) {
                    vm.SelectedManual = draggedManual;
                }
                manualListDrag = false;
                draggedManual = null;
                if (changed) {
                    vm.ManualChanged(vm.SelectedManual);
                }
            }
            DragDropData.CleanUpData();
        }
        /// <summary>
        /// Starts the drag once the pointer has moved past MovedEnoughForDrag with the button still
        /// down; holding Ctrl makes it a copy. A manual travels wrapped in DragDropManual, the type
        /// the room list accepts.
        /// </summary>
        private void ManualList_PreviewMouseMove(object sender, MouseEventArgs e) {
            var list = sender as ItemsControl;
            if (DragDropData._draggedData == null || !DragDropData._initialPosition.HasValue || list == null) {
                return;
            }
            Point pos = PointToScreen(e.GetPosition(this));
            if (!DragDropData.MovedEnoughForDrag(DragDropData._initialPosition.Value - pos)) {
                return;
            }
            if (e.LeftButton != MouseButtonState.Pressed) {
                DragDropData.CleanUpData();
                return;
            }
            var template = (DataTemplate)Application.Current.Resources["manualRoomTemplate"];
            DragDropData._dragContentAdorner = new DragContentAdorner(list, DragDropData._draggedData, template, DragDropData._mouseOffsetFromItem);
            DragDropData._dragContentAdorner.SetScreenPosition(pos);
            var effects = DragDropEffects.Move;
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) {
                effects = DragDropEffects.Copy;
            }
            var manual = DragDropData._draggedData as IxranexManual;
            if (manual != null) {
                manualListDrag = false;
                draggedManual = null;
                DragDrop.DoDragDrop(list, new DragDropManual(manual), effects);
            }
            DragDropData.CleanUpData();
        }

        /// <summary>
        /// Drop onto the clipboard list: clips are moved or copied within it, steps and manuals
        /// become new clips at the drop position, and files either replace the media of the clip
        /// under the pointer or become new clips.
        /// </summary>
        private void Clipboard_PreviewDrop(object sender, DragEventArgs e) {
            var list = sender as ItemsControl;
            if (list == null) {
                return;
            }
            var target = ExtensionMethods.GetItemData(list, e.OriginalSource as DependencyObject);
            var clip = (IxranexClip)e.Data.GetData(typeof(IxranexClip));
            if (clip != null) {
                int? index = ExtensionMethods.GetItemIndex(list, target);
                if (e.Effects == DragDropEffects.Move) {
                    base.GaSendEvent("Drag&Drop", "DropClipToClipboardWithMove");
                    ExtensionMethods.RemoveItem(list, DragDropData._draggedData);
                    // Removing the dragged clip shifts later items up by one, so moving the clip
                    // at index 1 onto index 4 inserts it at 3. With no target the index is null,
                    // the comparison is false and the clip is appended.
                    if (index > DragDropData._draggedItemIndex) {
                        index = index - 1;
                    }
                    insertOrAdd(list, index, clip);
                }
                else if (e.Effects == DragDropEffects.Copy) {
                    base.GaSendEvent("Drag&Drop", "DropClipToClipboardWithCopy");
                    // A copy gets Id 0 and its own image object under the same Id rules as the
                    // manual-list drop.
                    var copy = new IxranexClip(clip);
                    copy.Tag = null;
                    copy.Links = null;
                    copy.OrgLinks = null;
                    copy.Id = 0;
                    if (copy.Image.Id > 0) {
                        copy.Image = new IxranexImage(copy.Image);
                        copy.Image.Id = -2;
                        copy.Image.sourceType = IxranexImageSource.Bitmap;
                    }
                    else if (copy.Image.Id < 0) {
                        copy.Image = new IxranexImage(copy.Image);
                    }
                    insertOrAdd(list, index, copy);
                }
                DragDropData.CleanUpData();
                return;
            }
            var step = (IxranexStep)e.Data.GetData(typeof(IxranexStep));
            if (step != null) {
                base.GaSendEvent("Drag&Drop", "DropStepToClipboard");
                var newClip = new IxranexClip(step);
                newClip.Tag = null;
                newClip.Links = null;
                newClip.OrgLinks = null;
                // Title and text are bounded to 50 and 200, as measured by GetTextLength, before
                // the clip is added.
                if (DragDropData.GetTextLength(newClip.Title) > 50) {
                    newClip.Title = DragDropData.AdjustText(newClip.Title, 50, false);
                }
                if (DragDropData.GetTextLength(newClip.Text) > 200) {
                    newClip.Text = DragDropData.AdjustText(newClip.Text, 200, false);
                }
                newClip.Id = 0;
                if (newClip.Image.Id > 0) {
                    newClip.Image = new IxranexImage(newClip.Image);
                    newClip.Image.Id = -2;
                    newClip.Image.sourceType = IxranexImageSource.Bitmap;
                }
                else if (newClip.Image.Id < 0) {
                    newClip.Image = new IxranexImage(newClip.Image);
                }
                insertOrAdd(list, ExtensionMethods.GetItemIndex(list, target), newClip);
                DragDropData.CleanUpData();
                return;
            }
            var manual = (IxranexManual)e.Data.GetData(typeof(IxranexManual));
            if (manual != null) {
                base.GaSendEvent("Drag&Drop", "DropManualToClipboard");
                var newClip = new IxranexClip(manual);
                newClip.Tag = null;
                newClip.Links = null;
                newClip.OrgLinks = null;
                if (DragDropData.GetTextLength(newClip.Title) > 50) {
                    newClip.Title = DragDropData.AdjustText(newClip.Title, 50, false);
                }
                if (DragDropData.GetTextLength(newClip.Text) > 200) {
                    newClip.Text = DragDropData.AdjustText(newClip.Text, 200, false);
                }
                newClip.Id = 0;
                if (newClip.Image.Id > 0) {
                    newClip.Image = new IxranexImage(newClip.Image);
                    newClip.Image.Id = -2;
                    newClip.Image.sourceType = IxranexImageSource.Bitmap;
                }
                else if (newClip.Image.Id < 0) {
                    newClip.Image = new IxranexImage(newClip.Image);
                }
                insertOrAdd(list, ExtensionMethods.GetItemIndex(list, target), newClip);
                DragDropData.CleanUpData();
                return;
            }
            // onImage tells whether the pointer is over an element tagged imageTarget between the
            // drop source and the list.
            bool onImage = findImageTarget(e) != null;
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files != null) {
                // Exactly one file over a clip's image replaces that clip's image, audio or video;
                // any other file drop inserts new clips.
                if (files.Length == 1 & onImage) {
                    var targetClip = target as IxranexClip;
                    string file = files[0];
                    var fi = new FileInfo(file);
                    bool isImage = DragDropData.IsImageFileExtension(fi.Extension);
                    bool isVideo = DragDropData.IsVideoFileExtension(fi.Extension);
                    bool isAudio = DragDropData.IsAudioFileExtension(fi.Extension);
                    bool noMediaPlayer = false;
                    bool videoRejected = false;
                    bool done = false;
                    if (targetClip != null) {
                        base.GaSendEvent("Drag&Drop", "DropFileToClipImage");
                        if (isImage) {
                            BitmapSource bitmap;
                            done = loadImageFile(file, out bitmap);
                            if (done) {
                                var image = new IxranexImage(bitmap);
                                if (image.IsError()) {
                                    if (image.IsDiskFullError()) {
                                        vm.showDiskFullMessage("E060", null);
                                    }
                                    else {
                                        vm.showDiskIoErrMessage("E061", null);
                                    }
                                }
                                else {
                                    targetClip.Image = image;
                                    targetClip.Marking = null;
                                }
                            }
                        }
                        if (isAudio) {
                            // Data of version 1.0 cannot take audio or video; the warning counts
                            // as handled, so no file error follows.
                            if (targetClip.DtaVersion == Const.DtaVersion_1_0) {
                                var errd = new MessageDialog(this, Properties.Resources.MessageOldTypeData, "E042");
                                errd.ShowDialog();
                                done = true;
                            }
                            else {
                                IxranexAudio audio;
                                if (loadAudioFile(file, out audio)) {
                                    done = true;
                                    targetClip.Audio = audio;
                                }
                            }
                        }
                        if (isVideo) {
                            if (targetClip.DtaVersion == Const.DtaVersion_1_0) {
                                var errd = new MessageDialog(this, Properties.Resources.MessageOldTypeData, "E042");
                                errd.ShowDialog();
                                done = true;
                            }
                            else {
                                IxranexVideo video;
                                BitmapSource thumb;
                                if (loadVideoFile(file, out video, out thumb, out noMediaPlayer, out videoRejected)) {
                                    done = true;
                                    targetClip.Video = video;
                                    if (thumb != null) {
                                        targetClip.Image = new IxranexImage(thumb);
                                        targetClip.Marking = null;
                                        targetClip.Image.GenerateThumbnail();
                                    }
                                }
                            }
                        }
                        if (!done) {
                            var errd = new MessageDialog(this, fileErrorMessage(fi.Name, isImage, noMediaPlayer, videoRejected, isVideo, isAudio), "E032");
                            errd.ShowDialog();
                        }
                    }
                }
                else {
                    base.GaSendEvent("Drag&Drop", "DropFilesToClipboard");
                    // insertOrAdd returns the next index, so several files keep their order at the
                    // drop position; with no position they are all appended.
                    int? index = ExtensionMethods.GetItemIndex(list, target);
                    bool diskError = false;
                    foreach (string file in files) {
                        var fi = new FileInfo(file);
                        bool isImage = DragDropData.IsImageFileExtension(fi.Extension);
                        bool isVideo = DragDropData.IsVideoFileExtension(fi.Extension);
                        bool isAudio = DragDropData.IsAudioFileExtension(fi.Extension);
                        bool noMediaPlayer = false;
                        bool videoRejected = false;
                        bool done = false;
                        if (isImage) {
                            BitmapSource bitmap;
                            done = loadImageFile(file, out bitmap);
                            if (done && !diskError) {
                                var newClip = new IxranexClip();
                                var image = new IxranexImage(bitmap);
                                if (image.IsError()) {
                                    if (image.IsDiskFullError()) {
                                        vm.showDiskFullMessage("E062", null);
                                    }
                                    else {
                                        vm.showDiskIoErrMessage("E063", null);
                                    }
                                    diskError = true;
                                }
                                else {
                                    newClip.Image = image;
                                    index = insertOrAdd(list, index, newClip);
                                }
                            }
                        }
                        if (isAudio) {
                            IxranexAudio audio;
                            if (loadAudioFile(file, out audio)) {
                                done = true;
                                var newClip = new IxranexClip();
                                newClip.Audio = audio;
                                index = insertOrAdd(list, index, newClip);
                            }
                        }
                        if (isVideo) {
                            IxranexVideo video;
                            BitmapSource thumb;
                            if (loadVideoFile(file, out video, out thumb, out noMediaPlayer, out videoRejected)) {
                                done = true;
                                var newClip = new IxranexClip();
                                newClip.Video = video;
                                if (thumb != null) {
                                    newClip.Image = new IxranexImage(thumb);
                                    newClip.Marking = null;
                                    newClip.Image.GenerateThumbnail();
                                }
                                index = insertOrAdd(list, index, newClip);
                            }
                        }
                        if (!done) {
                            var errd = new MessageDialog(this, fileErrorMessage(fi.Name, isImage, noMediaPlayer, videoRejected, isVideo, isAudio), "E033");
                            errd.ShowDialog();
                        }
                    }
                }
                DragDropData.CleanUpData();
                return;
            }
            DragDropData.CleanUpData();
        }
        /// <summary>
        /// Over an image target, media files get a positive highlight on that element; steps or
        /// clips show an insertion marker; anything else is marked as refused.
        /// </summary>
        private void Clipboard_PreviewDragEnter(object sender, DragEventArgs e) {
            var imageTarget = findImageTarget(e);
            var list = sender as ItemsControl;
            if (list == null) {
                return;
            }
            if (imageTarget != null) {
                if (DragDropData.CheckDragDropDataForImage(e) || DragDropData.CheckDragDropDataForAudio(e) || DragDropData.CheckDragDropDataForVideo(e)) {
                    DragDropData.CreateOverAdorner(e.OriginalSource as DependencyObject, imageTarget, true);
                    return;
                }
            }
            if (DragDropData.CheckDragDropDataForStepClip(e, true)) {
                DragDropData.CreateInsertionAdornerV(e.OriginalSource as DependencyObject, list);
                return;
            }
            DragDropData.CreateOverAdorner(e.OriginalSource as DependencyObject, list, false);
        }
        private void Clipboard_PreviewDragLeave(object sender, DragEventArgs e) {
            if (DragDropData._dragTargetAdorner != null) {
                DragDropData.CleanUpTargetAdorner();
            }
        }
        private void Clipboard_PreviewDragOver(object sender, DragEventArgs e) {
            // Only steps and clips are accepted while moving, and a refusal also marks the event
            // handled; the drag preview follows the pointer either way.
            if (!DragDropData.CheckDragDropDataForStepClip(e, true)) {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
            Point pos = PointToScreen(e.GetPosition(this));
            if (DragDropData._dragContentAdorner != null) {
                DragDropData._dragContentAdorner.SetScreenPosition(pos);
            }
        }
        /// <summary>
        /// Skips the press that follows a double-click, and presses on text boxes or skip-tagged
        /// elements up to the list item; otherwise it records a drag start like the manual list
        /// does.
        /// </summary>
        private void Clipboard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (doubleClick) {
                doubleClick = false;
                return;
            }
            if (hitsSkipElement(e.OriginalSource, e.Source, true)) {
                return;
            }
            var list = sender as ItemsControl;
            var element = e.OriginalSource as FrameworkElement;
            if (list == null || element == null) {
                return;
            }
            DragDropData._draggedData = ExtensionMethods.GetItemData(list, element);
            if (DragDropData._draggedData == null) {
                return;
            }
            DragDropData._draggedItemsControl = list;
            DragDropData._initialPosition = PointToScreen(e.GetPosition(this));
            Point offset = ExtensionMethods.PointToItem(list, element, DragDropData._initialPosition.Value);
            offset.X = offset.X * 0.7;
            offset.Y = offset.Y * 0.7;
            DragDropData._mouseOffsetFromItem = offset;
            DragDropData._draggedItemIndex = ExtensionMethods.GetItemIndex(list, DragDropData._draggedData);
        }
        /// <summary>
        /// Starts a move or, with Ctrl, a copy of the clip object itself, so drop targets see an
        /// IxranexClip.
        /// </summary>
        private void Clipboard_MouseMove(object sender, MouseEventArgs e) {
            var list = sender as ItemsControl;
            if (DragDropData._draggedData == null || !DragDropData._initialPosition.HasValue || list == null) {
                return;
            }
            Point pos = PointToScreen(e.GetPosition(this));
            if (!DragDropData.MovedEnoughForDrag(DragDropData._initialPosition.Value - pos)) {
                return;
            }
            var template = (DataTemplate)Application.Current.Resources["clipDataTemplate"];
            DragDropData._dragContentAdorner = new DragContentAdorner(list, DragDropData._draggedData, template, DragDropData._mouseOffsetFromItem);
            DragDropData._dragContentAdorner.SetScreenPosition(pos);
            var effects = DragDropEffects.Move;
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) {
                effects = DragDropEffects.Copy;
            }
            DragDrop.DoDragDrop(list, DragDropData._draggedData, effects);
            DragDropData.CleanUpData();
            e.Handled = true;
        }
        /// <summary>
        /// Releasing the button before the drag threshold discards the recorded drag start.
        /// </summary>
        private void Clipboard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            DragDropData.CleanUpData();
        }
        /// <summary>
        /// A left double-click on a clip opens its detail dialog for update, and sets doubleClick
        /// so the next press does not start a drag.
        /// </summary>
        private void Clipboard_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            if (e.LeftButton == MouseButtonState.Pressed) {
                if (hitsSkipElement(e.OriginalSource, e.Source, true)) {
                    return;
                }
                DragDropData.CleanUpData();
                doubleClick = true;
                var list = sender as ItemsControl;
                var element = e.OriginalSource as FrameworkElement;
                if (list == null || element == null) {
                    return;
                }
                var item = ExtensionMethods.GetItemData(list, element);
                if (item == null) {
                    return;
                }
                if (item is IxranexClip) {
                    var detail = new StepDetailDialog(this, (IxranexClip)item, StepDetailDialog.DetailType.Update);
                    detail.ShowDialog();
                    base.GaSendScreenName();
                }
            }
        }

        /// <summary>
        /// Applies a drop onto the selected manual's cover. An Office file is imported; a clip or
        /// step overwrites the title, text, image, marking, video and audio; a single media file
        /// replaces the matching cover media.
        /// </summary>
        private void ManualCover_PreviewDrop(object sender, DragEventArgs e) {
            IxranexManual manual = vm.SelectedManual;
            if (DragDropData.CheckDragDropDataForOffice(e)) {
                var officeFile = (e.Data.GetData(DataFormats.FileDrop) as string[])[0];
                base.GaSendEvent("Drag&Drop", "DropFileToCover");
                vm.importOffice(manual, officeFile);
                DragDropData.CleanUpData();
                return;
            }
            var clip = (IxranexClip)e.Data.GetData(typeof(IxranexClip));
            if (clip != null) {
                base.GaSendEvent("Drag&Drop", "DropClipToCover", clip.Title, clip.Id);
                clip.Tag = null;
                clip.Links = null;
                clip.OrgLinks = null;
                // A positive image Id is copied as a Bitmap with Id -2, a negative one is copied
                // as it is, and Id 0 gives the no-image placeholder with no marking.
                if (clip.Image.Id > 0) {
                    var image = new IxranexImage(clip.Image);
                    image.Id = -2;
                    image.sourceType = IxranexImageSource.Bitmap;
                    manual.Image = image;
                    manual.Marking = clip.Marking;
                    manual.Image.GenerateThumbnail();
                }
                else if (clip.Image.Id < 0) {
                    manual.Image = new IxranexImage(clip.Image);
                    manual.Marking = clip.Marking;
                    manual.Image.GenerateThumbnail();
                }
                else {
                    manual.Image = IxranexImage.getNoImage();
                    manual.Marking = null;
                }
                manual.Title = clip.Title;
                manual.Text = clip.Text;
                manual.Video = clip.Video;
                manual.Audio = clip.Audio;
                DragDropData.CleanUpData();
                return;
            }
            var step = (IxranexStep)e.Data.GetData(typeof(IxranexStep));
            if (step != null) {
                base.GaSendEvent("Drag&Drop", "DropStepToCover", step.Title, step.Id);
                step.Tag = null;
                step.Links = null;
                step.OrgLinks = null;
                if (step.Image.Id > 0) {
                    var image = new IxranexImage(step.Image);
                    image.Id = -2;
                    image.sourceType = IxranexImageSource.Bitmap;
                    manual.Image = image;
                    manual.Marking = step.Marking;
                    manual.Image.GenerateThumbnail();
                }
                else if (step.Image.Id < 0) {
                    manual.Image = new IxranexImage(step.Image);
                    manual.Marking = step.Marking;
                    manual.Image.GenerateThumbnail();
                }
                else {
                    manual.Image = IxranexImage.getNoImage();
                    manual.Marking = null;
                }
                manual.Title = step.Title;
                manual.Text = step.Text;
                manual.Video = step.Video;
                manual.Audio = step.Audio;
                DragDropData.CleanUpData();
                return;
            }
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            // Only a single file is handled; several files fall through to cleanup with no change.
            if (files != null && files.Length == 1) {
                base.GaSendEvent("Drag&Drop", "DropFileToCover");
                string file = files[0];
                var fi = new FileInfo(file);
                bool isImage = DragDropData.IsImageFileExtension(fi.Extension);
                bool isVideo = DragDropData.IsVideoFileExtension(fi.Extension);
                bool isAudio = DragDropData.IsAudioFileExtension(fi.Extension);
                bool videoRejected = false;
                bool noMediaPlayer = false;
                bool done = false;
                // The type is chosen by the Check functions on the drag data; the extension flags
                // computed above only choose the error text.
                if (DragDropData.CheckDragDropDataForImage(e)) {
                    BitmapSource bitmap;
                    done = loadImageFile(file, out bitmap);
                    if (done) {
                        var image = new IxranexImage(bitmap);
                        if (image.IsError()) {
                            if (image.IsDiskFullError()) {
                                vm.showDiskFullMessage("E076", null);
                            }
                            else {
                                vm.showDiskIoErrMessage("E077", null);
                            }
                        }
                        else {
                            manual.Image = image;
                            manual.Marking = null;
                            manual.Image.GenerateThumbnail();
                        }
                    }
                }
                else if (DragDropData.CheckDragDropDataForAudio(e)) {
                    if (manual.DtaVersion == Const.DtaVersion_1_0) {
                        var errd = new MessageDialog(this, Properties.Resources.MessageOldTypeData, "E042");
                        errd.ShowDialog();
                        done = true;
                    }
                    else {
                        IxranexAudio audio;
                        if (loadAudioFile(file, out audio)) {
                            done = true;
                            manual.Audio = audio;
                        }
                    }
                }
                else if (DragDropData.CheckDragDropDataForVideo(e)) {
                    if (manual.DtaVersion == Const.DtaVersion_1_0) {
                        var errd = new MessageDialog(this, Properties.Resources.MessageOldTypeData, "E042");
                        errd.ShowDialog();
                        done = true;
                    }
                    else {
                        IxranexVideo video;
                        BitmapSource thumb;
                        if (loadVideoFile(file, out video, out thumb, out noMediaPlayer, out videoRejected)) {
                            done = true;
                            manual.Video = video;
                            if (thumb != null) {
                                manual.Image = new IxranexImage(thumb);
                                manual.Marking = null;
                                manual.Image.GenerateThumbnail();
                            }
                        }
                    }
                }
                if (!done) {
                    var errd = new MessageDialog(this, fileErrorMessage(fi.Name, isImage, noMediaPlayer, videoRejected, isVideo, isAudio), "E034");
                    errd.ShowDialog();
                }
                DragDropData.CleanUpData();
                return;
            }
            DragDropData.CleanUpData();
        }
        /// <summary>
        /// Media over an image target highlights that element; other media and cover data highlight
        /// the cover; everything else is refused.
        /// </summary>
        private void ManualCover_PreviewDragEnter(object sender, DragEventArgs e) {
            var imageTarget = findImageTarget(e);
            bool isMedia = DragDropData.CheckDragDropDataForImage(e) || DragDropData.CheckDragDropDataForAudio(e) || DragDropData.CheckDragDropDataForVideo(e);
            if (isMedia && imageTarget != null) {
                DragDropData.CreateOverAdorner(e.OriginalSource as DependencyObject, imageTarget, true);
                e.Handled = true;
                return;
            }
            if (isMedia || DragDropData.CheckDragDropDataForManualCover(e)) {
                DragDropData.CreateOverAdorner(e.OriginalSource as DependencyObject, e.Source as FrameworkElement, true);
            }
            else {
                DragDropData.CreateOverAdorner(e.OriginalSource as DependencyObject, e.Source as FrameworkElement, false);
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }
        private void ManualCover_PreviewDragLeave(object sender, DragEventArgs e) {
            if (DragDropData._dragTargetAdorner != null) {
                DragDropData.CleanUpTargetAdorner();
            }
            e.Handled = true;
        }
        private void ManualCover_PreviewDragOver(object sender, DragEventArgs e) {
            if (!DragDropData.CheckDragDropDataForManualCover(e) && !DragDropData.CheckDragDropDataForImage(e) && !DragDropData.CheckDragDropDataForAudio(e) && !DragDropData.CheckDragDropDataForVideo(e)) {
                e.Effects = DragDropEffects.None;
            }
            Point pos = PointToScreen(e.GetPosition(this));
            if (DragDropData._dragContentAdorner != null) {
                DragDropData._dragContentAdorner.SetScreenPosition(pos);
            }
            e.Handled = true;
        }
        /// <summary>
        /// A double-click outside text boxes and skip-tagged elements opens the cover detail dialog
        /// with -1. A single press records the selected manual as the drag source with its offset
        /// halved and X capped at 160, so a press at 400 by 100 becomes 160 by 50.
        /// </summary>
        private void ManualCover_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton == MouseButton.Left && e.ClickCount >= 2) {
                if (hitsSkipElement(e.OriginalSource, e.Source, true)) {
                    return;
                }
                DragDropData.CleanUpData();
                var model = (MainViewModel)DataContext;
                var detail = new StepDetailDialog(this, model.SelectedManual, -1);
                detail.ShowDialog();
                base.GaSendScreenName();
                return;
            }
            if (hitsSkipElement(e.OriginalSource, e.Source, false)) {
                return;
            }
            var grid = sender as Grid;
            var element = e.OriginalSource as FrameworkElement;
            if (grid == null || element == null) {
                return;
            }
            DragDropData._draggedData = vm.SelectedManual;
            if (DragDropData._draggedData == null) {
                return;
            }
            // The cover has no items control or index, so the drag has no source list position.
            DragDropData._draggedItemsControl = null;
            DragDropData._initialPosition = PointToScreen(e.GetPosition(this));
            Point offset = grid.PointFromScreen(DragDropData._initialPosition.Value);
            offset.X = offset.X * 0.5;
            offset.Y = offset.Y * 0.5;
            if (offset.X > 160) {
                offset.X = 160;
            }
            DragDropData._mouseOffsetFromItem = offset;
            DragDropData._draggedItemIndex = -1;
        }
        /// <summary>
        /// The cover drag is always a copy and carries the manual itself, which the clipboard drop
        /// turns into a new clip.
        /// </summary>
        private void ManualCover_MouseMove(object sender, MouseEventArgs e) {
            var grid = sender as Grid;
            if (DragDropData._draggedData == null || !DragDropData._initialPosition.HasValue || grid == null) {
                return;
            }
            Point pos = PointToScreen(e.GetPosition(this));
            if (!DragDropData.MovedEnoughForDrag(DragDropData._initialPosition.Value - pos)) {
                return;
            }
            var template = (DataTemplate)Application.Current.Resources["manualDataTemplate"];
            DragDropData._dragContentAdorner = new DragContentAdorner(grid, DragDropData._draggedData, template, DragDropData._mouseOffsetFromItem);
            DragDropData._dragContentAdorner.SetScreenPosition(pos);
            DragDrop.DoDragDrop(grid, DragDropData._draggedData, DragDropEffects.Copy);
            DragDropData.CleanUpData();
            e.Handled = true;
        }
        private void ManualCover_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            DragDropData.CleanUpData();
        }

        /// <summary>
        /// Only rooms with a positive Id accept drops, and only DragDropManual data is highlighted
        /// as valid.
        /// </summary>
        private void RoomList_PreviewDragEnter(object sender, DragEventArgs e) {
            var list = sender as ItemsControl;
            if (list == null) {
                return;
            }
            var room = ExtensionMethods.GetItemData(list, e.OriginalSource as DependencyObject) as IxranexRoom;
            if (room == null) {
                e.Effects = DragDropEffects.None;
                return;
            }
            if (room.Id <= 0) {
                DragDropData.CreateOverAdorner(e.OriginalSource as DependencyObject, list, false);
                e.Effects = DragDropEffects.None;
                return;
            }
            DragDropData.CreateOverAdorner(e.OriginalSource as DependencyObject, list, e.Data.GetDataPresent(typeof(DragDropManual)));
            e.Handled = true;
        }
        private void RoomList_PreviewDragLeave(object sender, DragEventArgs e) {
            if (DragDropData._dragTargetAdorner != null) {
                DragDropData.CleanUpTargetAdorner();
            }
            e.Handled = true;
        }
        private void RoomList_PreviewDragOver(object sender, DragEventArgs e) {
            var list = sender as ItemsControl;
            if (list == null) {
                return;
            }
            e.Effects = e.Data.GetDataPresent(typeof(DragDropManual)) ? DragDropEffects.Move : DragDropEffects.None;
            var room = ExtensionMethods.GetItemData(list, e.OriginalSource as DependencyObject) as IxranexRoom;
            if (room == null || room.Id <= 0) {
                e.Effects = DragDropEffects.None;
            }
            Point pos = PointToScreen(e.GetPosition(this));
            if (DragDropData._dragContentAdorner != null) {
                DragDropData._dragContentAdorner.SetScreenPosition(pos);
            }
            e.Handled = true;
        }
        /// <summary>
        /// Moves the manual to another room: the old room's count loses one and the new room's
        /// gains one. When a specific room is selected, the manual is removed from the visible
        /// list, and the sync hint then appears unless the user turned it off.
        /// </summary>
        private void RoomList_PreviewDrop(object sender, DragEventArgs e) {
            var list = sender as ItemsControl;
            if (list == null) {
                DragDropData.CleanUpData();
                return;
            }
            var room = ExtensionMethods.GetItemData(list, e.OriginalSource as DependencyObject) as IxranexRoom;
            if (room == null || room.Id <= 0) {
                DragDropData.CleanUpData();
                return;
            }
            var dropped = e.Data.GetData(typeof(DragDropManual)) as DragDropManual;
            // Dropping onto the manual's current room changes nothing.
            if (dropped != null && dropped.Manual.RoomId != room.Id) {
                vm.setRoomCount(dropped.Manual, -1);
                dropped.Manual.RoomId = room.Id;
                vm.setRoomCount(dropped.Manual, 1);
                if (vm.SelectedRoom != null && vm.SelectedRoom.Id > 0) {
                    vm.Manuals.Remove(dropped.Manual);
                }
                if (!Settings.Default.SyncHelpDoNotShow) {
                    SyncHelp.Visibility = Visibility.Visible;
                }
            }
            DragDropData.CleanUpData();
        }
        /// <summary>
        /// These handlers serve areas that accept no drops; they refuse the data and mark the
        /// events handled so routing stops there.
        /// </summary>
        private void previewDragEnter(object sender, DragEventArgs e) {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }
        private void previewDragLeave(object sender, DragEventArgs e) {
            e.Handled = true;
        }
        private void previewDragOver(object sender, DragEventArgs e) {
            e.Effects = DragDropEffects.None;
            Point pos = PointToScreen(e.GetPosition(this));
            if (DragDropData._dragContentAdorner != null) {
                DragDropData._dragContentAdorner.SetScreenPosition(pos);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Returns true only when steps had to be loaded and the user canceled; manual.Steps can
        /// still be null afterwards, which the callers check.
        /// </summary>
        private bool stepsLoadCanceled(IxranexManual manual) {
            bool canceled = false;
            if (manual.Steps == null) {
                vm.getStepsWithDialog(manual, out canceled, false);
            }
            return canceled;
        }
        /// <summary>
        /// Inserts at index and returns index + 1, so repeated calls keep their order; a null index
        /// appends and returns null, so later items are appended too.
        /// </summary>
        private static int? insertOrAdd(ItemsControl list, int? index, object item) {
            if (index.HasValue) {
                ExtensionMethods.InsertItemAt(list, index.Value, item);
                return index + 1;
            }
            ExtensionMethods.AddItem(list, item);
            return index;
        }
        /// <summary>
        /// Walks up the visual tree from the element under the pointer, stopping at the event
        /// source, and returns the first element tagged imageTarget or null.
        /// </summary>
        private static FrameworkElement findImageTarget(DragEventArgs e) {
            for (var fe = e.OriginalSource as FrameworkElement; fe != null && fe != e.Source; fe = VisualTreeHelper.GetParent(fe) as FrameworkElement) {
                if (fe.Tag is string && (string)fe.Tag == "imageTarget") {
                    return fe;
                }
            }
            return null;
        }
        /// <summary>
        /// Walks from the hit element up to the event source. Text box parts and skip-tagged
        /// elements return true so clicks there keep their own behaviour. With stopAtListBoxItem
        /// set, the walk ends at the enclosing list item.
        /// </summary>
        private static bool hitsSkipElement(object originalSource, object source, bool stopAtListBoxItem) {
            for (var fe = originalSource as FrameworkElement; fe != null && fe != source; fe = VisualTreeHelper.GetParent(fe) as FrameworkElement) {
                string typeName = fe.GetType().ToString();
                if (stopAtListBoxItem && typeName == "System.Windows.Controls.ListBoxItem") {
                    break;
                }
                if (fe.Tag is string && (string)fe.Tag == "skip") {
                    return true;
                }
                if (typeName == "System.Windows.Controls.TextBoxView" || typeName == "QuadaNorLib.IxranexTextBox") {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Any exception while reading the image returns false with a null bitmap.
        /// </summary>
        private static bool loadImageFile(string file, out BitmapSource bitmap) {
            bitmap = null;
            try {
                bitmap = DragDropData.GetNoTransparentImage(file);
                return true;
            }
            catch {
                return false;
            }
        }
        private static bool loadAudioFile(string file, out IxranexAudio audio) {
            audio = null;
            try {
                audio = new IxranexAudio(file);
                return true;
            }
            catch {
                return false;
            }
        }
        /// <summary>
        /// Returns true only for a readable file with video that is long enough and passes
        /// vm.CheckVideoFile. noMediaPlayer and rejected tell the caller which error text to use,
        /// and the wait cursor is restored even when the check throws.
        /// </summary>
        private bool loadVideoFile(string file, out IxranexVideo video, out BitmapSource thumb, out bool noMediaPlayer, out bool rejected) {
            video = null;
            thumb = null;
            noMediaPlayer = false;
            rejected = false;
            bool ok = false;
            var c = this.Cursor;
            this.Cursor = Cursors.Wait;
            try {
                var fc = new MultiMediaFileChecker(file);
                if (fc.NoMediaPlayer) {
                    noMediaPlayer = true;
                }
                else if (!fc.IsTooShort && !fc.IsOpenErr && fc.HasVideo) {
                    if (vm.CheckVideoFile(fc)) {
                        video = new IxranexVideo(file, fc);
                        thumb = fc.ImageData;
                        ok = true;
                    }
                    else {
                        rejected = true;
                    }
                }
            }
            catch {
            }
            this.Cursor = c;
            return ok;
        }
        /// <summary>
        /// The checks run in order, so the image flag wins over every other reason; a rejected
        /// video gets one of two texts depending on the group's movie option.
        /// </summary>
        private string fileErrorMessage(string fileName, bool isImage, bool noMediaPlayer, bool videoRejected, bool isVideo, bool isAudio) {
            if (isImage) {
                return string.Format(Properties.Resources.FileSelectionError1, fileName);
            }
            if (noMediaPlayer) {
                return Properties.Resources.FileSelectionError7;
            }
            if (videoRejected) {
                return string.Format(vm.Group.Has_movie_option ? Properties.Resources.FileSelectionError5 : Properties.Resources.FileSelectionError6, fileName);
            }
            if (isVideo) {
                return string.Format(Properties.Resources.FileSelectionError2, fileName);
            }
            if (isAudio) {
                return string.Format(Properties.Resources.FileSelectionError3, fileName);
            }
            return string.Format(Properties.Resources.FileSelectionError4, fileName);
        }

        private void showE030ErrorMessageDialog(String errMsg) {
            var errd = new MessageDialog(this, errMsg, "E030");
            errd.ShowDialog();
        }

        /// <summary>
        /// Shrinks the picture to fit within the full-size limits while keeping its aspect ratio:
        /// one twice as wide as the width limit and within the height gets rate 0.5, and both sides
        /// are halved. A picture already within the limits is returned as the same object.
        /// </summary>
        private System.Drawing.Bitmap AdjustSize(System.Drawing.Bitmap img, int w, int h) {
            System.Drawing.Bitmap result = img;
            if (w > Const.ImageFullSizeWidth || h > Const.ImageFullSizeHeight) {
                double rateW = (double)Const.ImageFullSizeWidth / w;
                double rateH = (double)Const.ImageFullSizeHeight / h;
                double rate = rateW < rateH ? rateW : rateH;
                w = (int)(w * rate);
                h = (int)(h * rate);
                result = new System.Drawing.Bitmap(img, w, h);
            }
            return result;
        }
        /// <summary>
        /// Tray balloon reporting the capture together with the new step count, shown for 2000 ms.
        /// </summary>
        private void showCaptureBalloon(int cnt) {
            var fb = new FancyBalloon();
            fb.BalloonText = Properties.Resources.NotifyIconCapture;
            fb.StepCount = cnt;
            IxranexIcon.ShowCustomBalloon(fb, PopupAnimation.Slide, 2000);
        }

        /// <summary>
        /// Recording limit of ten minutes for groups with the movie option and fifteen seconds
        /// otherwise; kickFfmpeg passes it in whole seconds, 600 or 15.
        /// </summary>
        static readonly TimeSpan VideoCaptureTimeSpanWithOption = TimeSpan.FromMinutes(10.0);
        static readonly TimeSpan VideoCaptureTimeSpanWoOption = TimeSpan.FromSeconds(15.0);

        /// <summary>
        /// Target of the last video recording, reused when the user picks LastSetting.
        /// </summary>
        private CaptureType lastVideoCapture = CaptureType.None;
        private IntPtr lastVideoWhnd = IntPtr.Zero;
        private Rect lastVideoSelectionArea = Rect.Empty;
        private bool isVideoCaptured = false;

        /// <summary>
        /// Recorder-side state, moved by showVideoCaptureMethod, startStopVideoCapture,
        /// cancelVideoCapture and the finish handler.
        /// </summary>
        private VideoState videoState = VideoState.None;
        private CaptureDialog videoCaptureMethod = null;
        private SelectRectWindow videoCaptureRect = null;
        /// <summary>
        /// Receives each state change. It is set by the record button and cleared when a recording
        /// ends or is canceled; while it is set, hotkeys control recording instead of still
        /// capture.
        /// </summary>
        private System.Action<VideoState, string, VideoCapture> callBack4Video = null;
        string videoFileName;
        /// <summary>
        /// Set by cancelVideoCapture so the finish handler deletes the file and reports a cancel.
        /// </summary>
        bool delVideoFile = false;
        VideoCapture videoCapture = null;
        /// <summary>
        /// UI-side state last applied by videoCaptureInf; the record button reads it to decide
        /// between start, stop and cancel.
        /// </summary>
        VideoState videoCaptureState = VideoState.None;
        internal void showVideoCaptureBalloon(string txt,string txt2) {
            var fb = new FancyBalloon2();
            fb.BalloonText = txt;
            fb.BalloonText2 = txt2;
            IxranexIcon.ShowCustomBalloon(fb, PopupAnimation.Slide, 3000);
        }
        /// <summary>
        /// false shows the blocking rectangle and turns off hit testing on every element in
        /// felements; true reverses both.
        /// </summary>
        private void setUiInterraction(bool state) {
            rectBlock.Visibility = state ? Visibility.Hidden : Visibility.Visible;
            foreach (FrameworkElement fe in felements) {
                fe.IsHitTestVisible = state;
            }
        }
        /// <summary>
        /// Checks a recorded file and returns its preview image; each failure sets the text shown
        /// to the user, with the open error as the default for anything unexpected.
        /// </summary>
        internal bool videoFileCheck(string fn,out string errMsg, out BitmapSource image) {
            errMsg = null;
            image = null;
            bool result = false;
            var c = this.Cursor;
            this.Cursor = Cursors.Wait;
            try {
                var fc = new MultiMediaFileChecker(fn);
                if (fc.NoMediaPlayer) {
                    errMsg = Properties.Resources.VideoCaptureErrNoMediaPlayer;                            
                } else if (fc.IsOpenErr) {
                    errMsg = Properties.Resources.VideoCaptureErrOpenErr;
                }
                else if (fc.IsTooShort) {
                    errMsg = Properties.Resources.VideoCaptureErrTooShort;
                }
                else if (fc.HasVideo) {
                    if(vm.CheckVideoFile(fc)) {
                        image = fc.ImageData;
                        result = true;
                    }
                    else {
                        errMsg = Properties.Resources.VideoCaptureErrOpenErr;
                    }
                }
                else {
                    errMsg = Properties.Resources.VideoCaptureErrOpenErr;
                }
            }
            catch {
                errMsg = Properties.Resources.VideoCaptureErrOpenErr;
            }
            this.Cursor = c;
            return result;
        }
        /// <summary>
        /// Adds the recording as a new video step of the selected manual, using the preview as its
        /// image when there is one; nothing is added without a selected manual and loaded steps.
        /// </summary>
        private void appendVideoFile(string fn, BitmapSource image) {
            if (vm.SelectedManual != null && vm.Steps != null) {
                IxranexVideo tv = new IxranexVideo(fn, null);
                var tsp = new IxranexStep(vm.SelectedManual);
                tsp.Video = tv;
                if (image != null) {
                    tsp.Image = new IxranexImage(image);
                    tsp.Marking = null;
                    tsp.Image.GenerateThumbnail();
                }
                vm.Steps.Add(tsp);
            }
        }
        /// <summary>
        /// Applies a recording state to the window, passing calls from other threads to the
        /// dispatcher synchronously. Waiting shows the balloon that starts recording on the capture
        /// key. Ending states restore the window state and record button, and finished states check
        /// the file before adding it as a step or deleting it.
        /// </summary>
        private void videoCaptureInf(VideoState state, string fn=null, VideoCapture vc = null) {
            if (base.Dispatcher.CheckAccess()) {
                videoCaptureState = state;
                switch (state) {
                    case VideoState.VideoAreaSelecting:
                        myTextRecoring.Text = Properties.Resources.VideoCaptureSelecting;
                        setUiInterraction(false);
                        rectBtnRecord.Visibility = Visibility.Visible;
                        isRecording = true;
                        break;
                    case VideoState.VideoCaptureWaiting:
                        myTextRecoring.Text = Properties.Resources.VideoCaptureWaiting;
                        setUiInterraction(false);
                        rectBtnRecord.Visibility = Visibility.Visible;
                        var msg = new FancyBalloon3(callBack4Video, vm.PrintKey);
                        IxranexIcon.ShowCustomBalloon(msg, PopupAnimation.Slide, null);
                        isRecording = true;
                        break;
                    case VideoState.VideoCaptureStarted:
                        // Only the record button is made clickable again, so it can stop the
                        // recording.
                        btnRecord.ToolTip = Properties.Resources.ButtonVideoCapStopToolTipText;
                        imgBtnRecord.Source = IconVideoStop;
                        txtBtnRecord.Text = Properties.Resources.IconVideoCaptureStop;
                        txtBtnRecord.Foreground = Brushes.Orange;
                        setUiInterraction(false);
                        rectBtnRecord.Visibility = Visibility.Hidden;
                        myTextRecoring.Text = Properties.Resources.VideoCaptureRecording;
                        btnRecord.IsHitTestVisible = true;
                        taskBarItemInfo.ProgressState = TaskbarItemProgressState.Indeterminate;
                        isRecording = true;
                        break;
                    case VideoState.VideoCaptureError:
                        // Clearing the callback first returns the hotkeys to still capture.
                        setVideoCaptureCallBack(null);
                        this.WindowState = lastWindowState;
                        btnRecord.ToolTip = Properties.Resources.ButtonVideoCaptureToolTipText;
                        imgBtnRecord.Source = IconVideoStart;
                        txtBtnRecord.Text = Properties.Resources.IconVideoCapture;
                        txtBtnRecord.Foreground = orgBrush;
                        setUiInterraction(true);
                        rectBtnRecord.Visibility = Visibility.Hidden;
                        taskBarItemInfo.ProgressState = TaskbarItemProgressState.None;
                        var msg1= Properties.Resources.MessageVideoRecordingCanceled;
                        var msg2 = "";
                        showVideoCaptureBalloon(msg1,msg2);
                        var errdFfmpeg = new MessageDialog(this,Properties.Resources.MessageFfmpegError, "E095");
                        errdFfmpeg.ShowDialog();
                        isRecording = false;
                        videoCaptureState = VideoState.None;
                        break;
                    case VideoState.VideoCaptureCanceled:
                        setVideoCaptureCallBack(null);
                        this.WindowState = lastWindowState;
                        btnRecord.ToolTip = Properties.Resources.ButtonVideoCaptureToolTipText;
                        imgBtnRecord.Source = IconVideoStart;
                        txtBtnRecord.Text = Properties.Resources.IconVideoCapture;
                        txtBtnRecord.Foreground = orgBrush;
                        setUiInterraction(true);
                        rectBtnRecord.Visibility = Visibility.Hidden;
                        taskBarItemInfo.ProgressState = TaskbarItemProgressState.None;
                        msg1 = Properties.Resources.MessageVideoRecordingCanceled;
                        msg2 = "";
                        showVideoCaptureBalloon(msg1, msg2);
                        isRecording = false;
                        videoCaptureState = VideoState.None;
                        break;
                    case VideoState.VideoCaptureFinished:
                        setVideoCaptureCallBack(null);
                        this.WindowState = lastWindowState;
                        btnRecord.ToolTip = Properties.Resources.ButtonVideoCaptureToolTipText;
                        imgBtnRecord.Source = IconVideoStart;
                        txtBtnRecord.Text = Properties.Resources.IconVideoCapture;
                        txtBtnRecord.Foreground = orgBrush;
                        taskBarItemInfo.ProgressState = TaskbarItemProgressState.None;
                        {
                            string errMsg;
                            BitmapSource image;
                            // An unusable recording is deleted and reported with E096 instead of
                            // being added.
                            if (videoFileCheck (fn, out errMsg, out image)) {
                                msg1 = Properties.Resources.MessageVideoRecordingFinished;
                                msg2 = new FileInfo(fn).Name;
                                showVideoCaptureBalloon(msg1, msg2);
                                setUiInterraction(true);
                                rectBtnRecord.Visibility = Visibility.Hidden;
                                appendVideoFile(fn, image);
                            }
                            else {
                                try {
                                    System.IO.File.Delete(fn);
                                }
                                catch {
                                }
                                msg1 = Properties.Resources.MessageVideoRecordingCanceled;
                                msg2 = "";
                                showVideoCaptureBalloon(msg1, msg2);
                                setUiInterraction(true);
                                rectBtnRecord.Visibility = Visibility.Hidden;
                                var errd = new MessageDialog(this, errMsg, "E096");
                                errd.ShowDialog();
                            }
                        }
                        isRecording = false;
                        videoCaptureState = VideoState.None;
                        break;
                    case VideoState.VideoCaptureFinishedByTO:
                        setVideoCaptureCallBack(null);
                        this.WindowState = lastWindowState;
                        btnRecord.ToolTip = Properties.Resources.ButtonVideoCaptureToolTipText;
                        imgBtnRecord.Source = IconVideoStart;
                        txtBtnRecord.Text = Properties.Resources.IconVideoCapture;
                        txtBtnRecord.Foreground = orgBrush;
                        taskBarItemInfo.ProgressState = TaskbarItemProgressState.None;
                        {
                            string errMsg;
                            BitmapSource image;
                            if (videoFileCheck(fn, out errMsg, out image)) {
                                msg1 = Properties.Resources.MessageVideoRecordingFinished;
                                msg2 = new FileInfo(fn).Name;
                                showVideoCaptureBalloon(msg1, msg2);
                                setUiInterraction(true);
                                rectBtnRecord.Visibility = Visibility.Hidden;
                                // A recording stopped by the time limit is still added, after a
                                // warning.
                                var errd0 = new MessageDialog(this, Properties.Resources.MessageVideoRecordingFinishedByTO, "W017", Properties.Resources.MessageWarning);
                                errd0.ShowDialog();
                                appendVideoFile(fn,image);
                            }
                            else {
                                try {
                                    System.IO.File.Delete(fn);
                                }
                                catch {
                                }
                                msg1 = Properties.Resources.MessageVideoRecordingCanceled;
                                msg2 = "";
                                showVideoCaptureBalloon(msg1, msg2);
                                setUiInterraction(true);
                                rectBtnRecord.Visibility = Visibility.Hidden;
                                var errd = new MessageDialog(this, errMsg, "E096");
                                errd.ShowDialog();
                            }
                        }
                        isRecording = false;
                        videoCaptureState = VideoState.None;
                        break;
                }
            }
            else {
                base.Dispatcher.Invoke(() => {
                    videoCaptureInf(state, fn, vc);
                });
            }
        }
        /// <summary>
        /// One button drives the whole cycle: idle or finished minimizes the window and starts
        /// target selection, recording stops, and waiting or selecting cancels.
        /// </summary>
        private void btnVideoSS_Click(object sender, RoutedEventArgs e) {
            if ((videoCaptureState == VideoState.None)||(videoCaptureState == VideoState.VideoCaptureFinished) || (videoCaptureState == VideoState.VideoCaptureFinishedByTO)) {
                setVideoCaptureCallBack(this.videoCaptureInf);
                this.WindowState = WindowState.Minimized;
                showVideoCaptureMethod();
            }
            else if (videoCaptureState == VideoState.VideoCaptureStarted) {
                startStopVideoCapture();
            }
            else if (videoCaptureState == VideoState.VideoCaptureWaiting) {
                cancelVideoCapture();
            }
            else {
                cancelVideoCapture();
            }
        }
        internal void setVideoCaptureCallBack(System.Action<VideoState, string, VideoCapture> cb) {
            callBack4Video = cb;
        }
        /// <summary>
        /// Recordings go into the video capture folder, named by the current time to the
        /// millisecond plus .mp4.
        /// </summary>
        private string getVideoFileName() {
            var fn = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss.fff");
            fn = fn + ".mp4";
            return Path.Combine(Properties.Settings.Default.SettingVideo2DiskFolder, fn);
        }
        /// <summary>
        /// Creates the folder, then writes and deletes a one-byte file at the target path to prove
        /// it can be written; the message says whether the folder or the file failed.
        /// </summary>
        private bool checkWrite(string fn, out string msg) {
            bool res = false;
            msg = null;
            FileInfo fi = new FileInfo(fn);
            try {
                Directory.CreateDirectory(fi.DirectoryName);
            }
            catch {
                msg = Properties.Resources.MessageVideoRecordingDirError;
                return res;
            }
            try {
                File.WriteAllText(fn, "\x0a");
                File.Delete(fn);
                res = true;
            }
            catch {
                msg = Properties.Resources.MessageVideoRecordingFileError;
                return res;
            }
            return res;
        }
        /// <summary>
        /// Screens are taken by position in AllScreens. A window uses the DWM extended frame bounds
        /// when composition is on, and falls back to the plain window rectangle otherwise.
        /// </summary>
        private Rect getVideoCaptureArea() {
            Rect area = Rect.Empty;
            switch (lastVideoCapture) {
                case CaptureType.Area:
                    area = lastVideoSelectionArea;
                    break;
                case CaptureType.Screen1:
                    var screen1 = Screen.AllScreens[0];
                    area = new Rect(screen1.Bounds.X, screen1.Bounds.Y, screen1.Bounds.Width, screen1.Bounds.Height);
                    break;
                case CaptureType.Screen2:
                    var screen2 = Screen.AllScreens[1];
                    area = new Rect(screen2.Bounds.X, screen2.Bounds.Y, screen2.Bounds.Width, screen2.Bounds.Height);
                    break;
                case CaptureType.Screen3:
                    var screen3 = Screen.AllScreens[2];
                    area = new Rect(screen3.Bounds.X, screen3.Bounds.Y, screen3.Bounds.Width, screen3.Bounds.Height);
                    break;
                case CaptureType.Screen4:
                    var screen4 = Screen.AllScreens[3];
                    area = new Rect(screen4.Bounds.X, screen4.Bounds.Y, screen4.Bounds.Width, screen4.Bounds.Height);
                    break;
                case CaptureType.Window:
                    Win32.Rect recta = new Win32.Rect();
                    bool result = false;
                    if (Win32.isDWMEnabled()) {
                        result = Win32.GetExtendedFrameBounds(lastVideoWhnd, out recta);
                    }
                    if (!result) {
                        Win32.GetWindowRect(lastVideoWhnd, ref recta);
                    }
                    area = new Rect(recta.left, recta.top, recta.Width, recta.Height);
                    break;
            }

            return area;
        }
        /// <summary>
        /// Starts the recorder on the chosen area with the group's time limit once the write test
        /// passes; on success it listens for the finish event and remembers the file name.
        /// </summary>
        private bool kickFfmpeg() {
            var result = false;
            string msg = null;
            TimeSpan tsp = vm.Group.Has_movie_option ? VideoCaptureTimeSpanWithOption : VideoCaptureTimeSpanWoOption;
            string vfileName = getVideoFileName();
            delVideoFile = false;
            if (checkWrite(vfileName, out msg)) {
                var area = getVideoCaptureArea();
                videoCapture = new VideoCapture();
                videoCapture.PropertyChanged += VideoCapture_PropertyChanged;
                videoCapture.Execute(vfileName, area, (int)tsp.TotalSeconds, true, true, 1280);
                videoFileName = vfileName;
                result = true;
            }
            else {
                var errd = new MessageDialog(this, msg, "E094");
                errd.ShowDialog();
            }
            return result;
        }

        /// <summary>
        /// Runs when the recorder reports Finished. A non-zero exit code means error, and the file
        /// is deleted on error or cancel. The state reported is cancel first, then error, then
        /// finished when Abort was called, and finished by time-out otherwise. The log is traced,
        /// the handler is detached and the callback runs on the UI thread before the recorder and
        /// callback are cleared.
        /// </summary>
        private void VideoCapture_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            var videoCaptureResult = false;
            VideoState msg = VideoState.VideoCaptureCanceled;
            if (e.PropertyName == "Finished" && videoCapture.Finished) {
                videoCaptureResult = videoCapture.process.ExitCode != 0;
                if (delVideoFile | videoCaptureResult) {
                    try {
                        System.IO.File.Delete(videoFileName);
                    }
                    catch {
                    }
                }
                if (delVideoFile) {
                    msg = VideoState.VideoCaptureCanceled;
                }
                else if (videoCaptureResult) {
                    msg = VideoState.VideoCaptureError;
                }
                else {
                    msg = videoCapture.IsAbortCalled ? VideoState.VideoCaptureFinished : VideoState.VideoCaptureFinishedByTO;
                }
                try {
                    if(videoCaptureResult) {
                        Trace.TraceError(videoCapture.Log);
                    }
                    else {
                        Trace.TraceInformation(videoCapture.Log);
                    }
                }
                catch { }
                delVideoFile = false;
                videoCapture.PropertyChanged -= VideoCapture_PropertyChanged;
                videoState = VideoState.None;
                if (callBack4Video != null) {
                    if (base.Dispatcher.CheckAccess()) {
                        callBack4Video(msg, videoFileName, videoCapture);
                    }
                    else {
                        base.Dispatcher.Invoke(() => { callBack4Video(msg, videoFileName, videoCapture); });
                    }
                }
                videoCapture = null; 
                callBack4Video = null;
            }
        }

        /// <summary>
        /// While recording, this only aborts the recorder, and the final state arrives through
        /// VideoCapture_PropertyChanged. While waiting, it starts recording and reports Started, or
        /// reports Canceled when the start fails.
        /// </summary>
        internal void startStopVideoCapture() {
            IxranexIcon.CloseBalloon();
            if (videoState == VideoState.VideoCaptureStarted) {
                if (videoCapture != null && !videoCapture.Finished) {
                    videoCapture.Abort();
                }
                this.Dispatcher.InvokeAsync(()=> { taskBarItemInfo.ProgressState = TaskbarItemProgressState.None; });
            }
            else if (videoState == VideoState.VideoCaptureWaiting) {
                if (kickFfmpeg()) {
                    videoState = VideoState.VideoCaptureStarted;
                    if (callBack4Video != null) {
                        callBack4Video(VideoState.VideoCaptureStarted, null, null);
                    }
                }
                else {
                    if (callBack4Video != null) {
                        callBack4Video(VideoState.VideoCaptureCanceled, null, null);
                    }
                }
            }
        }


        /// <summary>
        /// Closes any open selection dialog, aborts a running recorder with delVideoFile set,
        /// reports Canceled once and clears the callback, so the later finish event finds no
        /// callback to call.
        /// </summary>
        internal void cancelVideoCapture() {

            if (videoCaptureMethod != null) videoCaptureMethod.Close();
            if (videoCaptureRect != null) videoCaptureRect.Close();
            if (videoCapture != null && !videoCapture.Finished) {
                delVideoFile = true;
                videoCapture.Abort();
            }
            if (callBack4Video != null) {
                callBack4Video(VideoState.VideoCaptureCanceled, null, null);
            }
            callBack4Video = null;
            videoState = VideoState.None;
        }

        /// <summary>
        /// Reports AreaSelecting, then asks for the recording target. An Area choice opens a
        /// rectangle window whose result replaces the dialog result. Confirming moves to Waiting;
        /// otherwise Canceled is reported and the callback is cleared.
        /// </summary>
        public void showVideoCaptureMethod() {
            videoState = VideoState.VideoAreaSelecting;
            if (callBack4Video != null) {
                callBack4Video(videoState, null, null);
            }
            videoCaptureMethod = new CaptureDialog(isVideoCaptured, lastVideoCapture);
            var sel = videoCaptureMethod.ShowDialog();
            if (this.WindowState != WindowState.Minimized) {
                base.GaSendScreenName();
            }
            if (sel.HasValue && sel.Value) {
                switch (videoCaptureMethod.CaptureType) {
                    case CaptureType.Area:
                        videoCaptureRect = new SelectRectWindow(true, 64,64,false);
                        videoCaptureRect.btnRectOK.Content = Properties.Resources.SelectRectVideoCapture;
                        sel = videoCaptureRect.ShowDialog();
                        base.GaSendScreenName();
                        if (sel.HasValue && sel.Value) {
                            lastVideoSelectionArea = videoCaptureRect.SelectedRect;
                            lastVideoCapture = CaptureType.Area;
                            isVideoCaptured = true;
                        }
                        videoCaptureRect = null;
                        break;
                    case CaptureType.Screen1:
                        lastVideoCapture = CaptureType.Screen1;
                        isVideoCaptured = true;
                        break;
                    case CaptureType.Screen2:
                        lastVideoCapture = CaptureType.Screen2;
                        isVideoCaptured = true;
                        break;
                    case CaptureType.Screen3:
                        lastVideoCapture = CaptureType.Screen3;
                        isVideoCaptured = true;
                        break;
                    case CaptureType.Screen4:
                        lastVideoCapture = CaptureType.Screen4;
                        isVideoCaptured = true;
                        break;
                    case CaptureType.Window:
                        lastVideoCapture = CaptureType.Window;
                        lastVideoWhnd = videoCaptureMethod.Selected_hWnd;
                        isVideoCaptured = true;
                        break;
                    case CaptureType.LastSetting:
                        // LastSetting leaves the earlier target values as they were.
                        isVideoCaptured = true;
                        break;
                    default:
                        break;
                }
            }
            videoCaptureMethod = null;
            if (sel.HasValue && sel.Value) {
                videoState = VideoState.VideoCaptureWaiting;
                if (callBack4Video != null) {
                    callBack4Video(videoState, null, null);
                }
            }
            else {
                videoState = VideoState.None;
                if (callBack4Video != null) {
                    callBack4Video(VideoState.VideoCaptureCanceled, null, null);
                }
                callBack4Video = null;
            }
        }

#region
        /// <summary>
        /// Target of the last still capture; None makes the next capture key open the selection.
        /// </summary>
        QuadaNor.Dialog.CaptureType lastCapture = CaptureType.None;
#endregion
        /// <summary>
        /// When set, captured images go to this delegate instead of becoming steps.
        /// </summary>
        private System.Action<BitmapSource> callBack4Image = null;
        private IntPtr lastWhnd = IntPtr.Zero;
        private Rect lastSelectedArea;
        private bool isClientArea = false;
        /// <summary>
        /// Window capture options read from the capture dialog: client area only, and capture
        /// through the window's device context.
        /// </summary>
        private bool useGetWindowDC = false;
        internal void setImageCaptureCallback(Action<BitmapSource> cb) {
            callBack4Image = cb;
        }
        /// <summary>
        /// Still images go to the capture folder, named by the current time to the millisecond plus
        /// .jpg.
        /// </summary>
        private string getImageFileName() {
            var fn= DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss.fff");
            fn = fn + ".jpg";
            return Path.Combine(Properties.Settings.Default.SettingCapture2DiskFolder, fn);
        }
        /// <summary>
        /// Maps the exception to a message, turns off saving captures to disk and saves that
        /// setting, traces the error and shows the dialog on the UI thread.
        /// </summary>
        private void createDirectoryError(Exception e) {
            string message = null;
            if (e is System.Security.SecurityException || e is System.UnauthorizedAccessException) {
                message = Properties.Resources.Capture2DiskError1;
            }
            else if (e is System.IO.PathTooLongException) {
                message = Properties.Resources.Capture2DiskError2;
            }
            else if (Win32.IsDiskFull(e)) {
                message = Properties.Resources.Capture2DiskError7;
            }
            else {
                message = Properties.Resources.Capture2DiskError3;
            }
            Properties.Settings.Default.SettingCapture2Disk = false;
            Properties.Settings.Default.Save();
            try {
                Trace.TraceError(e.ToString());
            } catch { }
            if (base.Dispatcher.CheckAccess()) {
                var errd = new MessageDialog(this, message, "E049", Properties.Resources.Capture2DiskTitle1) { Title = Properties.Resources.Capture2DiskTitle2 };
                errd.ShowDialog();
            } else {
                this.Dispatcher.Invoke(() => {
                    var errd11 = new MessageDialog(this, message, "E049", Properties.Resources.Capture2DiskTitle1) { Title = Properties.Resources.Capture2DiskTitle2 };
                    errd11.ShowDialog();
                });
            }
        }
        /// <summary>
        /// Same steps as createDirectoryError, with the file-write messages and code E050.
        /// </summary>
        private void createFileError(Exception e) {
            string message = null;
            if (e is System.Security.SecurityException || e is System.UnauthorizedAccessException) {
                message = Properties.Resources.Capture2DiskError4;
            }
            else if (e is System.IO.PathTooLongException) {
                message = Properties.Resources.Capture2DiskError5;
            }
            else if (Win32.IsDiskFull(e)) {
                message = Properties.Resources.Capture2DiskError8;
            }
            else {
                message = Properties.Resources.Capture2DiskError6;
            }
            Properties.Settings.Default.SettingCapture2Disk = false;
            Properties.Settings.Default.Save();
            try {
                Trace.TraceError(e.ToString());
            } catch { }
            if (this.Dispatcher.CheckAccess()) {
                var errd = new MessageDialog(this, message, "E050", Properties.Resources.Capture2DiskTitle2) { Title = Properties.Resources.Capture2DiskTitle2 };
                errd.ShowDialog();
            } else {
                this.Dispatcher.Invoke(() => {
                    var errd11=new MessageDialog(this, message, "E050", Properties.Resources.Capture2DiskTitle2) { Title = Properties.Resources.Capture2DiskTitle2 };
                    errd11.ShowDialog();
                });
            }
        }

        /// <summary>
        /// Returns true on failure, which makes ImageCapture stop without adding a step. The image
        /// is JPEG-encoded in memory and written in one call, and a partial file left by a failed
        /// write is deleted.
        /// </summary>
        private bool storeImage(BitmapSource bitmap) {
            try {
                Directory.CreateDirectory(Properties.Settings.Default.SettingCapture2DiskFolder);
            }
            catch (Exception ex) {
                createDirectoryError(ex);
                return true;
            }
            var fff = getImageFileName();
            System.Exception fileException = null;
            try {
                BitmapEncoder encoder = new JpegBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                MemoryStream ms = new MemoryStream();
                encoder.Save(ms);
                ms.Position = 0;
                byte[] blob = ms.ToArray();
                File.WriteAllBytes(fff, blob);
                ms.Close();
            }
            catch (System.Exception fe) {
                fileException = fe;
            }
            if (fileException != null) {
                try {
                    Trace.TraceError("fail to write image to " + Properties.Settings.Default.SettingCapture2DiskFolder + "\n" + fileException.ToString());
                } catch { }
                try {
                    if (File.Exists(fff)) {
                        File.Delete(fff);
                    }
                } catch {
                }
                createFileError(fileException);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Scales the captured picture, converts it to a WPF bitmap and disposes the GDI bitmaps.
        /// It then copies it to the clipboard and disk as the settings say, and either hands it to
        /// callBack4Image or adds it as a new step of the selected manual with a balloon.
        /// </summary>
        private void ImageCapture(System.Drawing.Bitmap img) {
            var adjusted = AdjustSize(img, img.Width, img.Height);
            var bitmap = ScreenCapturing.ToWPFBitmap(adjusted);
            if (img != adjusted) {
                adjusted.Dispose();
            }
            img.Dispose();
            // Clipboard and disk output happen before the step is created, so a disk failure still
            // leaves the clipboard copy.
            if (Properties.Settings.Default.SettingCapture2Clipboard) {
                System.Windows.Clipboard.SetImage(bitmap);
            }
            if (Properties.Settings.Default.SettingCapture2Disk) {
                if (storeImage(bitmap)) return;
            }
            if (callBack4Image == null) {
                IxranexStep st = new IxranexStep(vm.SelectedManual);
                IxranexImage it = new IxranexImage(bitmap);
                // An image that failed to store shows a disk-full or I/O message and adds no step.
                if (it.IsError()) {
                    if (it.IsDiskFullError()) {
                        vm.showCapturedDiskFullMessage("E064");
                    }
                    else {
                        vm.showCapturedDiskIoErrMessage("E065");
                    }
                    return;
                }
                st.Image = it;
                vm.Steps.Add(st);
                showCaptureBalloon(vm.Steps.Count);
            }
            else {
                callBack4Image(bitmap);
            };
        }
        /// <summary>
        /// Called when the area selection window finishes. A confirmed rectangle becomes the last
        /// target and is captured, and the frozen screen images are released either way.
        /// </summary>
        private void handled(object sender, EventArgs e) {
            SelectRectWindow4 wnd = sender as SelectRectWindow4;
            if (wnd != null) {
                if (wnd.SelResult) {
                    lastSelectedArea = wnd.SelectedRect;
                    lastCapture = CaptureType.Area;
                    doCapture();
                    ScreenCapturing.DisposeData();
                }
                else {
                    ScreenCapturing.DisposeData();
                }
            }
        }
        /// <summary>
        /// Uses the frozen image of screen n when one exists, releasing it afterwards; otherwise it
        /// grabs the screen live.
        /// </summary>
        private void screenCapture(int n) {
            if (callBack4Image != null || vm.Steps != null) {
                if (ScreenCapturing.isCaptured) {
                    ImageCapture(ScreenCapturing.ScreenBitmaps[n]);
                    ScreenCapturing.DisposeData();
                }
                else {
                    var image = ScreenCapturing.GetScreenCaptureAsBitmap(n);
                    ImageCapture(image);
                }
            }
        }
        /// <summary>
        /// Captures either through the window's device context, or after SetWindowPos by grabbing
        /// the window's screen area; a failed Win32 call ends the capture with nothing added.
        /// </summary>
        private void windowCapture() {
            if (callBack4Image != null || vm.Steps != null) {
                System.Drawing.Bitmap image=null;
                if (useGetWindowDC) {
                    image = ScreenCapturing.GetWindowCaptureAsBitmap((int)lastWhnd, isClientArea);
                }
                else {
                    if (Win32.SetWindowPos(lastWhnd, (IntPtr)(-1), 0, 0, 0, 0, 7u) == 0) return;
                    if (isClientArea) {
                        Win32.Rect rectc = new Win32.Rect();
                        System.Drawing.Point pos = new System.Drawing.Point();
                        if (!Win32.GetClientRect(lastWhnd, ref rectc)) return;
                        // GetClientRect gives only the size, so ClientToScreen turns the client
                        // origin, point 0,0, into screen coordinates.
                        if (!Win32.ClientToScreen(lastWhnd, ref pos)) return;
                        image = ScreenCapturing.GetScreenAreaAsBitmap(pos.X, pos.Y, rectc.Width, rectc.Height);
                    }
                    else {
                        Win32.Rect rect = new Win32.Rect();
                        bool result = false;
                        if(Win32.isDWMEnabled()) {
                            result = Win32.GetExtendedFrameBounds(lastWhnd,out rect);
                        }
                        // When DWM is off or the frame bounds call fails, GetWindowRect is tried;
                        // if that fails too, nothing is captured.
                        if (!result && !Win32.GetWindowRect(lastWhnd, ref rect)) return;
                        image = ScreenCapturing.GetScreenAreaAsBitmap(rect.left, rect.top, rect.Width, rect.Height);
                    }
                }
                ImageCapture(image);
            }
        }
        /// <summary>
        /// With frozen screens, the selection is cut from the chosen screen's image after shifting
        /// from virtual-screen to screen coordinates, so a left of 2000 on a screen starting at
        /// 1920 becomes 80. Otherwise the area is grabbed live.
        /// </summary>
        private void areaCapture() {

            if (callBack4Image != null || vm.Steps != null) {
                if (ScreenCapturing.isCaptured) {
                    var area = new System.Drawing.Rectangle((int)lastSelectedArea.Left - ScreenCapturing.CaptureScreen.Bounds.Left, (int)lastSelectedArea.Top - ScreenCapturing.CaptureScreen.Bounds.Top, (int)lastSelectedArea.Width, (int)lastSelectedArea.Height);
                    var image = ScreenCapturing.ScreenBitmaps[ScreenCapturing.CaptureScreenNo].Clone(area, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    ImageCapture(image);
                    ScreenCapturing.DisposeData();
                }
                else {
                    var image = ScreenCapturing.GetScreenAreaAsBitmap((int)lastSelectedArea.Left, (int)lastSelectedArea.Top, (int)lastSelectedArea.Width, (int)lastSelectedArea.Height);
                    ImageCapture(image);
                }
            }
        }

        /// <summary>
        /// Sends the capture type as an event name and runs the matching capture; None and other
        /// types do nothing.
        /// </summary>
        private void doCapture() {
            base.GaSendEvent("Capture", lastCapture.ToString());
            switch (lastCapture) {
                case CaptureType.Area:
                    areaCapture();
                    break;
                case CaptureType.Screen1:
                    screenCapture(0);
                    break;
                case CaptureType.Screen2:
                    screenCapture(1);
                    break;
                case CaptureType.Screen3:
                    screenCapture(2);
                    break;
                case CaptureType.Screen4:
                    screenCapture(3);
                    break;
                case CaptureType.Window:
                    windowCapture();
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Repeats the last capture. Targets whose CaptureType value is below Window are dropped
        /// when the monitor layout changed since the last snapshot, and a window target is dropped
        /// when the window no longer exists. Without a target, the selection flow runs.
        /// </summary>
        private void HotkeyEventHandlerBare() {
            if(lastCapture < CaptureType.Window && checkScreenChanged()) {
                lastCapture = CaptureType.None;
            }
            if (lastCapture == CaptureType.Window && !Win32.IsWindow(lastWhnd)) {
                lastCapture = CaptureType.None;
            }
            if (lastCapture == CaptureType.None) {
                HotkeyShiftEventHandlerBare();
                return;
            }
            doCapture();
        }
        /// <summary>
        /// Snapshots the monitor layout, freezes the screens and shows the selection overlay with
        /// the capture dialog on top. An Area choice hands control to the overlay and returns
        /// without releasing the frozen screens, which handled later uses and releases; other
        /// choices close the overlay, set the target and capture.
        /// </summary>
        private void HotkeyShiftEventHandlerBare() {
            saveScreenInfo();
            if (vm.CaptureDialog != null) {
                vm.CaptureDialog.Close();
                vm.CaptureDialog = null;
            }
            SelectRectWindow4 rectWindow = null;
            ScreenCapturing.CaptureData();
            if (ScreenCapturing.isCaptured) {
                try {
                    rectWindow = new SelectRectWindow4(-1, handled);
                    rectWindow.Show();
                }
                catch {
                    rectWindow = null;
                }
            }
            else {
                try {
                    rectWindow = new SelectRectWindow4(-1, handled);
                    rectWindow.Show();
                }
                catch {
                    rectWindow = null;
                }
            }
            var captureDialog = new CaptureDialog();
            captureDialog.Owner = rectWindow;
            bool? sel = captureDialog.ShowDialog();
            if (this.WindowState != WindowState.Minimized) {
                base.GaSendScreenName();
            }
            if (sel.HasValue && sel.Value) {
                if (captureDialog.CaptureType != CaptureType.Area) {
                    // Every choice except Area closes the overlay right away.
                    rectWindow.allClose();
                    rectWindow = null;
                }
                switch (captureDialog.CaptureType) {
                    case CaptureType.Area:
                        if (rectWindow != null) {
                            rectWindow.allResponsible();
                            return;
                        }
                        break;
                    case CaptureType.Screen1:
                        lastCapture = CaptureType.Screen1;
                        break;
                    case CaptureType.Screen2:
                        lastCapture = CaptureType.Screen2;
                        break;
                    case CaptureType.Screen3:
                        lastCapture = CaptureType.Screen3;
                        break;
                    case CaptureType.Screen4:
                        lastCapture = CaptureType.Screen4;
                        break;
                    case CaptureType.Window:
                        lastCapture = CaptureType.Window;
                        lastWhnd = captureDialog.Selected_hWnd;
                        isClientArea = captureDialog.chkClientAreaOnly.IsChecked == true;
                        useGetWindowDC = captureDialog.chkUseGetWindowDC.IsChecked == true;
                        break;
                    default:
                        break;
                }
                if (rectWindow != null && rectWindow.IsVisible) {
                    rectWindow.allClose();
                    rectWindow = null;
                }
                doCapture();
            }
            if (rectWindow != null && rectWindow.IsVisible) {
                rectWindow.allClose();
                rectWindow = null;
            }
            // The frozen screen images are released on every path that reaches here, including
            // cancel.
            ScreenCapturing.DisposeData();
        }
        /// <summary>
        /// Re-entry guard: modal dialogs opened during a capture run a nested message loop, where
        /// another hotkey could otherwise start a second capture.
        /// </summary>
        int capturing = 0;
        private void HotkeyEventHandler() {
            if (capturing != 0)
                return;

            try {
                capturing++;
                HotkeyEventHandlerBare();
            }
            finally {
                capturing--;
            }
        }
        private void HotkeyShiftEventHandler() {
            if (capturing != 0) return;
            try {
                capturing++;
                HotkeyShiftEventHandlerBare();
            } finally { capturing--; }
        }
        /// <summary>
        /// Minimizes a normal or maximized window and restores a minimized one to lastWindowState.
        /// </summary>
        private void HotkeyCtrlEventHandler() {
            if (WindowState == WindowState.Normal) {
                WindowState = WindowState.Minimized;
            }
            else if (WindowState == WindowState.Minimized) {
                WindowState = lastWindowState;
            }
            else if (WindowState == WindowState.Maximized) {
                WindowState = WindowState.Minimized;
            }
        }
        private void HotkeyAltEventHandlerBare() {
        }
        private void HotkeyAltEventHandler() {
            if (capturing != 0) return;
            try {
                capturing++;
                HotkeyAltEventHandlerBare();
            } finally { capturing--; }
        }
        /// <summary>
        /// Ctrl+Home toggles the window in every mode. While a recording callback is set,
        /// PrintScreen starts or stops recording and Esc or Shift+PrintScreen cancels it.
        /// Otherwise, when no capture is running, PrintScreen repeats the last capture and Esc or
        /// Shift+PrintScreen opens the selection.
        /// </summary>
        private void PrintScreenEvent2(object sender, EventArgs e) {
            uint key = (uint)sender;
            if(key == (uint)KeyHooker.HotKeyID.ID_CTRLHOME) {
                HotkeyCtrlEventHandler();
                return;
            }
            // Keys arriving while a recording callback is set control the recording and never
            // reach still capture.
            if(callBack4Video!=null) {
                switch (key) {
                    case (uint)KeyHooker.HotKeyID.ID_PRINTSCREEN:
                        startStopVideoCapture();
                        break;
                    case (uint)KeyHooker.HotKeyID.ID_CTRLHOME:
                        HotkeyCtrlEventHandler();
                        break;
                    case (uint)KeyHooker.HotKeyID.ID_CTRLEND:
                        HotkeyCtrlEventHandler();
                        break;
                    case (uint)KeyHooker.HotKeyID.ID_ESC:
                        cancelVideoCapture();
                        break;
                    case (uint)KeyHooker.HotKeyID.ID_SHIFTPRINTSCREEN:
                        cancelVideoCapture();
                        break;
                    case (uint)KeyHooker.HotKeyID.ID_CTRLPRINTSCREEN:
                    case (uint)KeyHooker.HotKeyID.ID_ALTPRINTSCREEN:
                    case (uint)KeyHooker.HotKeyID.ID_ALTSHIFTPRINTSCREEN:
                        break;
                }
                return;
            }
            if (capturing != 0) return;
            // Still capture needs somewhere to put the image: an image callback or a loaded step
            // list.
            if (callBack4Image == null && vm.Steps==null) return;
            switch (key) {
                case (uint)KeyHooker.HotKeyID.ID_PRINTSCREEN:
                    HotkeyEventHandler();
                    break;
                case (uint)KeyHooker.HotKeyID.ID_CTRLHOME:
                    HotkeyCtrlEventHandler();
                    break;
                case (uint)KeyHooker.HotKeyID.ID_CTRLEND:
                    HotkeyCtrlEventHandler();
                    break;
                case (uint)KeyHooker.HotKeyID.ID_ESC:
                case (uint)KeyHooker.HotKeyID.ID_SHIFTPRINTSCREEN:
                    HotkeyShiftEventHandler();
                    break;
                case (uint)KeyHooker.HotKeyID.ID_CTRLPRINTSCREEN:
                case (uint)KeyHooker.HotKeyID.ID_ALTPRINTSCREEN:
                case (uint)KeyHooker.HotKeyID.ID_ALTSHIFTPRINTSCREEN:
                    HotkeyAltEventHandler();
                    break;
            }
        }

        /// <summary>
        /// Keeps the room toggle in step with the column, also after the splitter is dragged:
        /// checked means collapsed to MinWidth.
        /// </summary>
        private void dummy0_SizeChanged(object sender, SizeChangedEventArgs e) {
            if (column0.ActualWidth <= column0.MinWidth) {
                this.expRoom.IsChecked = true;
            }
            else {
                this.expRoom.IsChecked = false;
            }
        }

        /// <summary>
        /// Collapsing stores the current width in Tag; reopening restores it when one was stored.
        /// </summary>
        private void expRoom_Click(object sender, RoutedEventArgs e) {
            if (this.expRoom.IsChecked == true) {
                column0.Tag = column0.ActualWidth;
                column0.Width = new GridLength(column0.MinWidth);
            }
            else if (this.expRoom.IsChecked == false && column0.Tag != null) {
                column0.Width = new GridLength((double)column0.Tag);
            }
        }

        private void dummy1_SizeChanged(object sender, SizeChangedEventArgs e) {
            if (column1.ActualWidth <= column1.MinWidth) {
                this.expManual.IsChecked = true;
            }
            else {
                this.expManual.IsChecked = false;
            }
        }

        private void expManual_Click(object sender, RoutedEventArgs e) {
            if (this.expManual.IsChecked == true) {
                column1.Tag = column1.ActualWidth;
                column1.Width = new GridLength(column1.MinWidth);
            }
            else if (this.expManual.IsChecked == false && column1.Tag != null) {
                column1.Width = new GridLength((double)column1.Tag);
            }
        }

        /// <summary>
        /// For the clip column the toggle is inverted: checked means open.
        /// </summary>
        private void dummy3_SizeChanged(object sender, SizeChangedEventArgs e) {
            if (column3.ActualWidth <= column3.MinWidth) {
                this.expClip.IsChecked = false;
            }
            else {
                this.expClip.IsChecked = true;
            }
        }

        /// <summary>
        /// Reopening without a stored width uses MaxWidth.
        /// </summary>
        private void expClip_Click(object sender, RoutedEventArgs e) {
            if (this.expClip.IsChecked == false) {
                column3.Tag = column3.ActualWidth;
                column3.Width = new GridLength(column3.MinWidth);
            }
            else if (this.expClip.IsChecked == true) {
                if (column3.Tag != null) {
                    column3.Width = new GridLength((double)column3.Tag);
                }
                else {
                    column3.Width = new GridLength(column3.MaxWidth);
                }
            }
        }

        /// <summary>
        /// Confirms unsynced changes, then checks out, clears the tracked user and the session and
        /// resets the data before asking for a new check-in; the window closes if that fails.
        /// </summary>
        private void CheckOut_Click(object sender, RoutedEventArgs e) {
            if (vm.needToRefresh()) {
                var dlg = new ConfirmDialog(this, Properties.Resources.MessageNeedToSyncForCheckout);
                var dr = dlg.ShowDialog();
                if (dr != true) {
                    return;
                }
            }
            base.GaSendEvent(ScreenName, "CheckOut");
            app.tracker.UserID = null;
            CommService.getSvc().CheckOut();
            CommService.getSvc().checked_in = false;
            CommService.getSvc().setSession(null, null, null);
            vm.resetData();
            if (!CheckIn()) {
                this.Close();
            }
        }

        private void FullImageMouseDown(object sender, MouseButtonEventArgs e) {
            base.GaSendEvent(ScreenName, "HideFullImage");
            fullImage.Source = null;
            fullImageGrid.Visibility = Visibility.Collapsed;
        }

        private void btnSyncHelp_Click(object sender, RoutedEventArgs e) {
            Properties.Settings.Default.SyncHelpDoNotShow = this.chkRoomChgDoNotShow.IsChecked == true;
            Properties.Settings.Default.Save();
            SyncHelp.Visibility = Visibility.Hidden;
        }

        private void addWindowProc() {
            // The flag keeps the hook from being added twice, and the handle is kept for removal.
            if (!bWindowProcAdded) {
                windowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                System.Windows.Interop.HwndSource source = System.Windows.Interop.HwndSource.FromHwnd(windowHandle);
                source.AddHook(new System.Windows.Interop.HwndSourceHook(WindowProc));
                bWindowProcAdded = true;
            }
        }
        private void removeWindowProc() {
            if (bWindowProcAdded) {
                bWindowProcAdded = false;
                System.Windows.Interop.HwndSource source = System.Windows.Interop.HwndSource.FromHwnd(windowHandle);
                source.RemoveHook(new System.Windows.Interop.HwndSourceHook(WindowProc));
            }
        }

        bool bWindowProcAdded = false;
        IntPtr windowHandle;
        private const int WM_DPICHANGED = 0x02E0;
        private const int WM_DEVICECHANGE = 0x219;
        /// <summary>
        /// Receives window messages; it returns zero and leaves handled false, so every message
        /// goes on to default processing.
        /// </summary>
        private static IntPtr WindowProc(
              IntPtr hwnd,
              int msg,
              IntPtr wParam,
              IntPtr lParam,
              ref bool handled) {
            switch (msg) {
                case WM_DEVICECHANGE:
                    break;
            }

            return IntPtr.Zero;
        }

        // 画面変更チェック
        private class ScreenInfo {
/// <summary>
/// Bounds, device name and primary flag are the values checkScreenChanged compares for each screen.
/// </summary>
System.Drawing.Rectangle _bounds;
public System.Drawing.Rectangle Bounds { get { return _bounds; } set { _bounds = value; } }
string _deviceName;
public string DeviceName { get { return _deviceName; } set { _deviceName = value; } }
bool _primary;
public bool Primary { get { return _primary; } set { _primary = value; } }
}
        /// <summary>
        /// Snapshot taken when the capture selection opens; null until then, which
        /// checkScreenChanged treats as no change.
        /// </summary>
        MainWindow.ScreenInfo[] screenInfos = null;

        private void saveScreenInfo() {
            var screens = Screen.AllScreens;
            screenInfos = new ScreenInfo[screens.Length];
            for (int i = 0; i < screens.Length; i++) {
                var scInfo = new ScreenInfo();
                scInfo.Bounds=screens[i].Bounds;
                scInfo.DeviceName=screens[i].DeviceName;
                scInfo.Primary = screens[i].Primary;
                screenInfos[i] = scInfo;
            }
        }
        /// <summary>
        /// Compares the current screens with the snapshot by position. A different count or any
        /// changed field counts as a change, and a change also replaces the snapshot.
        /// </summary>
        private bool checkScreenChanged() {
            bool changed = false;
            if (screenInfos != null) {
                var screens = Screen.AllScreens;
                if (screens.Length != screenInfos.Length) {
                    changed = true;
                }
                else {
                    for (int i = 0; i < screenInfos.Length; i++) {
                        var sInfo = screenInfos[i];
                        var screen = screens[i];
                        if (sInfo.Bounds != screen.Bounds || sInfo.DeviceName != screen.DeviceName || sInfo.Primary != screen.Primary) {
                            changed = true;
                            break;
                        }
                    }
                }
            }
            if (changed) {
                saveScreenInfo();
            }
            return changed;
        }

        /// <summary>
        /// Lets the user pick a video, checks its extension and loads it in MediaElementOpenDialog,
        /// then opens VideoSnapshotWindow with the reported size, duration, rotation and frame
        /// interval; each rejection shows E030.
        /// </summary>
        private void button_Snapshot_Click(object sender, RoutedEventArgs e) {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.CheckFileExists = true;
            ofd.Filter = Properties.Resources.SnapshotVideoFileSelectionFilter;
            ofd.Title = Properties.Resources.SelectVideos;
            ofd.Multiselect = false;
            ofd.RestoreDirectory = false;
            ofd.InitialDirectory = Settings.Default.SettingVideo2DiskFolder;
            var sel = ofd.ShowDialog(this);
            base.GaSendScreenName();
            if (!sel.HasValue || !sel.Value) {
                return;
            }
            FileInfo fi = new FileInfo(ofd.FileName);
            string fileName = fi.Name;
            if (!DragDropData.IsVideoFileExtension(fi.Extension, Const.WMV)) {
                string msg = String.Format(Properties.Resources.FileSelectionError2, fileName);
                showE030ErrorMessageDialog(msg);
                return;
            }
            MediaElementOpenDialog md = new MediaElementOpenDialog(this, Properties.Resources.LoadingVideo, ofd.FileName, null, true);
            md.ShowDialog();
            base.GaSendScreenName();
            if (!md.ValidateVideo()) {
                String msg = "";
                // A missing media player takes priority over the other reasons.
                if (!md.HasMediaPlayer) {
                    msg = Properties.Resources.FileSelectionError7;
                }
                else if (!md.HasTimeSpan || !md.HasVideo || !md.OpenSuccess) {
                    msg = String.Format(Properties.Resources.FileSelectionError2, fileName);
                }
                showE030ErrorMessageDialog(msg);
                return;
            }
            VideoSnapshotWindow sw = new VideoSnapshotWindow(this, ofd.FileName, md.VideoWidth, md.VideoHeight, md.VideoDuration, md.VideoRotation, md.FrameInterval);
            sw.ShowDialog();
            base.GaSendScreenName();
        }

        /// <summary>
        /// Sort and filter for the manual view. Compare keeps a new-manual entry first, then orders
        /// by title when CompFlag is set, or by Content_lastedit with the newest first otherwise.
        /// CustomFilter lets everything through when filterText is empty; otherwise a manual passes
        /// when its title, text or tag contains the text, ignoring case.
        /// </summary>
        private class CustomSortFilter : IComparer {
            public bool CompFlag;
            public string filterText = "";
            public int Compare(object x, object y) {
                var left = x as IxranexManual;
                var right = y as IxranexManual;
                if (left is aNewManual) {
                    return -1;
                }
                if (right is aNewManual) {
                    return 1;
                }
                if (CompFlag) {
                    return string.Compare(left.Title, right.Title);
                }
                // A later edit compares as smaller, so it sorts earlier.
                if (left.Content_lastedit < right.Content_lastedit) {
                    return 1;
                }
                if (left.Content_lastedit > right.Content_lastedit) {
                    return -1;
                }
                return 0;
            }
            /// <summary>
            /// Non-manual items pass only when the filter is empty; the new-manual entry is tested
            /// like any other manual.
            /// </summary>
            public bool CustomFilter(object obj) {
                if (string.IsNullOrEmpty(filterText)) {
                    return true;
                }
                bool match = false;
                var manual = obj as IxranexManual;
                if (manual != null) {
                    if (!string.IsNullOrEmpty(manual.Title)) {
                        match = manual.Title.IndexOf(filterText, StringComparison.CurrentCultureIgnoreCase) >= 0;
                    }
                    if (!match && !string.IsNullOrEmpty(manual.Text)) {
                        match = manual.Text.IndexOf(filterText, StringComparison.CurrentCultureIgnoreCase) >= 0;
                    }
                    if (!match && !string.IsNullOrEmpty(manual.Tag)) {
                        match = manual.Tag.IndexOf(filterText, StringComparison.CurrentCultureIgnoreCase) >= 0;
                    }
                }
                return match;
            }
        }
    }
}
