/*
 * Shows an error dialog over an owner window and reports every opened dialog as an "ErrorMessage"
 * event to the default tracker. One constructor shows a caller's plain text. The other builds a
 * fixed, multi-line message with inlines from resource strings, chosen by a numeric id; the enum
 * constructor forwards to it. Both constructors default an empty title to the MessageError
 * resource and leave the error-number label untouched unless a number is given. The OK button
 * closes the dialog with a true result, and the handler at the end lets the user drag the
 * borderless window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Diagnostics;

namespace QuadaNor.Dialog
{
    /// <summary>
    /// MessageDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class MessageDialog : Window
    {
        /// <summary>
        /// Shows the message as plain text. The button label is replaced only when btnTitle is
        /// non-empty, so the label set in XAML stays otherwise.
        /// </summary>
        public MessageDialog(Window _owner, string message, string errNo = null, string title = null, string btnTitle = null)
        {
            InitializeComponent();
            this.Owner = _owner;
            this.messageText.Text = message;
            if (string.IsNullOrEmpty(title))
            {
                title = Properties.Resources.MessageError;
            }
            this.WindowTitle.Text = title;
            if (!string.IsNullOrEmpty(errNo))
            {
                this.errorNo.Text = errNo;
            }
            if (!string.IsNullOrEmpty(btnTitle))
            {
                this.btnOK.Content = btnTitle;
            }

            // The reported text is cut to its first 200 characters, so a 250-character message
            // sends characters 0 to 199 and a shorter one is sent whole.
            string errorMessage = message;
            if (message.Length > 200)
            {
                errorMessage = message.Substring(0, 200);
            }
            // The event carries the owner window, the error number (which may be null) and the cut
            // message. It is sent while the dialog is being built, before it is shown.
            QuadaNorLib.GoogleAnalyticsTracker.getDefaultTracker().Send(QuadaNorLib.GoogleAnalyticsTracker.getDefaultTracker().ApplyPreset(new QuadaNorLib.GoogleAnalyticsEvent(_owner, "ErrorMessage", errNo, errorMessage, 0)));
        }

        /// <summary>
        /// Casts the enum to int, so the enum values must stay 0, 1 and 2 to match the switch in the
        /// int constructor.
        /// </summary>
        public MessageDialog(Window owner, Comm.Enum.ErrorMessageType messageType, string errorNo = null, string title = null)
            : this(owner, (int)messageType, errorNo, title)
        {
        }

        public MessageDialog(Window _owner, int id, string errNo = null, string title = null)
        {
            InitializeComponent();
            this.Owner = _owner;
            // Id 0 builds the network steps, id 1 the proxy login steps and id 2 the check-in
            // failure; any other id leaves the message empty but still sets the title and reports
            // the error.
            switch (id)
            {
                case 0:
                    buildNetworkErrorMessage();
                    break;
                case 1:
                    buildNeedProxyAuthenticationMessage();
                    break;
                case 2:
                    buildFailToCheckInMessage();
                    break;
                default:
                    break;
            }
            if (string.IsNullOrEmpty(title))
            {
                title = Properties.Resources.MessageError;
            }
            this.WindowTitle.Text = title;
            if (!string.IsNullOrEmpty(errNo))
            {
                this.errorNo.Text = errNo;
            }


            // The message here is built from inlines rather than passed as a string, so the title
            // (after defaulting) is reported instead, cut to 200 characters like the message in
            // the other constructor.
            string errorMessage = title;
            if (title.Length > 200)
            {
                errorMessage = title.Substring(0, 200);
            }
            QuadaNorLib.GoogleAnalyticsTracker.getDefaultTracker().Send(QuadaNorLib.GoogleAnalyticsTracker.getDefaultTracker().ApplyPreset(new QuadaNorLib.GoogleAnalyticsEvent(_owner, "ErrorMessage", errNo, errorMessage, 0)));
        }

        void buildNetworkErrorMessage()
        {
            messageText.Inlines.Add(new Run(Properties.Resources.MessageNetworkErr1));
            messageText.Inlines.Add(new LineBreak());
            messageText.Inlines.Add(new LineBreak());
            messageText.Inlines.Add(new Run(Properties.Resources.MessageNetworkErr2));
            messageText.Inlines.Add(new LineBreak());
            messageText.Inlines.Add(new Run(Properties.Resources.MessageNetworkErr3));
            messageText.Inlines.Add(new LineBreak());
            messageText.Inlines.Add(new Run(Properties.Resources.MessageNetworkErr4));
            messageText.Inlines.Add(new LineBreak());
            messageText.Inlines.Add(new LineBreak());
            messageText.Inlines.Add(new Run(Properties.Resources.MessageNetworkErr5));
            Hyperlink hyperlink = new Hyperlink(new Run(Properties.Resources.MessageNetworkErr6));
            hyperlink.NavigateUri = new Uri("https://manuals.example/contents/637091");
            // The command gets the hyperlink itself as its parameter, set on the next line. This
            // lets the handler read NavigateUri and pass it to Process.Start, which opens the
            // address with the system's default handler.
            hyperlink.Command = new RelayCommand<Hyperlink>(arg =>
            {
                Process.Start(arg.NavigateUri.AbsoluteUri);
            });
            hyperlink.CommandParameter = hyperlink;
            messageText.Inlines.Add(hyperlink);
        }

        /// <summary>
        /// Reuses the first network-error line and the same link text as the network message, but
        /// points the link at a different page.
        /// </summary>
        void buildNeedProxyAuthenticationMessage()
        {
            messageText.Inlines.Add(new Run(Properties.Resources.MessageNetworkErr1));
            messageText.Inlines.Add(new LineBreak());
            messageText.Inlines.Add(new Run(Properties.Resources.MessageNeedProxyAuthentication1));
            messageText.Inlines.Add(new LineBreak());
            messageText.Inlines.Add(new LineBreak());
            messageText.Inlines.Add(new Run(Properties.Resources.MessageNeedProxyAuthentication2));
            Hyperlink hyperlink = new Hyperlink(new Run(Properties.Resources.MessageNetworkErr6));
            hyperlink.NavigateUri = new Uri("https://manuals.example/contents/2526429");
            hyperlink.Command = new RelayCommand<Hyperlink>(arg =>
            {
                Process.Start(arg.NavigateUri.AbsoluteUri);
            });
            hyperlink.CommandParameter = hyperlink;
            messageText.Inlines.Add(hyperlink);
        }

        /// <summary>
        /// For a check-in that failed for another reason than a missing network, a server error,
        /// a rejected login or a proxy request; MainWindow tells those apart before.
        /// </summary>
        void buildFailToCheckInMessage()
        {
            // Two resource paragraphs separated by a blank line, with no link.
            messageText.Inlines.Add(new Run(Properties.Resources.MessageFailToCheckIn1));
            messageText.Inlines.Add(new LineBreak());
            messageText.Inlines.Add(new LineBreak());
            messageText.Inlines.Add(new Run(Properties.Resources.MessageFailToCheckIn2));
        }

        private void  OK_Clicked(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult makes ShowDialog return true to the caller. WPF allows this
            // only when the window was opened with ShowDialog; otherwise it throws.
            this.DialogResult = true;
            this.Close();
        }


        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            // DragMove works only while the left mouse button is pressed and throws otherwise, so
            // this handler has to be attached to a left-button press.
            DragMove();
        }
    }
}
