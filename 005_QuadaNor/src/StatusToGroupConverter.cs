using System;
using System.Windows.Data;

namespace QuadaNor
{
    /// <summary>
    /// Group name of a room by its Status: 0 shared, 1 public, 2 the user's own manuals, the same
    /// names the NoRoom placeholders carry. The all-rooms entry (Status -1) forms a group without
    /// a name of its own.
    /// </summary>
    public class StatusToGroupConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            string retval = "";
            if (value is int)
            {
                switch ((int)value)
                {
                    case 0:
                        retval = Properties.Resources.GroupRoomShare;
                        break;
                    case 1:
                        retval = Properties.Resources.GroupRoomPublic;
                        break;
                    case 2:
                        retval = Properties.Resources.GroupRoomUserManual;
                        break;
                }
            }
            return retval;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
