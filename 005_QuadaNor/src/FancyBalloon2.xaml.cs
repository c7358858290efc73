using H.NotifyIcon;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace QuadaNor
{
    /// <summary>
    /// Interaction logic for FancyBalloon2.xaml
    /// </summary>
    public partial class FancyBalloon2 : UserControl
    {
        private bool isClosing;

        /// <summary>
        /// Both texts default to an empty string, so an unset line shows blank.
        /// </summary>
        public static readonly DependencyProperty BalloonTextProperty =
            DependencyProperty.Register("BalloonText", typeof(string), typeof(FancyBalloon2),
            new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty BalloonText2Property =
            DependencyProperty.Register("BalloonText2", typeof(string), typeof(FancyBalloon2),
            new FrameworkPropertyMetadata(""));

        /// <summary>
        /// Gets or sets the balloon text.
        /// </summary>
        public string BalloonText
        {
            get { return (string)GetValue(BalloonTextProperty); }
            set { SetValue(BalloonTextProperty, value); }
        }
        public string BalloonText2
        {
            get { return (string)GetValue(BalloonText2Property); }
            set { SetValue(BalloonText2Property, value); }
        }

        public FancyBalloon2()
        {
            InitializeComponent();
            // Handling the closing event delays the real close until the FadeOut storyboard
            // completes.
            TaskbarIcon.AddBalloonClosingHandler(this, OnBalloonClosing);
        }

        /// <summary>
        /// By subscribing to the <see cref="TaskbarIcon.BalloonClosingEvent"/>
        /// and setting the "Handled" property to true, we suppress the popup
        /// from being closed in order to display the custom fade-out animation.
        /// </summary>
        private void OnBalloonClosing(object sender, RoutedEventArgs e)
        {
            e.Handled = true; //suppresses the popup from being closed immediately
            // This flag is only read by the hover handler and is never cleared, so a closing
            // balloon cannot be revived.
            isClosing = true;
        }

        /// <summary>
        /// Resolves the <see cref="TaskbarIcon" /> that displayed
        /// the balloon and requests a close action.
        /// </summary>
        private void imgClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            //the tray icon assigned this attached property to simplify access
            TaskbarIcon taskbarIcon = TaskbarIcon.GetParentTaskbarIcon(this);
            taskbarIcon.CloseBalloon();
        }

        private void grid_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            //if we're already running the fade-out animation, do not interrupt anymore
            //(makes things look old, since the fade-out animation looks like it's part
            //of the normal UI)
            if (isClosing) return;

            //the tray icon assigned this attached property to simplify access
            TaskbarIcon taskbarIcon = TaskbarIcon.GetParentTaskbarIcon(this);
            // Hovering clears the tray icon's automatic close, so from here the balloon stays
            // until it is closed explicitly.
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
            //the tray icon assigned this attached property to simplify access
            TaskbarIcon taskbarIcon = TaskbarIcon.GetParentTaskbarIcon(this);
            // This only starts the fade-out; the popup closes in OnFadeOutCompleted.
            taskbarIcon.CloseBalloon();
        }

    }
}
