/*
 * Adorner with four corner thumbs that resize a canvas-placed element by dragging. Each handler
 * reads the mouse in the parent's coordinates. The right and bottom edges only change Width or
 * Height, while the left and top edges also move Canvas Left or Top to the mouse so the opposite
 * edge stays put. Sizes never drop below the dragged thumb's desired size. ArrangeOverride centers
 * the thumbs on the corners, and OnRender draws a two-tone outline.
 */
using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows;
using System.Windows.Media;

namespace ImageEditLib
{
    public class MyRectAdorner : MyAdornerBase
    {
        // To store and manage the adorner's visual children.
        private Thumb topLeft, topRight, bottomLeft, bottomRight;

 
        public MyRectAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
            BuildAdornerCorner(ref topLeft, Cursors.SizeNWSE);
            BuildAdornerCorner(ref topRight, Cursors.SizeNESW);
            BuildAdornerCorner(ref bottomLeft, Cursors.SizeNESW);
            BuildAdornerCorner(ref bottomRight, Cursors.SizeNWSE);

            // The thumbs are built by the base class; only the DragDelta handlers are attached
            // here.
            bottomLeft.DragDelta += new DragDeltaEventHandler(HandleBottomLeft);
            bottomRight.DragDelta += new DragDeltaEventHandler(HandleBottomRight);
            topLeft.DragDelta += new DragDeltaEventHandler(HandleTopLeft);
            topRight.DragDelta += new DragDeltaEventHandler(HandleTopRight);
        }


        private void HandleBottomRight(object sender, DragDeltaEventArgs args)
        {
            FrameworkElement ele = AdornedElement as FrameworkElement;
            Thumb hitThumb = sender as Thumb;

            if (ele == null || hitThumb == null) return;
            
            //get mouse position and resize
            Point point = Mouse.GetPosition(ele.Parent as FrameworkElement);
            // The width runs from Left to the mouse inclusive. For example, Left 10 and mouse X 59
            // give a width of 50, but never less than the thumb's desired width.
            ele.Width = Math.Max(point.X - Canvas.GetLeft(ele) + 1, hitThumb.DesiredSize.Width);

            ele.Height = Math.Max(point.Y - Canvas.GetTop(ele) + 1, hitThumb.DesiredSize.Height);
        }
        private void HandleTopRight(object sender, DragDeltaEventArgs args)
        {
            FrameworkElement ele = AdornedElement as FrameworkElement;
            Thumb hitThumb = sender as Thumb;

            if (ele == null || hitThumb == null) return;

            //get mouse position and resize
            Point point = Mouse.GetPosition(ele.Parent as FrameworkElement);
            ele.Width = Math.Max(point.X - Canvas.GetLeft(ele) + 1, hitThumb.DesiredSize.Width);

            double top = Canvas.GetTop(ele), height = ele.Height;
            // The height shrinks by how far the top moved. For example, top 20, height 100 and
            // mouse Y 30 give height 90 with the top at 30, so the bottom stays at 120. The new
            // height uses the old Top, so it must be computed before SetTop.
            ele.Height = Math.Max(ele.Height - (point.Y- top), hitThumb.DesiredSize.Height);
            Canvas.SetTop(ele, point.Y);

        }

        private void HandleTopLeft(object sender, DragDeltaEventArgs args)
        {
            FrameworkElement ele = AdornedElement as FrameworkElement;
            Thumb hitThumb = sender as Thumb;

            if (ele == null || hitThumb == null) return;

            //get mouse position and resize
            Point point = Mouse.GetPosition(ele.Parent as FrameworkElement);
            double left = Canvas.GetLeft(ele),width=ele.Width;
            // The same top-edge logic applied horizontally: the width is reduced by the mouse's
            // offset from the old Left before Left moves to the mouse.
            ele.Width = Math.Max(ele.Width -( point.X - left), hitThumb.DesiredSize.Width);
            Canvas.SetLeft(ele, point.X);
            double top = Canvas.GetTop(ele), height = ele.Height;
            ele.Height = Math.Max(ele.Height - (point.Y - top), hitThumb.DesiredSize.Height);
            Canvas.SetTop(ele, point.Y);
        }
        private void HandleBottomLeft(object sender, DragDeltaEventArgs args)
        {
            FrameworkElement ele = AdornedElement as FrameworkElement;
            Thumb hitThumb = sender as Thumb;

            if (ele == null || hitThumb == null ) return;
            
            //get mouse position and resize
            Point point = Mouse.GetPosition(ele.Parent as FrameworkElement);
            // The bottom edge follows the mouse like the right edge, including the +1 inclusive
            // count.
            ele.Height = Math.Max(point.Y - Canvas.GetTop(ele) + 1, hitThumb.DesiredSize.Height);
            double left = Canvas.GetLeft(ele), width = ele.Width;
            // The left edge works as in HandleTopLeft: the width is computed from the old Left,
            // and only then is Left moved.
            ele.Width = Math.Max(ele.Width- (point.X - left), hitThumb.DesiredSize.Width);
            Canvas.SetLeft(ele, point.X);
        }
        protected override Size ArrangeOverride(Size finalSize)
        {
            // desiredWidth and desiredHeight are the width and height of the element that's being adorned.  
            // These will be used to place the ResizingAdorner at the corners of the adorned element.  
            double desiredWidth = AdornedElement.DesiredSize.Width;
            double desiredHeight = AdornedElement.DesiredSize.Height;
            // adornerWidth & adornerHeight are used for placement as well.
            double adornerWidth = this.DesiredSize.Width;
            double adornerHeight = this.DesiredSize.Height;

 
            // Each slot is offset by half its size so it centers on a corner. For an element 100
            // by 50 with a 10 by 10 size, bottomRight is placed at (95,45).
            topLeft.Arrange(new Rect(-adornerWidth / 2, -adornerHeight / 2, adornerWidth, adornerHeight));
            topRight.Arrange(new Rect(desiredWidth - adornerWidth / 2, -adornerHeight / 2, adornerWidth, adornerHeight));
            bottomLeft.Arrange(new Rect(-adornerWidth / 2, desiredHeight - adornerHeight / 2, adornerWidth, adornerHeight));
            bottomRight.Arrange(new Rect(desiredWidth - adornerWidth / 2, desiredHeight - adornerHeight / 2, adornerWidth, adornerHeight));

 

            // Return the final size.
            return finalSize;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The outline spans the adorned element's desired size from its origin, drawn solid
            // and then dotted.
            dc.DrawRectangle(null, _penSolid, new Rect(AdornedElement.DesiredSize));
            dc.DrawRectangle(null, _penDot, new Rect(AdornedElement.DesiredSize));
        }

    }

}
