/*
 * Adorner for a MyLine with one thumb per end point. Dragging a thumb moves that end to the mouse
 * position in the parent's coordinates and leaves the other end fixed. The line is then re-based
 * so its Canvas Left and Top sit at the smaller corner of both ends, and X1 through Y2 become
 * non-negative offsets from that corner. ArrangeOverride keeps the thumbs on the end points, and
 * OnRender traces the line.
 */
using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows;
using System.Windows.Media;

namespace ImageEditLib
{
    public class MyLineAdorner : MyAdornerBase
    {
        private Thumb pos1, pos2;
        /// <summary>
        /// Cast once at construction and used by ArrangeOverride and OnRender. It is null when the
        /// adorned element is not a MyLine.
        /// </summary>
        private MyLine element;

 
        public MyLineAdorner(UIElement adornedElement)
            : base(adornedElement)
        {

            BuildAdornerCorner(ref pos1, Cursors.SizeAll);
            BuildAdornerCorner(ref pos2, Cursors.SizeAll);

            // Only DragDelta is handled, and its delta is ignored; the handlers read the absolute
            // mouse position instead.
            pos2.DragDelta += new DragDeltaEventHandler(HandlePos2);
            pos1.DragDelta += new DragDeltaEventHandler(HandlePos1);

            element = adornedElement as MyLine;
        }


        private void HandlePos1(object sender, DragDeltaEventArgs args)
        {
            MyLine element = AdornedElement as MyLine;
            Thumb hitThumb = sender as Thumb;

            if (element == null || hitThumb == null ) return;

            // The fixed end, X2 and Y2, is turned into absolute canvas coordinates by adding Left
            // and Top.
            var para = Mouse.GetPosition(element.Parent as FrameworkElement);
            var top = Canvas.GetTop(element);
            var left = Canvas.GetLeft(element);
            var X1 = para.X;
            var Y1 = para.Y;
            var X2 = left + element.X2;
            var Y2 = top + element.Y2;
            // Example: with Left 10, Top 20, X2 30 and Y2 0, the fixed end is at (40,20). A mouse
            // at (50,5) gives Left 40 and Top 5, with X1 10, Y1 0, X2 0 and Y2 15.
            var minx = Math.Min(X1, X2);
            var miny = Math.Min(Y1, Y2);
            left = minx;
            top = miny;
            X1 -= left;
            Y1 -= top;
            X2 -= left;
            Y2 -= top;
            
            Canvas.SetLeft(element, left);
            Canvas.SetTop(element, top);
            element.X1 = X1;
            element.Y1 = Y1;
            element.X2 = X2;
            element.Y2 = Y2;
        }

        private void HandlePos2(object sender, DragDeltaEventArgs args)
        {
            MyLine element = AdornedElement as MyLine;
            Thumb hitThumb = sender as Thumb;

            if (element == null || hitThumb == null) return;

            // Mirrors HandlePos1 with the roles swapped: here X1 and Y1 are the fixed end and end
            // 2 follows the mouse.
            var para = Mouse.GetPosition(element.Parent as FrameworkElement);
            var top = Canvas.GetTop(element);
            var left = Canvas.GetLeft(element);
            var X1 = left + element.X1;
            var Y1 = top + element.Y1;
            var X2 = para.X;
            var Y2 = para.Y;
            var minx = Math.Min(X1, X2);
            var miny = Math.Min(Y1, Y2);
            left = minx;
            top = miny;
            X1 -= left;
            Y1 -= top;
            X2 -= left;
            Y2 -= top;

            Canvas.SetLeft(element, left);
            Canvas.SetTop(element, top);
            element.X1 = X1;
            element.Y1 = Y1;
            element.X2 = X2;
            element.Y2 = Y2;
        }
        #region Required methods to do the magic part
        // Specify the position of the adorner part
        protected override Size ArrangeOverride(Size finalSize)
        {
            // Each thumb gets a 200 by 200 slot centered on its end point, in the line element's
            // own coordinates.
            pos1.Arrange(new Rect(element.X1 - 100, element.Y1 - 100, 200, 200));
            pos2.Arrange(new Rect(element.X2 - 100, element.Y2 - 100, 200, 200));


            // Return the final size.
            return finalSize;
        }

        // adorner rendering

        protected override void OnRender(DrawingContext dc)
        {
            // Solid first, then dotted on top, giving the two-tone line.
            dc.DrawLine(_penSolid, new Point(element.X1, element.Y1), new Point(element.X2, element.Y2));
            dc.DrawLine(_penDot, new Point(element.X1, element.Y1), new Point(element.X2, element.Y2));
        }
        #endregion

    }

}
