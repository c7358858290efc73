/*
 * Shows a vertical insertion line on an element. The adorner hosts one InsertionCursorH, stretched
 * to full height, on the left edge by default or on the right edge when showInRightSide is true.
 */
using System.Windows;

namespace QuadaNor
{
    public class InsertionAdornerH : ControlHostAdornerBase
    {
        internal readonly InsertionCursorH _insertionCursor;

        public InsertionAdornerH(UIElement adornedElement, bool showInRightSide = false) : base(adornedElement)
        {
            _insertionCursor = new InsertionCursorH();
            Host.Children.Add(_insertionCursor);
            _insertionCursor.SetValue(HorizontalAlignmentProperty, showInRightSide ? HorizontalAlignment.Right : HorizontalAlignment.Left);
            _insertionCursor.SetValue(VerticalAlignmentProperty, VerticalAlignment.Stretch);
        }
    }
}
