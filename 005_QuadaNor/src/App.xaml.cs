/*
 * Starts the application and handles its failures. OnStartup loads the per-user settings,
 * recovering from a corrupt user.config or carrying out a /Reset run. It then prepares the work
 * and temp folders, sets up tracing, the two communication services and the analytics tracker, and
 * finally lets only one copy run, using the named mutex "Ixranex". A later copy forwards its
 * arguments over the named pipe to the first copy's ActivationService. The three
 * unhandled-exception handlers share one flow: setUpLog sets logFolder, logOut writes the report
 * into it, and minidumpOut adds a dump when the user chooses to send.
 */
using System;
using System.Configuration;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Shell;
using QuadaNor.Model;
using QuadaNor.Properties;
using QuadaNorLib;
using System.Collections.Generic;
using QuadaNor.ViewModel;
using QuadaNor.NuGetPackageService.HockeyApp;
using Newtonsoft.Json;
using System.Diagnostics;
using QuadaNor.Dialog;
using System.Threading.Tasks;
using Microsoft.VisualBasic.Devices;
using System.Text;
using Ixranex_Settings = QuadaNor.Properties.Settings;

namespace QuadaNor {
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : System.Windows.Application {

        /// <summary>
        /// Pipe address used in two places: CreateHost listens on it, and a second copy calls
        /// Activate on it in OnStartup.
        /// </summary>
        private const string _pipeAddress = "net.pipe://127.0.0.1/pipe/Ixranex";
        /// <summary>
        /// Created in OnStartup under the same name that the temp-folder step probes with
        /// TryOpenExisting.
        /// </summary>
        private Mutex mutex;

        /// <summary>
        /// True when this process created the "Ixranex" mutex, that is, when it is the first
        /// running copy.
        /// </summary>
        internal bool isNew;

        /// <summary>
        /// Taken from the "gTracker" application resource; it is null when that resource has
        /// another type, and OnExit then skips saving.
        /// </summary>
        internal GoogleAnalyticsTracker tracker;

        /// <summary>
        /// Where tracker data is restored from at startup and stored to in OnExit; it stays null
        /// when there is no tracker.
        /// </summary>
        private string logfile;

        /// <summary>
        /// ServiceHost opened by CreateHost, only in the first running copy.
        /// </summary>
        private ServiceHost _host;
        /// <summary>
        /// Per-error folder under MyDocument\queue, set by setUpLog. It is null when that folder
        /// could not be made, and logOut and minidumpOut then do nothing.
        /// </summary>
        private string logFolder;

        /// <summary>
        /// Settings must load, or be recovered, before any folder is read from them. The
        /// single-copy check comes only after the folders and tracker are prepared, so a second
        /// copy runs those steps too before it exits; that is why the temp-folder step checks for a
        /// running copy.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e) {

            // Only the first argument is checked, and the match is case-sensitive, so "/reset"
            // does not start a reset run.
            bool reset = e.Args.Length > 0 && e.Args[0] == "/Reset";
            // ue marks a corrupt user.config whose file name is known, which may be fixed by
            // deleting it. ue2 marks a settings failure with no such recovery, which ends the
            // program.
            bool ue = false;
            bool ue2 = false;
            string CorruptedUserConfig = null;

            base.OnStartup(e);
            HockeyAppInitializer.Init();
            try {

                // Opening the per-user configuration, or the first read of a setting below, can
                // throw ConfigurationErrorsException for a corrupt user.config; its Filename names
                // the bad file.
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);

                // Initialized is false the first time a given user settings file is used, for
                // example in the new version folder after an upgrade. Upgrade then copies in the
                // values saved by the previous version.
                if (!Ixranex_Settings.Default.Initialized) {
                    Ixranex_Settings.Default.Upgrade();
                    Ixranex_Settings.Default.Initialized = true;
                    // Column 3 is set to a width of 200 only once, the first time Window_Col3_Exp
                    // is found false.
                    if (!Ixranex_Settings.Default.Window_Col3_Exp) {
                        Ixranex_Settings.Default.Window_Col3_Exp = true;
                        Ixranex_Settings.Default.Window_Col3 = 200;

                    }
                    Ixranex_Settings.Default.Save();
                    // Once the old values have been copied, the sibling version folders of the
                    // settings are removed.
                    deleteOldUserConfig();
                }
            } catch (ConfigurationErrorsException ex) {
                ue = true;
                CorruptedUserConfig = ex.Filename;
            } catch {
                ue2 = true;
            }

