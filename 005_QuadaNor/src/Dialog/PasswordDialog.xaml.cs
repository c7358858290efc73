using System.Windows;
using System.Windows.Input;

namespace QuadaNor.Dialog
{
    /// <summary>
    /// Asks for the password of a protected PDF. ShowDialog returns true for OK; Password then
    /// holds what was typed.
    /// </summary>
    public partial class PasswordDialog : Window
    {
        public PasswordDialog(Window _owner)
        {
            InitializeComponent();
            Owner = _owner;
        }

        public string Password
        {
            get { return pwdPassword.Password; }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
