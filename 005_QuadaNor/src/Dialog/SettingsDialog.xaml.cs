/*
 * A settings window that loads the saved application settings into its controls and writes them
 * back when OK is pressed. The constructor copies Settings.Default values into radio buttons,
 * check boxes and text boxes. OK_Click first checks five folder paths, creating each one on disk,
 * and checks the proxy host and port when an explicit server is chosen. Only after all checks pass
 * does it write every control back, raise IsNeedToReboot for network and capture-mode changes,
 * save, apply the trace level through App, and close. The browse buttons fill the folder boxes,
 * and a hidden debug tab can be revealed by clicking.
 */
namespace QuadaNor.Dialog
{
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using Microsoft.Win32;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using QuadaNorLib;
using QuadaNor.Properties;

    public partial class SettingsDialog : GoogleAnalyticsWindow
    {
        /// <summary>
        /// Copied from MyAppSettings.DebugTab in the constructor. While it is false, all three
        /// rectangle mouse handlers return at once, so the click counters never move and the debug
        /// tab cannot be revealed.
        /// </summary>
        private bool debugFlag;
        /// <summary>
        /// Counts left-button presses on the rectangle tagged "Left". Any MouseEnter or MouseLeave
        /// on a handled rectangle sets it back to zero, so the presses that reveal the debug tab
        /// must all happen during one hover.
        /// </summary>
        private int leftClick;
        /// <summary>
        /// Counts presses on the rectangle tagged "Right" and is reset together with leftClick;
        /// nothing in this class reads its value.
        /// </summary>
        private int rightClick;

        /// <summary>
        /// The constructor sets IsNeedToReboot to false, so a dialog closed through Cancel never
        /// asks for a restart.
        /// </summary>
        public SettingsDialog(): base()
        {
            InitializeComponent();

            // Load the settings
            // re-boot
            IsNeedToReboot = false;

            // The two server radio buttons get opposite values, so exactly one of them starts
            // checked.
            rbProductServer.IsChecked = Settings.Default.SettingServerUseProduct;
            rbTestServer.IsChecked = !Settings.Default.SettingServerUseProduct;

            // Two saved flags are turned into one of three proxy modes. If SettingProxyUse is
            // false, "none" is chosen; if it is true and SettingProxyIE is true, "IE" is chosen;
            // otherwise an explicit server is chosen. OK_Click turns these back into the same two
            // flags.
            if (!Settings.Default.SettingProxyUse)
            {
                rbProxyNone.IsChecked = true;
            }
            else if (Settings.Default.SettingProxyIE)
            {
                rbProxyIE.IsChecked = true;
            }
            else
            {
                rbProxyServer.IsChecked = true;
            }

            // SWET USE PROXY SERVER
            txtProxyServer.Text = Settings.Default.SettingProxyServer;
            // The port is kept as text and is parsed only in OK_Click, and only when the
            // explicit-server mode is chosen.
            txtProxyPort.Text = Settings.Default.SettingProxyPort;
            chkUseCredential.IsChecked = Settings.Default.SettingProxyUseCrendential;
            txtProxyAccount.Text = Settings.Default.SettingProxyAccount;
            // The password is shown through the PasswordBox's Password property and is saved back
            // unchanged from it.
            txtProxyPassword.Password = Settings.Default.SettingProxyPassword;
            // Saved values 0, 1 and 2 select rbtnA, rbtnB and rbtnC. Any other value matches no
            // case, so none of the three is set here.
            switch (Settings.Default.SettingCapture)
            {
                case 0:
                    rbtnA.IsChecked = true;
                    break;
                case 1:
                    rbtnB.IsChecked = true;
                    break;
                case 2:
                    rbtnC.IsChecked = true;
                    break;
            }

            chkCaptureCopy.IsChecked = Settings.Default.SettingCapture2Clipboard;
            chkDoNotShow.IsChecked = Settings.Default.SettingDoNotShowCapture;
            chkDoNotShowVideo.IsChecked = Settings.Default.SettingDoNotShowVideoCapture;
            // EventViewerLog
            var app = System.Windows.Application.Current as App;
            // The combo box shows the trace level App currently uses. OK_Click casts SelectedItem
            // to SourceLevels, so the combo's items must be SourceLevels values.
            cbTrace.SelectedItem = app.getLevel();

            chkCaptureStore.IsChecked = Settings.Default.SettingCapture2Disk;
            txtCaptureStore.Text = Settings.Default.SettingCapture2DiskFolder;
            txtScreenRecord.Text = Settings.Default.SettingVideo2DiskFolder;
            txtVideoRecord.Text = Settings.Default.SettingVideoStore;
            txtVideoTemp.Text = Settings.Default.SettingVideoTemp; 
            txtImportTemp.Text = Settings.Default.SettingImportTemp;

            debugFlag = MyAppSettings.DebugTab;
        }