            // The corrupt file and its sibling version folders are deleted. If that throws, the
            // case is treated as unrecoverable.
            if (ue) {
                try {
                    if (File.Exists(CorruptedUserConfig)) {
                        File.Delete(CorruptedUserConfig);
                    }
                    deleteOldUserConfig(CorruptedUserConfig);

                } catch {
                    ue = false;
                    ue2 = true;
                }
            }

            // Reload reads the settings again now that the bad file is gone. A normal run tells
            // the user and exits with -1; a /Reset run goes on into the reset branch below.
            if (ue) {
                try {
                    Ixranex_Settings.Default.Reload();
                    if (!reset) {
                        string ja = "";
                        string msg = "";
                        // Only UI cultures whose name starts with "ja" get the Japanese text;
                        // every other culture gets the English text.
                        if (System.Globalization.CultureInfo.CurrentUICulture.Name.StartsWith("ja")) {
                            msg = "まことに申し訳ありあせん。\nユーザー設定ファイルが壊れています。\nユーザー設定ファイルをリセットしました。\nIxranex Bizを終了します。\n\nIxranex Bizを再起動してください。";
                            ja = "ユーザー設定ファイル異常";
                        } else {
                            msg = "QuadaNor has detected that your user settings file has become corrupted.\nThis may be due to a crash or improper exiting of the program.\nIxranex Biz has to reset your user settings.\nIxranex Biz is terminated.\n\nPlease restart QuadaNor.";
                            ja = "Corrupted user settings file";
                        }

                        System.Windows.MessageBox.Show(msg, ja, MessageBoxButton.OK, MessageBoxImage.Hand);
                        Environment.Exit(-1);      // error end

                    }
                } catch {
                    ue2 = true;
                }
            }

            // Unrecoverable settings failure: a normal run shows the message and exits with -1,
            // while a /Reset run exits quietly with 0.
            if (ue2) {
                if (!reset) {
                    string ja = "";
                    string msg = "";
                    if (System.Globalization.CultureInfo.CurrentUICulture.Name.StartsWith("ja")) {
                        msg = "まことに申し訳ありあせん。\nユーザー設定ファイルが壊れています。\nIxranex Bizを終了します。\n\nIxranex Bizサポートにご連絡ください。";
                        ja = "ユーザー設定ファイル異常";
                    } else {
                        msg = "QuadaNor has detected that your user settings file has become corrupted.\nThis may be due to a crash or improper exiting of the program.\nIxranex Biz has to reset your user settings.\nIxranex Biz is terminated.\n\nPlease contact to QuadaNor support.";
                        ja = "Corrupted user settings file";
                    }

                    System.Windows.MessageBox.Show(msg, ja, MessageBoxButton.OK, MessageBoxImage.Hand);
                    Environment.Exit(-1);      // error end
                } else {
                    Environment.Exit(0);
                }
            }

