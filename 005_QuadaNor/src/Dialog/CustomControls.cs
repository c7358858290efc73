/*
 * Two combobox item types pair a display string with a number, one holding a double and one an
 * int. Both derive from DependencyObject and keep their values in dependency properties, so the
 * values live in the WPF property system. The CLR properties only wrap GetValue and SetValue.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuadaNor.Dialog
{
    public class MyComboboxItemDouble : DependencyObject
    {
        /// <summary>
        /// The default is an empty string, so an item never given a DisplayString reads "" and not
        /// null.
        /// </summary>
        public static readonly DependencyProperty DisplayStringProperty = DependencyProperty.Register("DisplayString", typeof(string), typeof(MyComboboxItemDouble), new PropertyMetadata(""));
        public string DisplayString
        {
            get { return (string)GetValue(DisplayStringProperty); }
            set { SetValue(DisplayStringProperty, value); }
        }

        /// <summary>
        /// The default must be the double 0.0. An int 0 here would not match typeof(double), and
        /// registration would throw.
        /// </summary>
        public static readonly DependencyProperty ValueDataProperty = DependencyProperty.Register("ValueData", typeof(double), typeof(MyComboboxItemDouble), new PropertyMetadata(0.0));
        public double ValueData
        {
            get { return (double)GetValue(ValueDataProperty); }
            set { SetValue(ValueDataProperty, value); }
        }
    }

    public class MyComboboxItemInt : DependencyObject
    {
        public static readonly DependencyProperty DisplayStringProperty = DependencyProperty.Register("DisplayString", typeof(string), typeof(MyComboboxItemInt), new PropertyMetadata(""));
        public string DisplayString
        {
            get { return (string)GetValue(DisplayStringProperty); }
            set { SetValue(DisplayStringProperty, value); }
        }

        /// <summary>
        /// This uses the same property names as the double item. Registration is per owner type, so
        /// the two items do not clash.
        /// </summary>
        public static readonly DependencyProperty ValueDataProperty = DependencyProperty.Register("ValueData", typeof(int), typeof(MyComboboxItemInt), new PropertyMetadata(0));
        public int ValueData
        {
            get { return (int)GetValue(ValueDataProperty); }
            set { SetValue(ValueDataProperty, value); }
        }
    }

}
