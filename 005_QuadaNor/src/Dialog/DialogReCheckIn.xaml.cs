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

        /// <summary>
        /// Taken from the fields when Check in is pressed: the caller reads them on its worker
        /// thread, where the controls cannot be read.
        /// </summary>
        public string GroupID { get; private set; }

        public string CheckInID { get; private set; }

        public string Password { get; private set; }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            GroupID = txtGroupID.Text;
            CheckInID = txtCheckInID.Text;
            Password = pwdPassword.Password;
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