            // A /Reset run deletes the other settings version folders and the offline file, and
            // returns every setting to its default except GUID. It then shuts down without opening
            // any window.
            if (reset) { // reset
                deleteOldUserConfig();

                if (!String.IsNullOrEmpty(Ixranex_Settings.Default.MyOfflineFile) && File.Exists(Ixranex_Settings.Default.MyOfflineFile)) {
                    try {
                        File.Delete(Ixranex_Settings.Default.MyOfflineFile);
                    } catch {
                    }
                }

                // GUID is read before Reset and written back after it, so the analytics ClientID
                // survives a reset.
                string guid = Ixranex_Settings.Default.GUID;
                Ixranex_Settings.Default.Reset();
                Ixranex_Settings.Default.Reload();
                // Initialized is set so that the next start does not call Upgrade and pull back
                // the values of an older version.
                Ixranex_Settings.Default.Initialized = true;
                Ixranex_Settings.Default.GUID = guid;
                Ixranex_Settings.Default.Save();

                Shutdown();
                return;
            }

            // Made once per user settings file and reused as the tracker's ClientID and in every
            // error report.
            if (String.IsNullOrEmpty(Ixranex_Settings.Default.GUID)) {
                Ixranex_Settings.Default.GUID = Guid.NewGuid().ToString();
                Ixranex_Settings.Default.Save();
            }

            if (String.IsNullOrEmpty(Ixranex_Settings.Default.MyDocument)) {
                // The default work folder is Documents\IxranexWork; the analytics log path below
                // is built the same way and does not follow a changed MyDocument.
                Ixranex_Settings.Default.MyDocument = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\IxranexWork";
                Ixranex_Settings.Default.Save();
            }

            // CreateDirectory also creates any missing parent folders of the path.
            if (!Directory.Exists(Ixranex_Settings.Default.MyDocument)) {
                Directory.CreateDirectory(Ixranex_Settings.Default.MyDocument);
            }

            // Defaults to MyDocument\Temp only while unset; a location the user chose is kept.
            if (String.IsNullOrEmpty(Ixranex_Settings.Default.MyDocumentTemp)) {
                Ixranex_Settings.Default.MyDocumentTemp = Ixranex_Settings.Default.MyDocument + "\\Temp";
                Ixranex_Settings.Default.Save();
            }

            // Both branches end with IxranexImage.workingDir pointing at a temp folder that has an
            // Images subfolder.
            if (!Directory.Exists(Ixranex_Settings.Default.MyDocumentTemp)) {
                // 一時ディレクトリ　指定なし
                Directory.CreateDirectory(Ixranex_Settings.Default.MyDocumentTemp);
                Directory.CreateDirectory(Ixranex_Settings.Default.MyDocumentTemp + "\\Images");
                IxranexImage.workingDir = Ixranex_Settings.Default.MyDocumentTemp;
            } else {
                // The temp folder is emptied at every start by deleting and recreating it, so
                // nothing in it survives a restart; it is kept while another copy is running.
                bool removeOld = false;
                Mutex runningCopy;
                // TryOpenExisting finds the mutex only while another process has it open. The
                // handle is disposed at once because it serves only as a probe.
                bool otherCopy = Mutex.TryOpenExisting("Ixranex", out runningCopy);
                if (otherCopy) {
                    runningCopy.Dispose();
                }
                // If the delete or the re-creation throws, for example because a file is locked,
                // the fallback below is used.
                try {
                    if (!otherCopy) {
                        Directory.Delete(Ixranex_Settings.Default.MyDocumentTemp, true);
                    }
                    Directory.CreateDirectory(Ixranex_Settings.Default.MyDocumentTemp);
                    Directory.CreateDirectory(Ixranex_Settings.Default.MyDocumentTemp + "\\Images");
                    IxranexImage.workingDir = Ixranex_Settings.Default.MyDocumentTemp;

                } catch {
                    removeOld = true;
                }

                if (removeOld) {
                    // GetTempFileName creates a unique empty file in the system temp folder.
                    // Deleting that file frees its name, which is then reused as a fresh working
                    // directory.
                    IxranexImage.workingDir = Path.GetTempFileName();
                    File.Delete(IxranexImage.workingDir);

                    Directory.CreateDirectory(IxranexImage.workingDir);
                    Directory.CreateDirectory(IxranexImage.workingDir + "\\Images");
                }
            }

