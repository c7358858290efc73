using System.ComponentModel;
using System.Diagnostics;
using System.Windows;

namespace QuadaNor.Dialog
{
    /// <summary>
    /// Shows a message and a progress bar while work runs on a BackgroundWorker, and closes itself
    /// when the work ends. ShowDialog therefore returns only after the work has finished, so
    /// callers read what the work stored once it returns.
    /// </summary>
    public partial class BusyDialog : Window
    {
        private BackgroundWorker worker;

        /// <summary>
        /// work gets the BackgroundWorker as sender and may call ReportProgress (0 to 100) on it.
        /// cancellationPending is passed as true by the callers whose work reports no progress;
        /// the bar then runs without a percentage.
        /// </summary>
        public BusyDialog(Window owner, string message, DoWorkEventHandler work, bool cancellationPending = false)
        {
            InitializeComponent();
            Owner = owner;
            txtMessage.Text = message;
            progressBar.IsIndeterminate = cancellationPending;

            worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += work;
            worker.ProgressChanged += Worker_ProgressChanged;
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            worker.RunWorkerAsync();
        }

        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressBar.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// An exception from the work is not passed on: the callers judge the outcome from what the
        /// work stored. It is written to the trace log, and ShowDialog returns false.
        /// </summary>
        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Trace.TraceError(e.Error.ToString());
            }
            DialogResult = e.Error == null;
        }

        /// <summary>
        /// The dialog cannot be closed (Alt+F4) while the work runs.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (worker.IsBusy)
            {
                e.Cancel = true;
            }
        }
    }
}
