using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using QuadaNor.Model;
using QuadaNorLib;

namespace QuadaNor.Dialog
{
    /// <summary>
    /// Plays the video of a step in a VideoBrowser: the local file when it exists, otherwise the
    /// server's copy (transcoded MP4, MP4 or QuickTime URL).
    /// </summary>
    public partial class VideoPlayer : GoogleAnalyticsWindow
    {
        public VideoPlayer(Window owner, IxranexStep step)
        {
            InitializeComponent();
            Owner = owner;
            ScreenName = "VideoPlayer";
            txtTitle.Text = step.Title;
            videoBrowser.Video = step.Video;
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // The browser is a native window drawn over the media element in the same cell, so it
            // starts hidden; playing the server's copy (startCloud) shows it again.
            videoBrowser.webBrowser.Visibility = Visibility.Hidden;
            videoBrowser.start();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            videoBrowser.stop();
        }

        private void videoBrowser_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // VideoBrowser's own close button hides it; then nothing is left to show. Closing the
            // window also hides it, so a window already closing is left alone.
            if (!(bool)e.NewValue && IsVisible)
            {
                Close();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
