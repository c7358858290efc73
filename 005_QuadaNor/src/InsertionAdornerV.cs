/*
 * Shows a horizontal insertion line on an element. The adorner hosts one InsertionCursorV,
 * stretched to full width, on the top edge by default or on the bottom edge when showInBottomtSide
 * is true.
 */
using System.Windows;

namespace QuadaNor
{
    public class InsertionAdornerV : ControlHostAdornerBase
    {
        internal readonly InsertionCursorV _insertionCursor;

        public InsertionAdornerV(UIElement adornedElement, bool showInBottomtSide = false) : base(adornedElement)
        {
            _insertionCursor = new InsertionCursorV();
            Host.Children.Add(_insertionCursor);
            _insertionCursor.SetValue(VerticalAlignmentProperty, showInBottomtSide ? VerticalAlignment.Bottom : VerticalAlignment.Top);
            _insertionCursor.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        }
    }
}