        /// <summary>
        /// DragMove lets the user move this window by dragging whatever element raises this event.
        /// WPF allows DragMove only while the left mouse button is down.
        /// </summary>
        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        /// <summary>
        /// Each check that fails shows a MessageDialog with its own code and returns, leaving the
        /// dialog open and nothing saved. All folder and proxy checks run before the first setting
        /// is written. A failure on a later folder can still leave earlier folders already created
        /// on disk.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Createする
            var imagepath = txtCaptureStore.Text;
            // Trim removes outer spaces, so a path made only of spaces counts as empty. For
            // example, " D:\cap " becomes "D:\cap".
            imagepath = imagepath.Trim();

            if (String.IsNullOrEmpty(imagepath))
            {
                var messageDialog = new MessageDialog(this, Properties.Resources.MessageStoreImageDirNull,
                    "E090", null, null);
                messageDialog.ShowDialog();
                return;
            }
            try
            {
                // CreateDirectory also creates any missing parent folders and succeeds if the
                // folder already exists. FullName turns a relative entry such as "cap" into an
                // absolute path under the current directory, and that absolute form is what gets
                // saved.
                var di = Directory.CreateDirectory(imagepath);
                txtCaptureStore.Text = di.FullName;
            }
            catch
            {
                // Any exception from CreateDirectory lands here, for example invalid path
                // characters or denied access. The text box keeps what the user typed.
                var messageDialog = new MessageDialog(this, Properties.Resources.MessageStoreImageDirError,
                    "E091", null, null);
                messageDialog.ShowDialog();
                return;
            }

            // Createする
            var videopath = txtScreenRecord.Text;
            videopath = videopath.Trim();

            if (String.IsNullOrEmpty(videopath))
            {
                var messageDialog = new MessageDialog(this, Properties.Resources.MessageStoreVideoDirNull,
                    "E092", null, null);
                messageDialog.ShowDialog();
                return;
            }
            try
            {
                var di = Directory.CreateDirectory(videopath);
                txtScreenRecord.Text = di.FullName;
            }
            catch
            {
                var messageDialog = new MessageDialog(this, Properties.Resources.MessageStoreVideoDirError,
                    "E093", null, null);
                messageDialog.ShowDialog();
                return;
            }

            // Createする  動画クリック編集前ビデオ保管場所
            var videolinkpath = txtVideoRecord.Text;
            // The next three blocks repeat the same trim, empty-check, create and normalise steps
            // for the video, video temp and import temp folders. Each block has its own message
            // and error codes.
            videolinkpath = videolinkpath.Trim();

            if (String.IsNullOrEmpty(videolinkpath))
            {
                var messageDialog = new MessageDialog(this, Properties.Resources.MessageStoreVideoDirNull1,
                    "E098", null, null);
                messageDialog.ShowDialog();
                return;
            }
            try
            {
                var di = Directory.CreateDirectory(videolinkpath);
                txtVideoRecord.Text = di.FullName;
            }
            catch
            {
                var messageDialog = new MessageDialog(this, Properties.Resources.MessageVideoEditDirError,
                    "E099", null, null);
                messageDialog.ShowDialog();
                return;
            }

            // Createする
            var videotemppath = txtVideoTemp.Text;
            videotemppath = videotemppath.Trim();

            if (String.IsNullOrEmpty(videotemppath))
            {
                var messageDialog = new MessageDialog(this, Properties.Resources.MessageStoreVideoDirNull2,
                    "E100", null, null);
                messageDialog.ShowDialog();
                return;
            }
            try
            {
                var di = Directory.CreateDirectory(videotemppath);
                txtVideoTemp.Text = di.FullName;
            }
            catch
            {
                var messageDialog = new MessageDialog(this, Properties.Resources.MessageVideoTempDirError,
                    "E101", null, null);
                messageDialog.ShowDialog();
                return;
            }