            // The error log is set up before the services and the analytics tracker are
            // configured, so their warnings reach QuadaNorErr.log.
            SetupTraceErrFile();

            // Both services get the same server choice and proxy settings, including the account
            // and password, read straight from the user settings.
            CommService.getSvc().SetUp(Ixranex_Settings.Default.SettingServerUseProduct, Ixranex_Settings.Default.SettingProxyUse, Ixranex_Settings.Default.SettingProxyIE, Ixranex_Settings.Default.SettingProxyServer, Ixranex_Settings.Default.SettingProxyPort, Ixranex_Settings.Default.SettingProxyUseCrendential, Ixranex_Settings.Default.SettingProxyAccount, Ixranex_Settings.Default.SettingProxyPassword);
            CommGoogleService.getSvc().SetUp(Ixranex_Settings.Default.SettingServerUseProduct, Ixranex_Settings.Default.SettingProxyUse, Ixranex_Settings.Default.SettingProxyIE, Ixranex_Settings.Default.SettingProxyServer, Ixranex_Settings.Default.SettingProxyPort, Ixranex_Settings.Default.SettingProxyUseCrendential, Ixranex_Settings.Default.SettingProxyAccount, Ixranex_Settings.Default.SettingProxyPassword);

            // The static analytics switch and intervals are copied from MyAppSettings before the
            // tracker instance is configured.
            GoogleAnalyticsTracker.UseGoogleAnalytics = MyAppSettings.UseGoogleAnalytics;
            GoogleAnalyticsTracker.GoogleAnalyticsInterval1 = MyAppSettings.GoogleAnalyticsInterval1;
            GoogleAnalyticsTracker.GoogleAnalyticsInterval2 = MyAppSettings.GoogleAnalyticsInterval2;
            GoogleAnalyticsWindow.WorkingInterval = MyAppSettings.GoogleAnalyticsWorkingCheckInterval;

            // `as` yields null when the resource is not a GoogleAnalyticsTracker, and every later
            // use of tracker checks for null.
            tracker = FindResource("gTracker") as GoogleAnalyticsTracker;

            if (tracker != null) {
                tracker.ClientID = Ixranex_Settings.Default.GUID;
                tracker.setDefaultTracker();
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                tracker.ApplicationVersion = version.ToString();
                logfile = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\IxranexWork\\galogdata";
                // Reads back the data that OnExit stored on a previous run.
                if (File.Exists(logfile)) {
                    tracker.RestoreData(logfile);
                }
            }

            // From here on, unhandled exceptions on any thread, and task exceptions nobody
            // observed, reach the handlers below.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            // initiallyOwned is true, so the creating process owns the mutex, and isNew reports
            // whether this call created it. A second copy shows a notice, passes its command-line
            // arguments to the first copy through Activate, and shuts down. If the pipe call
            // throws, it shows an error notice instead.
            mutex = new Mutex(true, "Ixranex", out isNew);
            if (!isNew) {
                System.Windows.MessageBox.Show(QuadaNor.Properties.Resources.StartupDuplicate, QuadaNor.Properties.Resources.StartupDuplicateTitle);
                try {
                    ChannelFactory<IActivateWindow>.CreateChannel(new NetNamedPipeBinding(), new EndpointAddress(_pipeAddress)).Activate(e.Args);
                } catch {
                    System.Windows.MessageBox.Show(QuadaNor.Properties.Resources.StartupDuplicateError, QuadaNor.Properties.Resources.StartupDuplicateTitle);
                }
                Shutdown();
                return;
            }

            // InitTrace and CreateHost run only in the first copy. A failure in either is traced,
            // shown to the user and ends the app with exit code -1.
            bool errD = false;
            try {
                InitTrace();

                CreateHost();

            } catch (Exception ex) {
                try {
                    Trace.TraceError("Startup Error {0}\n    source:{1}\n    targetsite:{2}\n    stacktrace:{3}", ex.Message, ex.Source, ex.TargetSite, ex.StackTrace);
                } catch {
                }

                System.Windows.MessageBox.Show(QuadaNor.Properties.Resources.StartupError, QuadaNor.Properties.Resources.StartupErrorTite);
                errD = true;
            }

