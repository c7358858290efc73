using H.NotifyIcon;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace QuadaNor
{
    /// <summary>
    /// Interaction logic for FancyBalloon.xaml: the tray balloon shown after a capture, with the
    /// message and the number of steps the manual now has.
    /// </summary>
    public partial class FancyBalloon : UserControl
    {
        private bool isClosing;

        public static readonly DependencyProperty BalloonTextProperty =
            DependencyProperty.Register("BalloonText", typeof(string), typeof(FancyBalloon),
            new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty StepCountProperty =
            DependencyProperty.Register("StepCount", typeof(int), typeof(FancyBalloon),
            new FrameworkPropertyMetadata(0));

        /// <summary>
        /// Gets or sets the balloon text.
        /// </summary>
        public string BalloonText
        {
            get { return (string)GetValue(BalloonTextProperty); }
            set { SetValue(BalloonTextProperty, value); }
        }

        /// <summary>
        /// Gets or sets the step count shown under the text.
        /// </summary>
        public int StepCount
        {
            get { return (int)GetValue(StepCountProperty); }
            set { SetValue(StepCountProperty, value); }
        }

        public FancyBalloon()
        {
            InitializeComponent();
            // Handling the closing event delays the real close until the FadeOut storyboard
            // completes.
            TaskbarIcon.AddBalloonClosingHandler(this, OnBalloonClosing);
        }

        /// <summary>
        /// Suppresses the immediate close so that the fade-out animation can run.
        /// </summary>
        private void OnBalloonClosing(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            isClosing = true;
        }

        private void grid_MouseEnter(object sender, MouseEventArgs e)
        {
            // Once the fade-out runs, hovering no longer holds the balloon open.
            if (isClosing) return;

            TaskbarIcon taskbarIcon = TaskbarIcon.GetParentTaskbarIcon(this);
            taskbarIcon.ResetBalloonCloseTimer();
        }

        /// <summary>
        /// Is called when the fade-out animation ends; the popup the tray icon created is closed.
        /// </summary>
        private void OnFadeOutCompleted(object sender, EventArgs e)
        {
            Popup pp = (Popup)this.Parent;
            pp.IsOpen = false;
        }

        /// <summary>
        /// Starts the fade-out once the close button was pressed.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            TaskbarIcon taskbarIcon = TaskbarIcon.GetParentTaskbarIcon(this);
            taskbarIcon.CloseBalloon();
        }
    }
}
