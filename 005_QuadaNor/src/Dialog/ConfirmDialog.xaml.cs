using System.Windows;
using System.Windows.Input;

namespace QuadaNor.Dialog
{
    /// <summary>
    /// OK/Cancel question. ShowDialog returns true for OK, false for Cancel or Esc.
    /// </summary>
    public partial class ConfirmDialog : Window
    {
        public ConfirmDialog(Window _owner, string message)
            : this(_owner, Properties.Resources.ConfirmTitle, message, null)
        {
        }

        /// <summary>
        /// btnTitle replaces the OK button's caption (e.g. Resources.IconDelete); null or empty
        /// keeps "OK".
        /// </summary>
        public ConfirmDialog(Window _owner, string title, string message, string btnTitle)
        {
            InitializeComponent();
            Owner = _owner;
            WindowTitle.Text = title;
            messageText.Text = message;
            if (!string.IsNullOrEmpty(btnTitle))
            {
                btnOK.Content = btnTitle;
            }
        }

        private void OK_Clicked(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog.
            DialogResult = true;
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
