/*
 * A start-up dialog offers three start actions as radio buttons, each enabled by one constructor
 * flag. The constructor pre-selects an enabled option through StartAction. Button_Click reads the
 * checked button into startAction, sends it as an analytics event and closes the window, and the
 * caller then reads StartAction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuadaNorLib;

namespace QuadaNor.Dialog
{
    public partial class StartDialog : GoogleAnalyticsWindow
    {
        private EnumStartAction startAction = EnumStartAction.StartFromLocalData;

        public StartDialog(Window o, bool b1, bool b2, bool b3)
        {
            InitializeComponent();

            Owner = o;

            rdbStartCheckIn.IsEnabled = b1;
            if (b1 == true)
            {
                StartAction = EnumStartAction.StartFromCheckIn;
            }
            rdbStartCont.IsEnabled = b2;
            if (b2 == true)
            {
                StartAction = EnumStartAction.StartFromLastCheckIn;
            }
            rdbStartFromLocal.IsEnabled = b3;
            // startAction begins as StartFromLocalData, and the setter acts only on a change. This
            // assignment therefore checks the local-data button only when b1 or b2 moved the value
            // away first.
            if (b3 == true)
            {
                StartAction = EnumStartAction.StartFromLocalData;
            }
        }


        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The buttons are tested in this order. When none is checked, the action falls back to
            // StartFromLocalData.
            if (rdbStartCheckIn.IsChecked == true)
            {
                startAction = EnumStartAction.StartFromCheckIn;
            }
            else if (rdbStartCont.IsChecked == true)
            {
                startAction = EnumStartAction.StartFromLastCheckIn;
            }
            else if (rdbStartFromLocal.IsChecked == true)
            {
                startAction = EnumStartAction.StartFromLocalData;
            }
            else
            {
                startAction = EnumStartAction.StartFromLocalData;
            }
            
            GaSendEvent(ScreenName, "OK", startAction.ToString());
            // Close runs without setting DialogResult, so the choice is available only through
            // StartAction.
            Close();
        }


        public EnumStartAction StartAction
        {
            get
            {
                return startAction;
            }

            set
            {
                // Only a real change touches the radio buttons. The matching case sets IsChecked,
                // so the shown choice follows the value.
                if (startAction != value)
                {
                    startAction = value;
                    switch (startAction)
                    {
                        case EnumStartAction.StartFromCheckIn:
                            rdbStartCheckIn.IsChecked = true;
                            break;
                        case EnumStartAction.StartFromLastCheckIn:
                            rdbStartCont.IsChecked = true;
                            break;
                        case EnumStartAction.StartFromLocalData:
                            rdbStartFromLocal.IsChecked = true;
                            break;
                        default:
                            break;
                    }
                }
            }
        }
    }
}
