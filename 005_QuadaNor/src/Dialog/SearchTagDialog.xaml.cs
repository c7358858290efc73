/*
 * A dialog edits a comma-separated tag list and tidies it on OK. The caller reads the result from
 * the public tag field after the dialog closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuadaNorLib;

namespace QuadaNor.Dialog
{
    public partial class SearchTagDialog : GoogleAnalyticsWindow
    {
        public string tag;

        public SearchTagDialog(Window owner, string _tag)
        {
            InitializeComponent();
            tag = _tag;
            Owner = owner;
            txtTag.Text = tag;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            string s = txtTag.Text;
            if (string.IsNullOrEmpty(s))
            {
                tag = null;
            }
            else
            {
                // Each piece is trimmed and empty pieces are dropped, then the rest are rejoined
                // with bare commas. For example, " a, ,b ," becomes "a,b". Text made only of
                // commas and spaces leaves s null, so tag becomes null.
                string[] str = s.Split(',');

                bool bFirst = true;
                s = null;
                for (int i = 0; i < str.Length; i++)
                {
                    str[i] = str[i].Trim();
                    if (string.IsNullOrEmpty(str[i]) == false)
                    {
                        if (bFirst == true)
                        {
                            s = str[i];
                            bFirst = false;
                        }
                        else
                        {
                            s = s + "," + str[i];
                        }
                    }
                }

                tag = s;
            }
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // No DialogResult is set, so ShowDialog returns false and tag keeps the value given to
            // the constructor.
            Close();
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