            // Createする
            var importtemppath = txtImportTemp.Text;
            importtemppath = importtemppath.Trim();

            if (String.IsNullOrEmpty(importtemppath))
            {
                var messageDialog = new MessageDialog(this, Properties.Resources.MessageImportTempNull,
                    "E130", null, null);
                messageDialog.ShowDialog();
                return;
            }
            try
            {
                var di = Directory.CreateDirectory(importtemppath);
                txtImportTemp.Text = di.FullName;
            }
            catch
            {
                var messageDialog = new MessageDialog(this, Properties.Resources.MessageImportTempDirError,
                    "E131", null, null);
                messageDialog.ShowDialog();
                return;
            }

            //ネットワーク

            if ((bool)rbProxyServer.IsChecked)
            {
                // check port number
                var bSuccess = false;
                int port;
                // TryParse accepts any Int32, including negative or out-of-range ports. Text that
                // is not a whole number fails here.
                if (!Int32.TryParse(txtProxyPort.Text, out port))
                {
                    var messageDialog = new MessageDialog(this, Properties.Resources.MessageProxyServerUriError,
                        "E112", null, null);
                    messageDialog.ShowDialog();
                    return;
                }

                try
                {
                    // The WebProxy built from host and port is thrown away; building it only
                    // checks them. If the constructor throws, bSuccess stays false and the same
                    // error is shown as for a bad port.
                    System.Net.IWebProxy webProxy = new WebProxy(txtProxyServer.Text, port);
                    bSuccess = true;
                }
                catch
                {
                }

                if (!bSuccess)
                {
                    var messageDialog = new MessageDialog(this, Properties.Resources.MessageProxyServerUriError,
                        "E112", null, null);
                    messageDialog.ShowDialog();
                    return;
                }
            }


            // Every reboot check compares the saved value with the control before that setting is
            // overwritten. Assigning first would hide every change.
            if (Settings.Default.SettingServerUseProduct != (bool)rbProductServer.IsChecked)
            {
                IsNeedToReboot = true;
            }

            Settings.Default.SettingServerUseProduct = (bool)rbProductServer.IsChecked;

            // SWET PROXY SERVER
            if (Settings.Default.SettingProxyUse == (bool)rbProxyNone.IsChecked)
            {
                IsNeedToReboot = true;
            }

            Settings.Default.SettingProxyUse = !(bool)rbProxyNone.IsChecked;

            if (Settings.Default.SettingProxyIE != (bool)rbProxyIE.IsChecked)
            {
                IsNeedToReboot = true;
            }

            Settings.Default.SettingProxyIE = (bool)rbProxyIE.IsChecked;

            // These are exact string comparisons without trimming, so adding only a space to the
            // host, port, account or password still counts as a change.
            if (Settings.Default.SettingProxyServer != txtProxyServer.Text)
            {
                IsNeedToReboot = true;
            }

            Settings.Default.SettingProxyServer = txtProxyServer.Text;

            if (Settings.Default.SettingProxyPort != txtProxyPort.Text)
            {
                IsNeedToReboot = true;
            }

            Settings.Default.SettingProxyPort = txtProxyPort.Text;

            if (Settings.Default.SettingProxyUseCrendential != (bool)chkUseCredential.IsChecked)
            {
                IsNeedToReboot = true;
            }

            Settings.Default.SettingProxyUseCrendential = (bool)chkUseCredential.IsChecked;

            if (Settings.Default.SettingProxyAccount != txtProxyAccount.Text)
            {
                IsNeedToReboot = true;
            }

            Settings.Default.SettingProxyAccount = txtProxyAccount.Text;

            if (Settings.Default.SettingProxyPassword != txtProxyPassword.Password)
            {
                IsNeedToReboot = true;
            }

            Settings.Default.SettingProxyPassword = txtProxyPassword.Password;

