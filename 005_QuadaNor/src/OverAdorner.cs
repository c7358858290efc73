/*
 * Frames the whole element with one OverCursor stretched both ways. When b is false, the frame
 * gets a red border and Tag "Red"; that is the variant CreateOverAdorner shows only when
 * ShowRedDandD is set.
 */
using System.Windows;
using System.Windows.Media;

namespace QuadaNor
{
    public class OverAdorner : ControlHostAdornerBase
    {
        internal readonly OverCursor _Cursor;
        public OverAdorner(UIElement adornedElement, bool b = true) : base(adornedElement)
        {
            _Cursor = new OverCursor();
            if (!b)
            {
                _Cursor.BorderBrush = Brushes.Red;
                _Cursor.Tag = "Red";
            }
            Host.Children.Add(_Cursor);
            _Cursor.SetValue(VerticalAlignmentProperty, VerticalAlignment.Stretch);
            _Cursor.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        }
    }
}
