/*
 * Compares an offered version string with the running version in the main view model and either
 * shows an update notice or hides the update controls. Closing through the button tagged "Close"
 * stores the offered version and the "skip next" checkbox in user settings; any other button only
 * closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuadaNor.ViewModel;
using QuadaNor.Properties;
using QuadaNorLib;

namespace QuadaNor.Dialog
{
    /// <summary>
    /// VersionCheck.xaml の相互作用ロジック
    /// </summary>
    public partial class VersionCheck : QuadaNorLib.GoogleAnalyticsWindow
    {
        string version;
        MainViewModel vm;

        public VersionCheck(string _version)
        {
            InitializeComponent();
            // A null version becomes an empty string so Split in Border_Loaded cannot fail on it.
            version = String.IsNullOrEmpty(_version) ? "" : _version;
            chkSkipNext.IsChecked = Settings.Default.VersionDoNotShowUpdate;
        }

        private void Border_Loaded(object sender, RoutedEventArgs e)
        {
            // The view model and its Version are read here, on load, not in the constructor.
            vm = this.DataContext as MainViewModel;
            int vMaj = vm.Version.Major;
            int vMin = vm.Version.Minor;
            int vRev = vm.Version.Revision;

            string[] versions = version.Split('.');
            int[] waitingVersion = new int[] { 0, 0, 0 };
            bool isValidToUpdate = true;
            int i = 0;
            foreach(string ver in versions)
            {
                if (i >= waitingVersion.Length)
                {
                    break;
                }
                isValidToUpdate &= Int32.TryParse(versions[i],out waitingVersion[i]);
                i++;
            }
            if (isValidToUpdate)
            {
                // The third part is compared with Revision, not Build. Example: offered "2.1.5"
                // against running 2.1 with Revision 3 shows the notice; an equal or older version
                // is treated like an unparsable one.
                if (waitingVersion[0] > vMaj
                    || waitingVersion[0] == vMaj && waitingVersion[1] > vMin
                     || waitingVersion[0] == vMaj && waitingVersion[1] == vMin && waitingVersion[2] > vRev
                   )
                {
                    firstTxt.Text = QuadaNor.Properties.Resources.VersionNewAvailable;
                    uVerTxt.Text = version;
                }
                else
                {
                    isValidToUpdate = false;
                }
            }
            if (!isValidToUpdate)
            {
                uNewTxt.Visibility = Visibility.Collapsed;
                uVerTxt.Visibility = Visibility.Collapsed;
                warningTxt.Visibility = Visibility.Collapsed;
                // The download button is Hidden, so it keeps its layout space, while the other
                // update controls are Collapsed.
                btnDownload.Visibility = Visibility.Hidden;
                chkSkipNext.Visibility = Visibility.Collapsed;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button)
            {
                if ((string)(sender as Button).Tag == "Close")
                {
                    // The offered version is recorded even when the checkbox is cleared; the
                    // checkbox state is saved separately.
                    Settings.Default.VersionSkipNo = version;
                    Settings.Default.VersionDoNotShowUpdate = chkSkipNext.IsChecked == true;
                    Settings.Default.Save();
                }
            }
            GaSendEvent(ScreenName, "OK");
            Close();
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            // DragMove works only while the primary mouse button is held, so this suits a
            // mouse-down handler.
            this.DragMove();
        }
    }
}
