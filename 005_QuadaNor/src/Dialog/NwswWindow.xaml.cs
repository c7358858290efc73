using System.Windows;

namespace QuadaNor.Dialog
{
    /// <summary>
    /// Developer window, opened modeless from MainViewModel's crash-test command "5".
    /// </summary>
    public partial class NwswWindow : Window
    {
        public NwswWindow()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
