using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace QuadaNor
{
    /// <summary>
    /// Base of the drag-and-drop adorners: puts itself on the adorned element's adorner layer and
    /// shows the controls the subclass adds to Host, a Grid as large as the adorned element.
    /// </summary>
    public abstract class ControlHostAdornerBase : Adorner
    {
        private readonly Grid _host;
        private readonly AdornerLayer _adornerLayer;

        protected ControlHostAdornerBase(UIElement adornedElement) : base(adornedElement)
        {
            _host = new Grid();
            AddVisualChild(_host);

            // Drag events must reach the items under the adorner: the drop handlers walk up from
            // e.OriginalSource to find the item, so the adorner is never hit.
            IsHitTestVisible = false;

            // An element that is not in a window with an adorner decorator has no layer; the
            // adorner is then never shown and Detach does nothing.
            _adornerLayer = AdornerLayer.GetAdornerLayer(adornedElement);
            if (_adornerLayer != null)
            {
                _adornerLayer.Add(this);
            }
        }

        protected Grid Host
        {
            get { return _host; }
        }

        protected AdornerLayer AdornerLayer
        {
            get { return _adornerLayer; }
        }

        /// <summary>
        /// Removes the adorner from its layer.
        /// </summary>
        public void Detach()
        {
            if (_adornerLayer != null)
            {
                _adornerLayer.Remove(this);
            }
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0) throw new ArgumentOutOfRangeException("index");
            return _host;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            var size = AdornedElement.RenderSize;
            _host.Measure(size);
            return size;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _host.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }
}
