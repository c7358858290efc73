using System.Windows;
using System.Windows.Input;
using QuadaNor.Properties;

namespace QuadaNor.Dialog
{
    /// <summary>
    /// Asks to check in again when the server refused the session. Group and user start as those
    /// of the last successful check-in; ret is true only when Check in was pressed.
    /// </summary>
    public partial class DialogReCheckIn : Window
    {
        public bool? ret = null;

        public DialogReCheckIn(Window _owner)
        {
            InitializeComponent();
            Owner = _owner;
            txtGroupID.Text = Settings.Default.LastGroupID;
            txtCheckInID.Text = Settings.Default.LastCheckInID;
        }

        public string GroupID
        {
            get { return txtGroupID.Text; }
        }

        public string CheckInID
        {
            get { return txtCheckInID.Text; }
        }

        public string Password
        {
            get { return pwdPassword.Password; }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            ret = true;
            DialogResult = true;
        }

        /// <summary>
        /// The Cancel button has IsCancel, so WPF closes the dialog with DialogResult false after
        /// this; Esc also comes here.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            ret = false;
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
