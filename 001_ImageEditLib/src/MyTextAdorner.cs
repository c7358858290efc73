/*
 * Adorner with no thumbs that only draws a two-tone frame around the adorned element's desired
 * size, keeping the base mouse forwarding.
 */
using System.Windows;
using System.Windows.Media;

namespace ImageEditLib
{
    public class MyTextAdorner : MyAdornerBase
    {

        public MyTextAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
        }


        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(null, _penSolid, new Rect(AdornedElement.DesiredSize));
            dc.DrawRectangle(null, _penDot, new Rect(AdornedElement.DesiredSize));
        }

    }

}