            // The clipboard, "do not show" and save-to-disk options are written without raising
            // IsNeedToReboot.
            Settings.Default.SettingCapture2Clipboard = (bool)chkCaptureCopy.IsChecked;
            // If none of the three capture buttons is checked, SettingCapture keeps its saved
            // value and no reboot is flagged.
            if ((bool)rbtnA.IsChecked)
            {
                if (Settings.Default.SettingCapture != 0)
                {
                    IsNeedToReboot = true;
                }
                Settings.Default.SettingCapture = 0;
            }
            else if ((bool)rbtnB.IsChecked)
            {
                if (Settings.Default.SettingCapture != 1)
                {
                    IsNeedToReboot = true;
                }
                Settings.Default.SettingCapture = 1;
            }
            else if ((bool)rbtnC.IsChecked)
            {
                if (Settings.Default.SettingCapture != 2)
                {
                    IsNeedToReboot = true;
                }
                Settings.Default.SettingCapture = 2;
            }

            // The folder values written just below are the normalised full paths set in the text
            // boxes during the checks above.
            Settings.Default.SettingDoNotShowCapture = (bool)chkDoNotShow.IsChecked;
            Settings.Default.SettingDoNotShowVideoCapture = (bool)chkDoNotShowVideo.IsChecked;

            Settings.Default.SettingCapture2Disk = (bool)chkCaptureStore.IsChecked;
            Settings.Default.SettingCapture2DiskFolder = txtCaptureStore.Text;
            Settings.Default.SettingVideo2DiskFolder = txtScreenRecord.Text;
            Settings.Default.SettingVideoStore = txtVideoRecord.Text;
            Settings.Default.SettingVideoTemp = txtVideoTemp.Text;
            Settings.Default.SettingImportTemp = txtImportTemp.Text;

            // Save stores everything to disk before the trace level changes and before the window
            // closes.
            Settings.Default.Save();

            var app = System.Windows.Application.Current as App;
            // changeTraceLevel is called only when the chosen level differs from the one App
            // reports.
            if ((SourceLevels)cbTrace.SelectedItem != app.getLevel())
            {
                app.changeTraceLevel((SourceLevels)cbTrace.SelectedItem);
            }

            // Google Analytics
            GaSendEvent(ScreenName, "OK", null, 0);

            // DialogResult true lets the code that called ShowDialog tell OK apart from Cancel,
            // which leaves the result unset.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Only closes the window, so nothing in the controls is written back. Folders created by
        /// an earlier OK attempt that failed stay on disk.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
        // Google Analytics
        GaSendEvent(ScreenName, "Cancel", null, 0);

        Close();
        }


        /// <summary>
        /// Opens TestWindow without a modal loop, so this dialog stays usable while it is open.
        /// This is reached through the hidden debug tab.
        /// </summary>
        private void Debug_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new TestWindow();

