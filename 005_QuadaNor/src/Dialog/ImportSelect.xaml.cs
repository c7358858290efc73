using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuadaNor.Comm.Enum;
using QuadaNorLib;

namespace QuadaNor.Dialog
{
    /// <summary>
    /// Asks what a new manual is made from: nothing, a Word document, a PowerPoint presentation or
    /// a PDF file. ShowDialog returns true once chosen, and SelectType tells which.
    /// </summary>
    public partial class ImportSelect : GoogleAnalyticsWindow
    {
        public ImportSelectType SelectType { get; private set; }

        public ImportSelect(Window owner)
        {
            InitializeComponent();
            Owner = owner;
            ScreenName = "ImportSelect";
            SelectType = ImportSelectType.None;
        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            var tag = (string)((Button)sender).Tag;
            SelectType = (ImportSelectType)Enum.Parse(typeof(ImportSelectType), tag);
            GaSendEvent(ScreenName, "OK", tag);
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // IsCancel closes the dialog with DialogResult false after this; Esc also comes here.
            GaSendEvent(ScreenName, "Cancel");
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
