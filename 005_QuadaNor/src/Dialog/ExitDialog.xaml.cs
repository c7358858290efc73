/*
 * Lets the user pick how the program exits through three radio buttons mapped to EnumExitAction.
 * The caller may preset ExitAction and IsDoSameNext before showing it. OK_Click then copies the
 * checked radio into exitAction, sends it as the event label and closes with DialogResult true,
 * after which ExitAction holds the choice.
 */
using System.Windows;
using System.Windows.Input;
using QuadaNorLib;

namespace QuadaNor.Dialog {
    /// <summary>
    /// ExitDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class ExitDialog : GoogleAnalyticsWindow {
        // 選択されている局面
        private EnumExitAction exitAction = EnumExitAction.ExitSaveAndWoCheckOut;

        public ExitDialog(Window o) {
            InitializeComponent();
            Owner = o;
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
        private void OK_Click(object sender, RoutedEventArgs e) {
            // If no radio is checked, the label stays empty and exitAction is unchanged. The
            // checks run in order, so if several are checked the last one wins.
            string label = "";
            if (rdbCheckOut.IsChecked == true) {
                exitAction = EnumExitAction.ExitWithCheckOut;
                label = "ExitWithCheckOut";
            }
            if (rdbWoCheckOut.IsChecked == true) {
                exitAction = EnumExitAction.ExitWithoutCheckOut;
                label = "ExitWithoutCheckOut";
            }
            if (rdbKeepData.IsChecked == true) {
                exitAction = EnumExitAction.ExitSaveAndWoCheckOut;
                label = "ExitSaveAndWoCheckOut";
            }
            GaSendEvent(ScreenName, "OK", label);
            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true. It throws if the window was not shown that way.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Cancelボタンが押された時の処理。
        /// </summary>
        /// <param name="sender">イベントを発生したメソッド</param>
        /// <param name="e">イベント引数</param>
        private void Cancel_Click(object sender, RoutedEventArgs e) {
            GaSendEvent(ScreenName, "Cancel");
        }

        /// <summary>
        ///     終了パターン
        /// </summary>
        public EnumExitAction ExitAction {
            get {
                return exitAction;
            }
            set {
                // Assigning the value already held changes nothing, so a preset equal to the
                // initial ExitSaveAndWoCheckOut leaves the radio buttons as the XAML defines them.
                if (exitAction != value) {
                    exitAction = value;
                    switch (exitAction) {
                    case EnumExitAction.ExitWithCheckOut:
                        rdbCheckOut.IsChecked = true;
                        break;
                    case EnumExitAction.ExitWithoutCheckOut:
                        rdbWoCheckOut.IsChecked = true;
                        break;
                    case EnumExitAction.ExitSaveAndWoCheckOut:
                        rdbKeepData.IsChecked = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        ///     連続操作するかどうか
        /// </summary>
        public bool IsDoSameNext {
            get {
                // There is no backing field: the checkbox itself holds the state, and an
                // indeterminate (null) check counts as false.
                return chkSameNext.IsChecked == true;
            }
            set {
                chkSameNext.IsChecked = value;
            }
        }
    }
}