            dialog.Show();
        }

        /// <summary>
        /// Every branch sets both counters to zero, so entering any rectangle restarts the count,
        /// whatever its tag. A sender that is not a Rectangle is ignored.
        /// </summary>
        private void Rectangle_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!debugFlag)
            {
                return;
            }
            var rect = sender as System.Windows.Shapes.Rectangle;
            if (rect != null)
            {
                if ((string) rect.Tag == "Left")
                {
                    leftClick = 0;
                    rightClick = 0;
                }
                else if ((string) rect.Tag == "Right")
                {
                    leftClick = 0;
                    rightClick = 0;
                }
                else
                {
                    leftClick = 0;
                    rightClick = 0;
                }
            }
        }
        /// <summary>
        /// Leaving a rectangle also sets both counters to zero, so the count ends as soon as the
        /// pointer moves off.
        /// </summary>
        private void Rectangle_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!debugFlag)
            {
                return;
            }

            var rect = sender as System.Windows.Shapes.Rectangle;
            if (rect != null)
            {
                if ((string) rect.Tag == "Left")
                {
                    leftClick = 0;
                    rightClick = 0;
                }
                else if ((string) rect.Tag == "Right")
                {
                    leftClick = 0;
                    rightClick = 0;
                }
                else
                {
                    leftClick = 0;
                    rightClick = 0;
                }
            }
        }
        /// <summary>
        /// Only equality with 8 shows the tab. For example, the seventh press leaves the count at 7
        /// and the eighth makes the tab visible. Later presses go on counting but change nothing,
        /// and the tab stays visible.
        /// </summary>
        private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!debugFlag)
            {
                return;
            }
            var rect = sender as System.Windows.Shapes.Rectangle;
            if (rect != null)
            {
                if ((string) rect.Tag == "Left")
                {
                    leftClick++;
                    if (leftClick == 8)
                    {
                        debugTab.Visibility = Visibility.Visible;
                    }
                }
                else if ((string) rect.Tag == "Right")
                {
                    rightClick++;
                }
            }
        }

        /// <summary>
        /// The browser opens at the current text. Cancelling leaves the text as it was, and the
        /// chosen path is not checked or created until OK_Click.
        /// </summary>
        private void CaptureStore_Click(object sender, RoutedEventArgs e)
        {
            var folderBrowserDialog = new FolderBrowserDialog();

            // Descriptionプロパティを設定
            folderBrowserDialog.Description = Properties.Resources.SettingsImageStoreDesc;

            // 最初に選択するフォルダを指定する
            // RootFolder以下にあるフォルダである必要がある
            folderBrowserDialog.SelectedPath = txtCaptureStore.Text;

            // ダイアログを表示する
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtCaptureStore.Text = folderBrowserDialog.SelectedPath;
            }
        }
        /// <summary>
        /// Same browse pattern for the screen-record folder, with its own description text.
        /// </summary>
        private void ScreenRecordStore_Click(object sender, RoutedEventArgs e)
        {
            var folderBrowserDialog = new FolderBrowserDialog();

            // Descriptionプロパティを設定
            folderBrowserDialog.Description = Properties.Resources.SettingsVideoStoreDesc;
            
            // 最初に選択するフォルダを指定する
            // RootFolder以下にあるフォルダである必要がある
            folderBrowserDialog.SelectedPath = txtScreenRecord.Text;

            // ダイアログを表示する
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtScreenRecord.Text = folderBrowserDialog.SelectedPath;
            }
        }

        /// <summary>
        /// Set to false in the constructor. It is set to true only by OK_Click, when the server
        /// choice, any proxy field or the capture mode differs from the saved value. It is public
        /// so the code that opened the dialog can read it after closing.
        /// </summary>
        public bool IsNeedToReboot { get; set; }

        /// <summary>
        /// Copies the saved GUID2 value, not anything typed in the dialog, to the system clipboard.
        /// </summary>
        private void DeviceIdCopy_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Clipboard.SetText(Settings.Default.GUID2);
        }

        /// <summary>
        /// Same browse pattern for the folder saved as SettingVideoStore.
        /// </summary>
        private void VideoStore_Click(object sender, RoutedEventArgs e)
        {
            var folderBrowserDialog = new FolderBrowserDialog();

            // Descriptionプロパティを設定
            folderBrowserDialog.Description = Properties.Resources.SettingsVideoEditDesc;

            // 最初に選択するフォルダを指定する
            // RootFolder以下にあるフォルダである必要がある
            folderBrowserDialog.SelectedPath = txtVideoRecord.Text;

            // ダイアログを表示する
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtVideoRecord.Text = folderBrowserDialog.SelectedPath;
            }
        }

        /// <summary>
        /// Same browse pattern for the video temp folder.
        /// </summary>
        private void VideoTemp_Click(object sender, RoutedEventArgs e)
        {
            var folderBrowserDialog = new FolderBrowserDialog();

            // Descriptionプロパティを設定
            folderBrowserDialog.Description = Properties.Resources.SettingsVideoTempDesc;

            // 最初に選択するフォルダを指定する
            // RootFolder以下にあるフォルダである必要がある
            folderBrowserDialog.SelectedPath = txtVideoTemp.Text;

            // ダイアログを表示する
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtVideoTemp.Text = folderBrowserDialog.SelectedPath;
            }
        }
        /// <summary>
        /// Same browse pattern for the import temp folder.
        /// </summary>
        private void ImportTemp_Click(object sender, RoutedEventArgs e)
        {
            var folderBrowserDialog = new FolderBrowserDialog();

            // Descriptionプロパティを設定
            folderBrowserDialog.Description = Properties.Resources.SettingsImportTempDesc;

            // 最初に選択するフォルダを指定する
            // RootFolder以下にあるフォルダである必要がある
            folderBrowserDialog.SelectedPath = txtImportTemp.Text;

            // ダイアログを表示する
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtImportTemp.Text = folderBrowserDialog.SelectedPath;
            }
        }
        /// <summary>
        /// The link's absolute URI is passed to Process.Start, and marking the event handled keeps
        /// WPF from also trying to navigate to it.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
        
    }
}
