// Stand-in for the Blend SDK control Microsoft.Expression.Controls.Callout (not served): a content
// control drawn as a rectangle with a pointer to AnchorPoint, with the members VideoSnapshotWindow.xaml
// sets (CalloutStyle, AnchorPoint, Fill, Stroke). The template is in Themes/Generic.xaml.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Microsoft.Expression.Controls
{
    /// <summary>
    /// Shape of the callout's body. Only the rectangle is used by the product.
    /// </summary>
    public enum CalloutStyle
    {
        Rectangle
    }

    public class Callout : ContentControl
    {
        static Callout()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Callout), new FrameworkPropertyMetadata(typeof(Callout)));
        }

        public static readonly DependencyProperty CalloutStyleProperty =
            DependencyProperty.Register("CalloutStyle", typeof(CalloutStyle), typeof(Callout),
            new FrameworkPropertyMetadata(CalloutStyle.Rectangle, OnShapeChanged));

        /// <summary>
        /// Tip of the pointer relative to the callout's size: (0,0) is the top left corner, (1,1)
        /// the bottom right one. (0, 1.3) points below the left edge, 30% of the height under it.
        /// A point inside the body draws no pointer.
        /// </summary>
        public static readonly DependencyProperty AnchorPointProperty =
            DependencyProperty.Register("AnchorPoint", typeof(Point), typeof(Callout),
            new FrameworkPropertyMetadata(new Point(0, 1.25), OnShapeChanged));

        public static readonly DependencyProperty FillProperty =
            DependencyProperty.Register("Fill", typeof(Brush), typeof(Callout),
            new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty StrokeProperty =
            DependencyProperty.Register("Stroke", typeof(Brush), typeof(Callout),
            new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register("StrokeThickness", typeof(double), typeof(Callout),
            new FrameworkPropertyMetadata(1.0));

        static readonly DependencyPropertyKey CalloutGeometryPropertyKey =
            DependencyProperty.RegisterReadOnly("CalloutGeometry", typeof(Geometry), typeof(Callout),
            new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Outline of body and pointer for the template's Path, rebuilt when the size, the style or
        /// the anchor changes.
        /// </summary>
        public static readonly DependencyProperty CalloutGeometryProperty = CalloutGeometryPropertyKey.DependencyProperty;

        public CalloutStyle CalloutStyle
        {
            get { return (CalloutStyle)GetValue(CalloutStyleProperty); }
            set { SetValue(CalloutStyleProperty, value); }
        }

        public Point AnchorPoint
        {
            get { return (Point)GetValue(AnchorPointProperty); }
            set { SetValue(AnchorPointProperty, value); }
        }

        public Brush Fill
        {
            get { return (Brush)GetValue(FillProperty); }
            set { SetValue(FillProperty, value); }
        }

        public Brush Stroke
        {
            get { return (Brush)GetValue(StrokeProperty); }
            set { SetValue(StrokeProperty, value); }
        }

        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }

        public Geometry CalloutGeometry
        {
            get { return (Geometry)GetValue(CalloutGeometryProperty); }
        }

        static void OnShapeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Callout)d).UpdateGeometry();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            UpdateGeometry();
        }

        void UpdateGeometry()
        {
            SetValue(CalloutGeometryPropertyKey, BuildGeometry(ActualWidth, ActualHeight, AnchorPoint));
        }

        /// <summary>
        /// The body is the w x h rectangle. The pointer leaves the side the anchor lies beyond (the
        /// farther one when it lies beyond two), with a base a quarter of that side long, centred
        /// under the anchor but kept on the side.
        /// </summary>
        static Geometry BuildGeometry(double w, double h, Point anchor)
        {
            if (w <= 0 || h <= 0) return Geometry.Empty;
            var tip = new Point(anchor.X * w, anchor.Y * h);

            // How far the anchor lies beyond each side, in units of the body's size.
            double left = -anchor.X, right = anchor.X - 1, top = -anchor.Y, bottom = anchor.Y - 1;
            double beyond = Math.Max(Math.Max(left, right), Math.Max(top, bottom));

            var corners = new[] { new Point(0, 0), new Point(w, 0), new Point(w, h), new Point(0, h) };
            var figure = new PathFigure { StartPoint = corners[0], IsClosed = true, IsFilled = true };
            // Corners are walked clockwise; the pointer goes in on the side after corner "side".
            int side = -1;
            if (beyond > 0)
            {
                if (beyond == top) side = 0;
                else if (beyond == right) side = 1;
                else if (beyond == bottom) side = 2;
                else side = 3;
            }
            for (int i = 0; i < 4; i++)
            {
                if (i == side)
                {
                    Point from = corners[i], to = corners[(i + 1) % 4];
                    bool horizontal = from.Y == to.Y;
                    double length = horizontal ? w : h;
                    double half = length / 8;
                    // Position of the base's centre along the side, measured from its start corner.
                    double along = horizontal ? tip.X : tip.Y;
                    along = Math.Max(half, Math.Min(length - half, along));
                    double dir = horizontal ? Math.Sign(to.X - from.X) : Math.Sign(to.Y - from.Y);
                    double start = dir > 0 ? along - half : along + half;
                    double end = dir > 0 ? along + half : along - half;
                    figure.Segments.Add(new LineSegment(horizontal ? new Point(start, from.Y) : new Point(from.X, start), true));
                    figure.Segments.Add(new LineSegment(tip, true));
                    figure.Segments.Add(new LineSegment(horizontal ? new Point(end, from.Y) : new Point(from.X, end), true));
                }
                figure.Segments.Add(new LineSegment(corners[(i + 1) % 4], true));
            }
            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            geometry.Freeze();
            return geometry;
        }
    }
}
