/*
 * A sync dialog shows SyncItems in a tree and drives a BackgroundWorker whose progress reports
 * update a bar, a message line and the tree's scroll position. The worker starts when the window
 * loads, and again on OK. When it completes, it clears the message and enables the R and Close
 * buttons. Tree rows are found through each level's generated containers, so only items whose
 * ancestors have containers can be brought into view.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuadaNor.Model;
using QuadaNor.ViewModel;

using QuadaNorLib;
using QuadaNor.Properties;

namespace QuadaNor.Dialog
{
    /// <summary>
    /// The owning window and a conflict action travel with the worker, so handlers that get the
    /// worker as sender can read them.
    /// </summary>
    public class MyBackgroundWorker : BackgroundWorker
    {
        public Window View;
        public EnumConflictAction Action;
    }


    /// <summary>
    /// SyncDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class SyncDialog : MyWindow
    {
        private MainViewModel vm;

        private SyncItems syncItems;

        private MyBackgroundWorker _worker = null;

        public SyncDialog(Window _owner, SyncItems _syncItems)
		{
            InitializeComponent();


            Owner = _owner;
            syncItems = _syncItems;
            SyncItemTree.ItemsSource = syncItems;

            // The view model is read from the DataContext set in XAML, so InitializeComponent has
            // to run first.
            vm = (MainViewModel)DataContext;


            _worker = new MyBackgroundWorker();
            _worker.View = this;

            // Both flags are needed: ReportProgress throws without WorkerReportsProgress, and
            // CancelAsync throws without WorkerSupportsCancellation.
            _worker.WorkerReportsProgress = true;
            _worker.WorkerSupportsCancellation = true;
            // ProgressChanged and RunWorkerCompleted are raised on the thread that called
            // RunWorkerAsync when it has a synchronization context. Here that is the UI thread, so
            // these handlers may touch controls directly.
            _worker.DoWork += new DoWorkEventHandler(DoWork);
            _worker.ProgressChanged += new ProgressChangedEventHandler(ProgressChanged);
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkerCompleted);
        }

        private void DoWork(object sender, DoWorkEventArgs e)
        {
        }

        private void ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Example: ReportProgress(40) sets the bar to 40 and shows "40 % Done".
            // ReportProgress(0, item) instead puts the item's DispName and "0 % Done" in the
            // message line.
            if (e.UserState == null)
            {
                progressBar.Value = e.ProgressPercentage;
                txtProgress.Text = string.Format("{0} % Done", e.ProgressPercentage);
            }
            else
            {
                if (e.UserState is SyncItem)
                {
                    SyncItem syncItem = e.UserState as SyncItem;

                    txtMessage.Text = string.Format("{0} {1} % Done", syncItem.DispName, e.ProgressPercentage);
                    // Scrolling happens only at 0 %, so later percentages for the same item do not
                    // keep moving the tree.
                    if(e.ProgressPercentage==0)
                    {
                        TreeViewItem tvi = GetTreeViewItemFromData(syncItem);
                        if (tvi != null)
                        {
                            tvi.BringIntoView();
                        }
                    }
                }
            }
        }

        private void WorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Completion clears the message line, but the progress bar and its text keep their
            // last values.
            txtMessage.Text = "";
            ButtonR.IsEnabled = true;
            ButtonClose.IsEnabled = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            _worker.RunWorkerAsync();
        }

        private void MySyncDialog_Loaded(object sender, RoutedEventArgs e)
        {
            _worker.RunWorkerAsync();
        }

        private void MySyncDialog_ContentRendered(object sender, EventArgs e)
        {
        }

        private void MySyncDialog_Closing(object sender, CancelEventArgs e)
        {
        }

        private void MySyncDialog_Closed(object sender, EventArgs e)
        {
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private TreeViewItem GetTreeViewItemFromData(object data)
        {
            return ContainerFromItem(SyncItemTree.ItemContainerGenerator, data);
        }

        /// <summary>
        /// The search checks the generator's own containers first, then each generated child
        /// container's direct children, then recurses below those. Items under collapsed or not yet
        /// generated nodes have no container, so null comes back for them.
        /// </summary>
        private TreeViewItem ContainerFromItem(ItemContainerGenerator containerGenerator, object item)
        {
            TreeViewItem container = (TreeViewItem)containerGenerator.ContainerFromItem(item);
            if (container != null)
            {
                return container;
            }
            foreach (object childItem in containerGenerator.Items)
            {
                TreeViewItem parent = containerGenerator.ContainerFromItem(childItem) as TreeViewItem;
                if (parent != null)
                {
                    container = parent.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
                    if (container != null)
                    {
                        return container;
                    }
                    container = ContainerFromItem(parent.ItemContainerGenerator, item);
                    if (container != null)
                    {
                        return container;
                    }
                }
            }
            return null;
        }
    }
}
