/*
 * An error window shows a message, an optional error number and a title that defaults to the
 * MessageError resource. Each display is reported as an analytics event. Open_Clicked opens the
 * capture folder from settings in Explorer before it closes the window.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

using QuadaNor.Properties;
using QuadaNorLib;

namespace QuadaNor.Dialog
{
    public partial class MessageDialog2 : Window
    {
        public MessageDialog2(Window _owner, string message, string errNo = null,string title=null)
        {
            InitializeComponent();
            Owner = _owner;
            messageText.Text = message;
            if(string.IsNullOrEmpty(title))
            {
                title = Properties.Resources.MessageError;
            }
            WindowTitle.Text = title;
            if (!string.IsNullOrEmpty(errNo))
            {
                errorNo.Text = errNo;
            }
            // The event carries at most the first 200 characters. For a 300-character message,
            // characters 0 to 199 are sent.
            string gaMsg = message;
            if (gaMsg.Length > 200)
            {
                gaMsg = gaMsg.Substring(0, 200);
            }
            GoogleAnalyticsTracker.getDefaultTracker().Send(
            GoogleAnalyticsTracker.getDefaultTracker().ApplyPreset(new GoogleAnalyticsEvent(_owner, "ErrorMessage2", errNo, gaMsg)));
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void Open_Clicked(object sender, RoutedEventArgs e)
        {
            // The folder is quoted so that a path with spaces reaches Explorer as a single
            // argument.
            System.Diagnostics.Process.Start("explorer.exe", "\"" + Settings.Default.SettingCapture2DiskFolder + "\"");
            DialogResult = true;
            Close();
        }

        private void OK_Clicked(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
