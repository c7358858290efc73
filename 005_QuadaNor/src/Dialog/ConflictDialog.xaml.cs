/*
 * Shows a conflict message and asks whether server or local data should win. After ShowDialog
 * returns true, the caller reads ConflictAction and DoSameAction, which Button_Click fills from
 * the radio buttons and checkbox before closing.
 */
using System.Windows;
using System.Windows.Input;
using QuadaNorLib;

namespace QuadaNor.Dialog {
    /// <summary>
    /// ConflictDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class ConflictDialog : GoogleAnalyticsWindow {
        public EnumConflictAction ConflictAction;
        public bool DoSameAction;

        public ConflictDialog(Window o, string msg, bool showSameAction = true) {
            InitializeComponent();
            Owner = o;
            txtConflictDesc.Text = msg;
            // Hidden, not Collapsed, so the checkbox still takes its layout space and the dialog
            // keeps its size.
            if (!showSameAction) {
                chkSameNext.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// ウィンドウの移動を処理する。
        /// </summary>
        /// <param name="sender">イベントを発生したメソッド</param>
        /// <param name="e">イベント引数</param>
        private void DragWindow(object sender, MouseButtonEventArgs e) {
            DragMove();
        }

        /// <summary>
        /// OKボタンが押された時の処理。
        /// </summary>
        /// <param name="sender">イベントを発生したメソッド</param>
        /// <param name="e">イベント引数</param>
        private void Button_Click(object sender, RoutedEventArgs e) {
            GaSendEvent(ScreenName, "OK");
            DialogResult = true;
            // If neither radio is checked, ConflictAction keeps its earlier value, which starts as
            // the enum's default.
            if (rdoServer.IsChecked == true) {
                ConflictAction = EnumConflictAction.UseServerData;
            }
            if (rdoLocal.IsChecked == true) {
                ConflictAction = EnumConflictAction.UseLocalData;
            }
            DoSameAction = chkSameNext.IsChecked == true;
            Close();
        }
    }
}
