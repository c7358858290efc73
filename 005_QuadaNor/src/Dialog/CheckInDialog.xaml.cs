using System.Windows;
using System.Windows.Input;
using QuadaNor.Properties;
using QuadaNorLib;

namespace QuadaNor.Dialog
{
    /// <summary>
    /// Asks for group ID, user ID and password. ShowDialog returns true when Check in was pressed.
    /// </summary>
    public partial class CheckInDialog : GoogleAnalyticsWindow
    {
        /// <summary>
        /// With useLastCheckIn the group and user of the last successful check-in are filled in;
        /// callers that set GroupID and CheckInID themselves pass false.
        /// </summary>
        public CheckInDialog(bool useLastCheckIn)
        {
            InitializeComponent();
            if (useLastCheckIn)
            {
                GroupID = Settings.Default.LastGroupID;
                CheckInID = Settings.Default.LastCheckInID;
            }
        }

        public string GroupID
        {
            get { return txtGroupID.Text; }
            set { txtGroupID.Text = value; }
        }

        public string CheckInID
        {
            get { return txtCheckInID.Text; }
            set { txtCheckInID.Text = value; }
        }

        public string Password
        {
            get { return pwdPassword.Password; }
            set { pwdPassword.Password = value; }
        }

        /// <summary>
        /// Puts the cursor in the first empty field, so a retry after a wrong password starts at
        /// the password.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(GroupID))
            {
                txtGroupID.Focus();
            }
            else if (string.IsNullOrEmpty(CheckInID))
            {
                txtCheckInID.Focus();
            }
            else
            {
                pwdPassword.Focus();
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            GaSendEvent(ScreenName, "OK");
            DialogResult = true;
        }

        /// <summary>
        /// The Cancel button has IsCancel, so WPF closes the dialog with DialogResult false after
        /// this; Esc also comes here.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            GaSendEvent(ScreenName, "Cancel");
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
