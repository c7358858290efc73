/*
 * Base adorner that hosts thumb handles as its own visual children and gives each one the
 * library's shared thumb style. While a thumb is being dragged, it sets the parent EditCanvas's
 * IsDragging flag, which line tools read to avoid starting a new shape. Mouse down, move and up on
 * the overlay are forwarded to the EditCanvas handlers, so clicks land as if made on the canvas.
 * Subclasses call BuildAdornerCorner in their constructors and place the thumbs in
 * ArrangeOverride.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace ImageEditLib
{
    public class MyAdornerBase : Adorner
    {
        /// <summary>
        /// The collection is created with this adorner as parent. The two overrides below expose
        /// it, which is what lets WPF render and hit-test the thumbs.
        /// </summary>
        protected VisualCollection visualChildren;
        protected override int VisualChildrenCount
        {
            get { return visualChildren.Count; }
        }
        protected override Visual GetVisualChild(int index)
        {
            return visualChildren[index];
        }

        public MyAdornerBase(UIElement adornedElement)
            : base(adornedElement)
        {
            visualChildren = new VisualCollection(this);
            this.Cursor = Cursors.ScrollAll;
        }

        protected void BuildAdornerCorner(ref Thumb cornerThumb, Cursor customizedCursor)
        {
            // Returns early when the field already holds a thumb, so a second call on the same
            // field does not add a duplicate child.
            if (cornerThumb != null) return;
            
            cornerThumb = new Thumb();

            cornerThumb.DragStarted += new DragStartedEventHandler(CornerThumb_DragStarted);
            cornerThumb.DragCompleted += new DragCompletedEventHandler(CornerThumb_DragCompleted);

            // The dictionary is loaded from the library's pack URI on every call. If the
            // "ThumbStyle" key is missing, the thumb keeps its default look.
            ResourceDictionary rd = new ResourceDictionary();
            rd.Source = new Uri("/ImageEditLib;component/Themes/Generic.xaml", UriKind.RelativeOrAbsolute);
            Style style = rd["ThumbStyle"] as Style;
            if (style != null)
            {
                cornerThumb.Style = style;
            }

            cornerThumb.Cursor = customizedCursor;

            // Without this step the thumb is neither drawn nor able to receive drag input.
            visualChildren.Add(cornerThumb);
        }

        private void CornerThumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            FrameworkElement adornedElement = AdornedElement as FrameworkElement;
            if (adornedElement == null) return;
            // The flag is only touched when the adorned element's logical parent is an EditCanvas;
            // otherwise the drag has no effect on any canvas.
            EditCanvas ec = adornedElement.Parent as EditCanvas;
            if (ec == null) return;
            ec.IsDragging = true;
        }

        private void CornerThumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            FrameworkElement adornedElement = AdornedElement as FrameworkElement;
            if (adornedElement == null) return;
            EditCanvas ec = adornedElement.Parent as EditCanvas;
            if (ec == null) return;

            ec.IsDragging = false;
        }

        /// <summary>
        /// Passes the adorner itself as sender, so the canvas handlers see adorner clicks as
        /// ordinary canvas input.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            (((AdornedElement as FrameworkElement).Parent as FrameworkElement) as EditCanvas).EditCanvas_MouseDown(this, e);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            (((AdornedElement as FrameworkElement).Parent as FrameworkElement) as EditCanvas).EditCanvas_MouseMove(this, e);
        }
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            (((AdornedElement as FrameworkElement).Parent as FrameworkElement) as EditCanvas).EditCanvas_MouseUp(this, e);
        }


        /// <summary>
        /// The white dotted pen is drawn over the black solid one, so outlines stay visible on both
        /// light and dark pixels.
        /// </summary>
        protected static readonly Pen _penDot = new Pen(Brushes.White, 1) { DashStyle = DashStyles.Dot };
        protected static readonly Pen _penSolid = new Pen(Brushes.Black, 1) { DashStyle = DashStyles.Solid };
    }

}
