using H.NotifyIcon;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuadaNor
{
    /// <summary>
    /// Interaction logic for FancyBalloon3.xaml
    /// </summary>
    public partial class FancyBalloon3 : UserControl
    {
        private bool isClosing;
        Action<VideoState, string, VideoCapture> callback;

        public FancyBalloon3(Action<VideoState, string, VideoCapture> cb, uint key)
        {
            InitializeComponent();

            string source = "pack://application:,,,/Images/Print Screen.png";
            // Any key value not listed keeps the Print Screen image assigned above, so the balloon
            // always shows a key picture.
            switch (key)
            {
                case 0x2C:
                    source = "pack://application:,,,/Images/Print Screen.png";
                    break;
                case 0x7A:
                    source = "pack://application:,,,/Images/F11.png";
                    break;
                case 0x7B:
                    source = "pack://application:,,,/Images/F12.png";
                    break;
            }
            ((ImageBrush)border.Background).ImageSource = new BitmapImage(new Uri(source));

            messageText.Inlines.Add(new Run(Properties.Resources.Balloon3VideoKeyHelp));
            Hyperlink h = new Hyperlink(new Run(Properties.Resources.Balloon3VideoKeyHelp1));
            h.Foreground = Brushes.LightGray;
            h.NavigateUri = new Uri("https://help.example/contents/1731735");
            // Outside a navigation host, NavigateUri alone opens nothing, so the command starts
            // the address in the default browser.
            h.Command = new RelayCommand<Hyperlink>((arg) => {
                Process.Start(arg.NavigateUri.AbsoluteUri);
            });
            // Passing the link itself lets the command read its NavigateUri without capturing a
            // local variable.
            h.CommandParameter = h;
            messageText.Inlines.Add(h);
            messageText.Inlines.Add(new Run(Properties.Resources.Balloon3VideoKeyHelp2));

            // Handling the closing event keeps the popup open until the FadeOut storyboard
            // finishes and OnFadeOutCompleted closes it.
            TaskbarIcon.AddBalloonClosingHandler(this, OnBalloonClosing);

            callback = cb;
        }

        /// <summary>
        /// By subscribing to the <see cref="TaskbarIcon.BalloonClosingEvent"/>
        /// and setting the "Handled" property to true, we suppress the popup
        /// from being closed in order to display the custom fade-out animation.
        /// </summary>
        private void OnBalloonClosing(object sender, RoutedEventArgs e)
        {
            e.Handled = true; //suppresses the popup from being closed immediately
            // Never reset, so once the fade-out has begun, hovering can no longer hold the balloon
            // open.
            isClosing = true;
        }

        private void grid_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            //if we're already running the fade-out animation, do not interrupt anymore
            //(makes things look old, since the fade-out animation looks like it's part
            //of the normal UI)
            if (isClosing) return;

            //the tray icon assigned this attached property to simplify access
            TaskbarIcon taskbarIcon = TaskbarIcon.GetParentTaskbarIcon(this);
            taskbarIcon.ResetBalloonCloseTimer();
        }

        /// <summary>
        /// Is called when the fade-out animation ends.
        /// The actual control will be removed now.
        /// </summary>
        private void OnFadeOutCompleted(object sender, EventArgs e)
        {
            // The parent is the Popup the tray icon created; the cast fails if this control is
            // hosted anywhere else.
            Popup pp = (Popup)this.Parent;
            pp.IsOpen = false;
        }

        /// <summary>
        /// Closes the popup once the close button was pressed.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            TaskbarIcon taskbarIcon = TaskbarIcon.GetParentTaskbarIcon(this);
            // Closing starts this balloon's fade-out; the cancellation notice then shows for 3000
            // ms, that is 3 seconds.
            taskbarIcon.CloseBalloon();

            var cusBalloon = new FancyBalloon2();
            cusBalloon.BalloonText = Properties.Resources.MessageVideoRecordingCanceled;
            // An empty second line leaves the lower text block blank.
            cusBalloon.BalloonText2 = "";
            taskbarIcon.ShowCustomBalloon(cusBalloon, System.Windows.Controls.Primitives.PopupAnimation.Slide, 3000);

            // Without a callback, a cancel only swaps the notices; the string and capture
            // arguments are always null here.
            if (callback != null)
            {
                callback(VideoState.VideoCaptureCanceled, null, null);
            }
        }

    }
}
