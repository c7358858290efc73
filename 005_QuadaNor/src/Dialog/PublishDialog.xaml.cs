/*
 * Asks the user to confirm publishing. OK closes with DialogResult true and stores in isInform
 * whether the inform option was chosen; Cancel closes with DialogResult false.
 */
using System.Windows;
using System.Windows.Input;
using QuadaNorLib;

namespace QuadaNor.Dialog {
    /// <summary>
    /// PublishDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class PublishDialog : GoogleAnalyticsWindow {
        public bool isInform;

        public PublishDialog(Window o) {
            InitializeComponent();
            Owner = o;
        }

        /// <summary>
        /// ウィンドウの移動を処理する。
        /// </summary>
        /// <param name="sender">イベントを発生したメソッド</param>
        /// <param name="e">イベント引数</param>
        private void DragWindow(object sender, MouseButtonEventArgs e) {
            // DragMove works only while the left mouse button is pressed, so it belongs on a
            // mouse-down event.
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
            // IsChecked is a nullable bool, so an indeterminate state counts as not informing.
            isInform = rdoInform.IsChecked ?? false;
            Close();
        }

        /// <summary>
        /// キャンセルボタンが押された時の処理。
        /// </summary>
        /// <param name="sender">イベントを発生したメソッド</param>
        /// <param name="e">イベント引数</param>
        private void Button_Exit_Click(object sender, RoutedEventArgs e) {
            GaSendEvent(ScreenName, "Cancel");
            // isInform is left untouched here, so it keeps its earlier value, false unless set
            // before.
            DialogResult = false;
            Close();
        }
    }
}