            if (errD) {
                Shutdown(-1);
            }
        }

        // アプリケーション終了時に呼ばれるメソッド
        protected override void OnExit(ExitEventArgs e) {
            // flush runs before StoreData, which writes to logfile the data that RestoreData reads
            // at the next start.
            base.OnExit(e);
            if (tracker != null) {
                tracker.flush();
                tracker.StoreData(logfile);
            }
        }

        /// <summary>
        /// Finds the current user.config path and removes every folder beside the one holding it.
        /// </summary>
        public void deleteOldUserConfig() {
            var config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.PerUserRoamingAndLocal);
            string curUserConfig = config.FilePath;
            deleteOldUserConfig(curUserConfig);
        }

        public void deleteOldUserConfig(string curUserConfig) {
            FileInfo fi = new FileInfo(curUserConfig);

            DirectoryInfo curDirInfo = fi.Directory;

            // The folders are copied into a list first, so deleting does not disturb a live
            // enumeration.
            var dirs = new List<DirectoryInfo>(curDirInfo.Parent.EnumerateDirectories());

            foreach (DirectoryInfo di in dirs) {
                if (di.FullName != curDirInfo.FullName) {
                    try {
                        Trace.TraceWarning(di.FullName + " deleted");
                    } catch { }

                    try {
                        Directory.Delete(di.FullName, true);
                    } catch {
                    }
                }
            }
        }

        /// <summary>
        /// Lets this copy answer Activate calls from later copies. If Open throws, OnStartup
        /// reports it as a startup error.
        /// </summary>
        private void CreateHost() {

            _host = new ServiceHost(typeof(ActivationService));
            _host.AddServiceEndpoint(typeof(IActivateWindow), new NetNamedPipeBinding(), _pipeAddress);
            _host.Open();
        }

        /// <summary>
        /// Keeps the low 16 bits of the exception's HRESULT and compares them with two codes. For
        /// example, 0x80070070 &amp; 0xFFFF gives 0x70, which is 112.
        /// </summary>
        private bool IsDiskFull(Exception ex) {
            int errorCode = Marshal.GetHRForException(ex) & ((1 << 16) - 1);
            return errorCode == 39 || errorCode == 112;
        }

        /// <summary>
        /// Groups both memory exceptions and stack exhaustion together as running out of resources.
        /// </summary>
        private bool IsOutOfMemory(Exception ex) {
            if (ex is OutOfMemoryException) {
                return true;
            }

            if (ex is InsufficientMemoryException) {
                return true;
            }

            if (ex is InsufficientExecutionStackException) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates a fresh folder MyDocument\queue\&lt;hex of DateTime.ToBinary()&gt; for one error
        /// report; any failure leaves logFolder null. A folder with the same name is deleted first,
        /// and that non-recursive delete fails if the folder holds files.
        /// </summary>
        private void setUpLog() {
            DateTime now = DateTime.Now;
            long dt = now.ToBinary();
            // {0,16:X16} writes 16 upper-case hex digits, so 255 becomes 00000000000000FF. The
            // leading backslash makes the result a path segment.
            string dir1 = String.Format("\\{0,16:X16}", dt);
            string mydoc = Ixranex_Settings.Default.MyDocument;

            try {
                if (!Directory.Exists(mydoc + "\\queue")) {
                    Directory.CreateDirectory(mydoc + "\\queue");
                }
                if (Directory.Exists(mydoc + "\\queue" + dir1)) {
                    Directory.Delete(mydoc + "\\queue" + dir1);
                }
                Directory.CreateDirectory(mydoc + "\\queue" + dir1);
                logFolder = mydoc + "\\queue" + dir1;

            } catch {
                logFolder = null;
            }
        }

        /// <summary>
        /// Builds the plain-text report used by the error handlers and by the start entry of the
        /// error log. It holds the title and time, OS and runtime details, memory figures, free
        /// space on the Documents drive, the exception chain if there is one, the app version, GUID
        /// and the user id, which is 0 when no user is set.
        /// </summary>
        private string logMessage(Exception ex, string title) {
            var myComputerInfo = new ComputerInfo();

            StringBuilder sb = new StringBuilder(string.Empty);

            sb.AppendFormat("{0} {1}\n\n", title, DateTime.Now.ToString());

            sb.AppendFormat("Operation System:        {0}\n", myComputerInfo.OSVersion);
            sb.AppendFormat("Is64BitOperatingSystem:  {0}\n", Environment.Is64BitOperatingSystem);
            sb.AppendFormat("Is64BitProcess:          {0}\n", Environment.Is64BitProcess);
            sb.AppendFormat("Runtime Version:         {0}\n", Environment.Version);

            sb.AppendFormat("AvailablePhysicalMemory: {0:N0}\n", myComputerInfo.AvailablePhysicalMemory);
            sb.AppendFormat("AvailableVirtualMemory:  {0:N0}\n", myComputerInfo.AvailableVirtualMemory);
            sb.AppendFormat("TotalPhysicalMemory:     {0:N0}\n", myComputerInfo.TotalPhysicalMemory);
            sb.AppendFormat("TotalVirtualMemory:      {0:N0}\n\n", myComputerInfo.TotalVirtualMemory);

            // The Documents drive is matched to GetDrives by its root name; when nothing matches,
            // the disk lines are left out.
            DriveInfo drive = new DriveInfo(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            string driveName = drive.Name;

            var drives = DriveInfo.GetDrives();
            DriveInfo d = null;
            foreach (DriveInfo id in drives) {
                if (id.Name == driveName) {
                    d = id;
                    break;
                }
            }
            if (d != null) {
                sb.AppendFormat("My Document Drive:       {0}\n", driveName);
                sb.AppendFormat("AvailableFreeSpace:      {0:N0}\n", d.AvailableFreeSpace);
                sb.AppendFormat("TotalFreeSpace:          {0:N0}\n", d.TotalFreeSpace);
                sb.AppendFormat("TotalSize:               {0:N0}\n\n", d.TotalSize);
            }

            if (ex != null) {
                // When there are inner exceptions, getExceptionMessage lists their messages
                // instead of the outer one.
                sb.AppendFormat("Exception {0}\n", CommServiceResult.getExceptionMessage(ex));
                sb.AppendFormat(" source:     {0}\n", ex.Source);
                sb.AppendFormat(" targetsite: {0}\n", ex.TargetSite);
                sb.AppendFormat(" stacktrace: {0}\n\n", ex.StackTrace);
            }

            MainViewModel mainViewModel = (MainViewModel)FindResource("myMainViewModel");
            sb.AppendFormat("Application Version: {0}\n", mainViewModel.Version.ToString());
            sb.AppendFormat("{0}\n", Ixranex_Settings.Default.GUID);
            sb.AppendFormat("{0}\n", mainViewModel.User == null ? 0 : mainViewModel.User.Id);

            return sb.ToString();
        }

        /// <summary>
        /// Sends the report to the trace, which reaches QuadaNorErr.log and any trace file, and
        /// writes it to QuadaNorErr.txt in logFolder. Each of the two writes ignores its own
        /// failure.
        /// </summary>
        private void logOut(Exception ex, string title) {

            if (logFolder == null) {
                return;
            }

            string ss = logMessage(ex, title);
            try {
                Trace.TraceError(ss);
            } catch {
            }

            string path = Path.Combine(logFolder, "QuadaNorErr.txt");
            try {
                File.WriteAllText(path, ss);
            } catch {
            }
        }

        /// <summary>
        /// Writes QuadaNorErr.mdmp into logFolder through MiniDump.Write on the open file handle.
        /// Exceptions reach the caller, which shows the double-fault message.
        /// </summary>
        private void minidumpOut() {
            if (logFolder == null) {
                return;
            }

            string dumpFile = Path.Combine(logFolder, "QuadaNorErr.mdmp");
            using (var fs = new FileStream(dumpFile, FileMode.Create, FileAccess.ReadWrite, FileShare.Write)) {
                MiniDump.Write(fs.SafeFileHandle, MiniDump.Option.Normal, MiniDump.ExceptionInfo.Present);
            }

        }

        /// <summary>
        /// Handles an exception on the UI thread. It writes the report, then the QuadaNorError
        /// dialog with code E999 lets the user choose to send and to keep running. Sending adds a
        /// minidump; if logging or the dump fails, the double-fault box appears and the app shuts
        /// down with -1. Without "try to run" the app also shuts down with -1, and Handled is set
        /// in every case.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
            bool errDetail = false;
            setUpLog();
            try {
                logOut(e.Exception, "Dispatcher");
            } catch {
                errDetail = true;
            }

            QuadaNorError dialog = new QuadaNorError(CommServiceResult.getExceptionMessage(e.Exception) + "\n" + e.Exception.StackTrace, "E999");
            // Both flags start false, so afterwards they are true only if the dialog set them.
            dialog.bSend = false;
            dialog.bTryToRun = false;
            dialog.ShowDialog();

            if (dialog.bSend) {

                if (!errDetail) {
                    try {
                        minidumpOut();
                    } catch {
                        errDetail = true;
                    }
                }

                if (errDetail) {
                    System.Windows.MessageBox.Show(QuadaNor.Properties.Resources.AppDoubleFault, "QuadaNor Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    Shutdown(-1);
                }

            }

            if (!dialog.bTryToRun) {
                Shutdown(-1);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Runs on the failing thread. Dispatcher.Invoke shows the E998 dialog on the UI thread and
        /// waits until it closes. The try-to-run box is disabled because this method ends in
        /// Environment.Exit(-1) whatever the user picks.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs args) {
            bool errDetail = false;

            Exception exception = (Exception)args.ExceptionObject;

            setUpLog();
            try {
                logOut(exception, "Thread");
            } catch {
                errDetail = true;
            }

            string msg = CommServiceResult.getExceptionMessage(exception) + "\n" + exception.StackTrace;
            // Locals captured by the lambda carry the dialog's choice back to this thread.
            bool bSend = false;

            // show a message on the Main thread
            App.Current.Dispatcher.Invoke(() => {

                QuadaNorError dialog = new QuadaNorError(msg, "E998");
                dialog.bSend = false;
                dialog.bTryToRun = false;
                dialog.chkTryToRun.IsEnabled = false;
                dialog.ShowDialog();
                bSend = dialog.bSend;
            });

            if (bSend) {
                if (!errDetail) {
                    try {
                        minidumpOut();
                    } catch {
                        errDetail = true;
                    }
                }

                if (errDetail) {
                    System.Windows.MessageBox.Show(QuadaNor.Properties.Resources.AppDoubleFault, "QuadaNor Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }

            }

            Environment.Exit(-1);
        }

        /// <summary>
        /// Follows the same flow for a task exception nobody observed, with code E997, but the user
        /// may keep running. The process exits with -1 on a double fault or when try-to-run is not
        /// chosen; otherwise SetObserved marks the exception as handled.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs args) {
            bool errDetail = false;

            Exception exception = args.Exception;
            setUpLog();
            try {
                logOut(exception, "TaskScheduler");
            } catch {
                errDetail = true;
            }

            string msg = CommServiceResult.getExceptionMessage(exception) + "\n" + exception.StackTrace;
            bool bSend = false;
            bool bTryToRun = false;

            // show a message on the Main thread
            App.Current.Dispatcher.Invoke(() => {

                QuadaNorError dialog = new QuadaNorError(msg, "E997");
                dialog.bSend = false;
                dialog.bTryToRun = false;
                dialog.ShowDialog();
                bSend = dialog.bSend;
                bTryToRun = dialog.bTryToRun;
            });

            if (bSend) {
                if (!errDetail) {
                    try {
                        minidumpOut();
                    } catch {
                        errDetail = true;
                    }
                }

                if (errDetail) {
                    System.Windows.MessageBox.Show(QuadaNor.Properties.Resources.AppDoubleFault, "QuadaNor Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    Environment.Exit(-1);
                }
            }

            if (!bTryToRun) {
                Environment.Exit(-1);
            }

            args.SetObserved();
        }

        /// <summary>
        /// Adds the trace file only when MyAppSettings.TraceLevel is not Off; changeTraceLevel can
        /// add it later.
        /// </summary>
        private void InitTrace() {

            SourceLevels level = MyAppSettings.TraceLevel;

            if (level != SourceLevels.Off) {
                SetupTraceFile(level);
            }
        }

        /// <summary>
        /// Shared by SetupTraceFile, changeTraceLevel and getLevel. myListener stays null until a
        /// trace file has been set up.
        /// </summary>
        private TextWriterTraceListener myListener;
        private EventTypeFilter myFilter;
        /// <summary>
        /// Deletes the old file so that each setup starts a new one, then adds a listener whose
        /// filter passes events at level and above. If deleting or opening the file fails,
        /// myListener stays null.
        /// </summary>
        private void SetupTraceFile(SourceLevels level) {

            string strFile = MyAppSettings.TraceFile;
            try {
                if (File.Exists(strFile)) {
                    File.Delete(strFile);
                }

                myListener = new TextWriterTraceListener(strFile);
                myFilter = new EventTypeFilter(level);
                myListener.Filter = myFilter;

                Trace.Listeners.Add(myListener);
                Trace.WriteLine("-------- started --------");
            } catch {

            }
        }

        /// <summary>
        /// Set once the error-log listener is added, so later calls do not add a second listener on
        /// the same file.
        /// </summary>
        private bool isErrInitialized;
        /// <summary>
        /// Re-creates MyDocument\QuadaNorErr.log with a Warning filter, so warnings, errors and
        /// critical events reach it, and writes a Start report with the machine details. A failure
        /// before the listener is added leaves isErrInitialized false, so a later call can try
        /// again.
        /// </summary>
        internal void SetupTraceErrFile() {

            string strFile = Ixranex_Settings.Default.MyDocument + "\\QuadaNorErr.log";
            if (isErrInitialized) {
                return;
            }
            try {
                if (File.Exists(strFile)) {
                    File.Delete(strFile);
                }

                TextWriterTraceListener myListener = new TextWriterTraceListener(strFile);
                EventTypeFilter myFilter = new EventTypeFilter(SourceLevels.Warning);
                myListener.Filter = myFilter;

                Trace.Listeners.Add(myListener);
                isErrInitialized = true;
                Trace.TraceWarning(logMessage(null, "Start"));
            } catch {

            }
        }

        /// <summary>
        /// On first use this creates the trace file at newLevel. After that it only changes the
        /// filter on the existing listener, so the file is not reopened.
        /// </summary>
        internal void changeTraceLevel(SourceLevels newLevel) {

            if (myListener == null) {
                SetupTraceFile(newLevel);
            }
            if (myListener != null && myFilter != null) {
                myFilter.EventType = newLevel;
            }
        }

        /// <summary>
        /// Returns Off when no trace-file listener exists, and otherwise the filter's current
        /// level.
        /// </summary>
        internal SourceLevels getLevel() {

            if (myListener == null) {
                return SourceLevels.Off;
            }
            return myFilter.EventType;
        }
    }
}
