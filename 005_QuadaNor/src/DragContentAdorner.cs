using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Automation.Peers;
using System.Windows.Interop;

namespace QuadaNor
{
    /// <summary>
    /// Adorner that shows a semi-transparent copy of the dragged content
    /// while a drag operation is in progress.
    /// </summary>
    public class DragContentAdorner : ControlHostAdornerBase
    {
        readonly ContentPresenter _contentPresenter;

        TranslateTransform _translate;

        /// <summary>
        /// Point inside the dragged content where it was grabbed, subtracted so the grabbed point
        /// stays under the pointer.
        /// </summary>
        Point _offset;

        /// <summary>
        /// constructs a DragContentAdorner instance
        /// </summary>
        /// <param name="adornedElement">adorned UIElement instance</param>
        /// <param name="offset">used to translate the viewed content to show the correct content upon showing the content presenter</param>
        public DragContentAdorner(UIElement adornedElement, object draggedData, DataTemplate dataTemplate, Point offset) : base(adornedElement)
        {
            // Opacity 0.7 keeps whatever lies under the copy visible during the drag.
            _contentPresenter = new ContentPresenter
            {
                Content = draggedData,
                ContentTemplate = dataTemplate,
                Opacity = 0.7
            };

            _translate = new TranslateTransform
            {
                X = 0,
                Y = 0
            };

            _contentPresenter.RenderTransform = _translate;
            _offset = offset;
            Host.Children.Add(_contentPresenter);

            // Pins the presenter to the top-left of the host so that the translate values give its
            // position directly.
            _contentPresenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
            _contentPresenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Top);
        }

        /// <summary>
        /// translates the adored content into position while the drag is in progress.
        /// </summary>
        /// <param name="screenPosition">screen position in primary monitor coordinates.</param>
        public void SetScreenPosition(Point screenPosition)
        {
            // Converts the screen position into the adorned element's coordinates, which the
            // translate uses.
            var panelPosition = AdornedElement.PointFromScreen(screenPosition);

            _translate.X = panelPosition.X - _offset.X;
            _translate.Y = panelPosition.Y - _offset.Y;

            // The adorner layer has to be asked to redraw; changing the transform values alone may
            // not bring it up to date.
            AdornerLayer.Update();
        }
    }
}
