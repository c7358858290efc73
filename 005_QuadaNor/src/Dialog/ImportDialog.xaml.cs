using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using QuadaNorLib;

namespace QuadaNor.Dialog
{
    /// <summary>
    /// Shows the page images of an imported file and lets the user untick the pages not to import;
    /// the choice is left in each item's IsSelected. Also holds the handling of the import working
    /// folder (Settings.SettingImportTemp) that the Office and PDF import uses.
    /// </summary>
    public partial class ImportDialog : GoogleAnalyticsWindow
    {
        private readonly ImportImageItems items;

        public ImportDialog(Window owner, ImportImageItems items)
        {
            InitializeComponent();
            Owner = owner;
            ScreenName = "Import";
            this.items = items;
            listItems.ItemsSource = items;
            updateOK();
        }

        /// <summary>
        /// Creates the import working folder if it does not exist. On failure msg gets the text to
        /// show and false is returned.
        /// </summary>
        public static bool createDirectories(ref string msg)
        {
            string dir = Properties.Settings.Default.SettingImportTemp;
            if (string.IsNullOrEmpty(dir))
            {
                msg = Properties.Resources.MessageImportTempNull;
                return false;
            }
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (Exception ex)
            {
                Trace.TraceError("ImportDialog.createDirectories " + ex.ToString());
                msg = Properties.Resources.MessageImportTempDirError;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes the files directly in dir (the pages of an earlier import), so that the next
        /// conversion starts empty. A missing folder is nothing to do; a file that cannot be
        /// deleted is logged and left.
        /// </summary>
        public static void deleteFiles(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            foreach (string file in Directory.GetFiles(dir))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Trace.TraceWarning("ImportDialog.deleteFiles " + file + " " + ex.Message);
                }
            }
        }

        /// <summary>
        /// OK needs at least one page.
        /// </summary>
        private void updateOK()
        {
            btnOK.IsEnabled = items.Any(i => i.IsSelected);
        }

        private void Item_CheckChanged(object sender, RoutedEventArgs e)
        {
            updateOK();
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            setAll(true);
        }

        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            setAll(false);
        }

        /// <summary>
        /// The items do not report changes, so the list is refreshed to show the new ticks.
        /// </summary>
        private void setAll(bool selected)
        {
            foreach (var item in items)
            {
                item.IsSelected = selected;
            }
            listItems.Items.Refresh();
            updateOK();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            GaSendEvent(ScreenName, "OK", items.Count(i => i.IsSelected).ToString());
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Both cancel buttons have IsCancel, so WPF closes the dialog with DialogResult false
            // after this; Esc also comes here.
            GaSendEvent(ScreenName, "Cancel");
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
