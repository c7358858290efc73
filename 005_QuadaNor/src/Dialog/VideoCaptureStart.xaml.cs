/*
 * Shows a dialog before video capture that pictures the capture key passed in, hiding the
 * gridSurface element for F11 and F12. Clicking the button stores the checkbox choice as the
 * do-not-show setting and closes the window. On close, the view model's VideoCaptureDialog
 * reference is cleared.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.TextFormatting;
using System.Windows.Media.Imaging;
using QuadaNor.ViewModel;
using QuadaNorLib;
using Keys = System.Windows.Forms.Keys;

namespace QuadaNor.Dialog
{
    /// <summary>
    /// Interaction logic for VideoCaptureStart.xaml
    /// </summary>
    public partial class VideoCaptureStart : GoogleAnalyticsWindow
    {
        uint printKey;
        MainViewModel vm;

        public VideoCaptureStart(uint key)
        {
            InitializeComponent();
            printKey = key;

            // Default for any key not matched below, so an unlisted key value also shows the Print
            // Screen image.
            string s = @"/QuadaNor;component/Images/Print Screen.png";
            switch (key)
            {
                case (uint)Keys.PrintScreen:
                    s = @"/QuadaNor;component/Images/Print Screen.png";
                    break;
                case (uint)Keys.F11:
                    s = @"/QuadaNor;component/Images/F11.png";
                    // Only F11 and F12 hide gridSurface; Print Screen leaves it visible.
                    gridSurface.Visibility = Visibility.Hidden;
                    break;
                case (uint)Keys.F12:
                    s = @"/QuadaNor;component/Images/F12.png";
                    gridSurface.Visibility = Visibility.Hidden;
                    break;
            }

            // One bitmap instance is shared by both image controls.
            imgKey.Source = imgShiftKey.Source = new BitmapImage(new Uri(s, UriKind.RelativeOrAbsolute));
            // Kept so Window_Closed can reach the view model after the dialog closes.
            vm = (MainViewModel)DataContext;
        }

        void Button_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing with true turns an indeterminate (null)
            // state into false.
            Properties.Settings.Default.SettingDoNotShowVideoCapture = chkSkipNext.IsChecked == true;
            Properties.Settings.Default.Save();
            Close();
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Clears the view model's reference so it no longer points at this closed window.
            vm.VideoCaptureDialog = null;
        }
    }
}
