/*
 * Shows an error message dialog, tags its title and analytics screen name with an optional error
 * number, sends the message as an analytics event when built and an "OK" event when the OK button
 * closes it; callers read two option controls afterwards.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace QuadaNor.Dialog
{
    /// <summary>
    /// QuadaNorError.xaml の相互作用ロジック
    /// </summary>
    public partial class QuadaNorError : QuadaNorLib.GoogleAnalyticsWindow
    {
        public QuadaNorError(string msg = "", string errNo = "")
        {
            InitializeComponent();
            errMsg.Text = msg;
            if (!string.IsNullOrEmpty(errNo))
            {
                DialogTitle.Text += "(" + errNo + ")";
                ScreenName += "(" + errNo + ")";
            }
            string strM = msg;
            // Only the first 200 characters go to analytics, so a 350-character message is sent as
            // characters 0 to 199.
            if (strM.Length > 200)
            {
                strM = msg.Substring(0, 200);
            }
            GaSendEvent(ScreenName, "Exception", strM);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            GaSendEvent(ScreenName, "OK");
            Close();
        }

        public bool bSend
        {
            get { return rdbSend.IsChecked == true; }
            set
            {
                // The two radio buttons are always set as opposites; the getter reads only
                // rdbSend, and a null IsChecked counts as false.
                rdbSend.IsChecked = value;
                rdbDoNotSend.IsChecked = !value;
            }
        }

        public bool bTryToRun
        {
            get { return chkTryToRun.IsChecked == true; }
            set { chkTryToRun.IsChecked = value; }
        }
    }
}
