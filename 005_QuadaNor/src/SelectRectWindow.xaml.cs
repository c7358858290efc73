/*
 * Lets the user draw a rectangle over a window spanning all screens or only the primary one,
 * adjust it, and return it in SelectedRect in screen pixels. The selection is the middle cell of a
 * grid: the first row and column hold its offset from the top-left, the second row and column hold
 * its size. A left press starts drawing, mouse moves resize the middle cell, and the release shows
 * the border and four splitters whose drag handlers move edges and corners. The capture button
 * converts the middle cell to screen pixels and closes with DialogResult true; cancel closes with
 * false.
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Rectangle = System.Drawing.Rectangle;

namespace QuadaNor
{
    public partial class SelectRectWindow : QuadaNorLib.GoogleAnalyticsWindow
    {
        /// <summary>
        /// isMouseDown is true only while the first rectangle is being drawn; started stays true
        /// afterward so a later click cannot restart drawing.
        /// </summary>
        private bool isMouseDown = false;
        private Point beginPoint;
        private Point endPoint;
        private bool started = false;
        /// <summary>
        /// Written only by SetCaptureArea when the user confirms, with its location from
        /// PointToScreen and its size scaled to device pixels.
        /// </summary>
        public Rect SelectedRect { get; set; }

        /// <summary>
        /// Device-pixels-per-unit scale factors; they stay 1.0 unless the constructor finds a
        /// presentation source, and at 144 DPI both become 1.5.
        /// </summary>
        private double m11 = 1.0;
        private double m22 = 1.0;
        private double width;
        private double height;
        /// <summary>
        /// Holds bounds in device pixels from the WinForms Screen class; it starts empty so the
        /// first Union yields the first screen's bounds.
        /// </summary>
        private Rectangle allScreenRect = Rectangle.Empty;
        /// <summary>
        /// When set, the selection cell gets a minimum size as drawing starts; minWidth and
        /// minHeight are in device pixels and are divided by the scale factors.
        /// </summary>
        private bool UseMinSize;
        private int minWidth;
        private int minHeight; 

        public SelectRectWindow(bool _useMinSize = false, int _minWidth = 64, int _minHeight = 64, bool allScreens=true)
        {
            InitializeComponent();
            // Uses the cursor from the cross_r.cur resource until drawing starts, when it is
            // replaced by the arrow.
            Cursor cursor = new Cursor(Application.GetResourceStream(new Uri("cross_r.cur",UriKind.Relative)).Stream);
            this.Cursor = cursor;
            var allScreens1 = System.Windows.Forms.Screen.AllScreens;
            // The union is the smallest rectangle holding every screen; two 1920x1080 screens side
            // by side give a 3840x1080 rectangle.
            if (allScreens)
            {
                foreach (var screen in allScreens1)                
                    allScreenRect = Rectangle.Union(allScreenRect, screen.Bounds);   
            }
            else
            {
                allScreenRect = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            }

            // The scale factors come from the main view's presentation source, reached through the
            // DataContext cast to MainViewModel, so DataContext must already hold that view model
            // here.
            var source = PresentationSource.FromVisual((Visual)((ViewModel.MainViewModel)DataContext).View);
            if (source != null)
            {
                m11 = source.CompositionTarget.TransformToDevice.M11;
                m22 = source.CompositionTarget.TransformToDevice.M22;
            }
            // Pixel bounds are divided by the scale to get WPF units; a 3840-pixel-wide area at
            // scale 1.5 gives a window 2560 units wide.
            this.Left = allScreenRect.Left/ m11;
            this.Top = allScreenRect.Top/m22;
            this.Width = width= allScreenRect.Width/ m11;
            this.Height = height =allScreenRect.Height/ m22;
            UseMinSize = _useMinSize;
            minWidth = _minWidth;
            minHeight = _minHeight;
        }

        /// <summary>
        /// Only the first press has an effect; capturing the mouse on the grid keeps move events
        /// arriving while the pointer leaves it.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!started)
            {
                beginPoint = e.GetPosition(this.mainGrid);
                this.isMouseDown = true;
                started = true;
                this.Cursor = Cursors.Arrow;
                this.mainGrid.CaptureMouse();
                // With the defaults, 64 pixels at scale 1.5 become a minimum of about 42.67 units
                // for the selection cell, which the splitter handlers also respect.
                if (UseMinSize)
                {
                    secondColumn.MinWidth = minWidth/m11;
                    secondRow.MinHeight = minHeight/m22;
                }                
            }
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.isMouseDown)
            {
                // Clamping keeps the selection inside the grid even though the captured mouse can
                // report positions outside it.
                this.endPoint = e.GetPosition(this.mainGrid);
                if (endPoint.X < 0)
                    endPoint.X = 0;
                if (endPoint.X > this.mainGrid.ActualWidth)
                    endPoint.X = this.mainGrid.ActualWidth;
                if (endPoint.Y < 0)
                    endPoint.Y = 0;
                if (endPoint.Y > this.mainGrid.ActualHeight)
                    endPoint.Y = this.mainGrid.ActualHeight;

                // Abs and Min let the user drag in any direction: begin (300,200) and end (100,50)
                // give left offset 100, width 200, top offset 50 and height 150.
                secondColumn.Width = new GridLength(Math.Abs(endPoint.X - beginPoint.X));
                secondRow.Height = new GridLength(Math.Abs(endPoint.Y - beginPoint.Y));
                firstRow.Height = new GridLength(Math.Min(beginPoint.Y, endPoint.Y));
                firstColumn.Width = new GridLength(Math.Min(beginPoint.X, endPoint.X));
                // Handles a release seen as a move, finishing the draw the same way
                // Window_MouseLeftButtonUp does so the splitters still appear.
                if (e.LeftButton == MouseButtonState.Released)
                {
                    isMouseDown = false;
                    this.BorderCapture.Visibility = Visibility.Visible;
                    this.mainGrid.ReleaseMouseCapture();
                    topSplitter.Visibility = Visibility.Visible;
                    bottomSplitter.Visibility = Visibility.Visible;
                    leftSplitter.Visibility = Visibility.Visible;
                    rightSplitter.Visibility = Visibility.Visible;
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ends the initial draw; after this the rectangle can be changed only through the
        /// splitters.
        /// </summary>
        private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.isMouseDown)
            {
                isMouseDown = false;
                BorderCapture.Visibility = Visibility.Visible;
                this.mainGrid.ReleaseMouseCapture();
                topSplitter.Visibility = Visibility.Visible;
                bottomSplitter.Visibility = Visibility.Visible;
                leftSplitter.Visibility = Visibility.Visible;
                rightSplitter.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// PointToScreen already returns device pixels for the top-left corner, so only the size,
        /// taken from the cells' ActualWidth and ActualHeight in units, is multiplied by this
        /// window's own scale; a 200x150 cell at 1.5 becomes 300x225 pixels.
        /// </summary>
        private void SetCaptureArea()
        {
          
            PresentationSource source = PresentationSource.FromVisual(this);
            double m11=1,m22=1;
            if (source != null)
            {
                m11 = source.CompositionTarget.TransformToDevice.M11;
                m22 = source.CompositionTarget.TransformToDevice.M22;            
    
            }
            SelectedRect = new Rect(this.PointToScreen(new Point(firstColumn.ActualWidth, firstRow.ActualHeight)), new Size(secondColumn.ActualWidth*m11, secondRow.ActualHeight*m22));
        }

        /// <summary>
        /// Records the OK event and sets SelectedRect before closing, so a caller reading it after
        /// the dialog returns sees the final area.
        /// </summary>
        private void CaptureClick(object sender, RoutedEventArgs e)
        {
            base.GaSendEvent(ScreenName, "OK");
            this.SetCaptureArea();
            this.DialogResult = true;
            this.Close();
            e.Handled = true;
        }

        /// <summary>
        /// Records the cancel event; SelectedRect is left as it was.
        /// </summary>
        private void CancelClick(object sender, RoutedEventArgs e)
        {
            base.GaSendEvent(ScreenName, "Cancel");
            this.DialogResult = false;
            this.Close();
            e.Handled = true;
        }

        /// <summary>
        /// Moving the top edge shifts height between firstRow and secondRow so the bottom edge
        /// stays put; firstRow 50, secondRow 150 and VerticalChange -20 give 30 and 170. The change
        /// is skipped unless the top margin stays positive, the selection stays above its
        /// MinHeight, and some grid height remains below the selection.
        /// </summary>
        private void Top_DragDelta(object sender, DragDeltaEventArgs e)
        {
            double yadjust = firstRow.ActualHeight + e.VerticalChange;
            double yadjust2 = secondRow.ActualHeight - e.VerticalChange;
            if ((yadjust > 0) && (yadjust2 > (secondRow.MinHeight)) && (((this.mainGrid.ActualHeight - yadjust) - yadjust2) > 0))
            {
                firstRow.Height = new GridLength(yadjust);
                secondRow.Height = new GridLength(yadjust2);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Moving the left edge shifts width between firstColumn and secondColumn so the right edge
        /// stays put, with the same three checks on widths.
        /// </summary>
        private void Lft_DragDelta(object sender, DragDeltaEventArgs e)
        {
            double xadjust = firstColumn.ActualWidth + e.HorizontalChange;
            double xadjust2 = secondColumn.ActualWidth - e.HorizontalChange;
            if ((xadjust > 0) && (xadjust2 > (secondColumn.MinWidth)) && (((this.mainGrid.ActualWidth - xadjust) - xadjust2) > 0))
            {
                firstColumn.Width = new GridLength(xadjust);
                secondColumn.Width = new GridLength(xadjust2);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Moving the right edge shifts width between secondColumn and thirdColumn so the left edge
        /// stays put; the selection must stay above MinWidth, the right margin positive, and some
        /// width left over.
        /// </summary>
        private void Rgt_DragDelta(object sender, DragDeltaEventArgs e)
        {
            double xadjust = secondColumn.ActualWidth + e.HorizontalChange;
            double xadjust2 = thirdColumn.ActualWidth - e.HorizontalChange;
            if ((xadjust > (secondColumn.MinWidth)) && (xadjust2 > 0) && (((this.mainGrid.ActualWidth - xadjust) - xadjust2) > 0))
            {
                secondColumn.Width = new GridLength(xadjust);
                thirdColumn.Width = new GridLength(xadjust2);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Moving the bottom edge shifts height between secondRow and thirdRow so the top edge
        /// stays put, with the checks mirrored from the right-edge handler.
        /// </summary>
        private void Btm_DragDelta(object sender, DragDeltaEventArgs e)
        {
            double yadjust = secondRow.ActualHeight + e.VerticalChange;
            double yadjust2 = thirdRow.ActualHeight - e.VerticalChange;
            if ((yadjust > (secondRow.MinHeight)) && (yadjust2 > 0) && (((this.mainGrid.ActualHeight - yadjust) - yadjust2) > 0))
            {
                secondRow.Height = new GridLength(yadjust);
                thirdRow.Height = new GridLength(yadjust2);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Corner handlers run the two edge checks separately, so a drag that breaks a limit on one
        /// axis still applies its movement on the other.
        /// </summary>
        private void TopLeft_DragDelta(object sender, DragDeltaEventArgs e)
        {
            double yadjust = firstRow.ActualHeight + e.VerticalChange;
            double yadjust2 = secondRow.ActualHeight - e.VerticalChange;
            double xadjust = firstColumn.ActualWidth + e.HorizontalChange;
            double xadjust2 = secondColumn.ActualWidth - e.HorizontalChange;
            if ((yadjust > 0) && (yadjust2 > (secondRow.MinHeight)) && (((this.mainGrid.ActualHeight - yadjust) - yadjust2) > 0))
            {
                firstRow.Height = new GridLength(yadjust);
                secondRow.Height = new GridLength(yadjust2);
            }
            if ((xadjust > 0) && (xadjust2 > (secondColumn.MinWidth)) && (((this.mainGrid.ActualWidth - xadjust) - xadjust2) > 0))
            {
                firstColumn.Width = new GridLength(xadjust);
                secondColumn.Width = new GridLength(xadjust2);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Combines the top-edge rule for rows with the right-edge rule for columns.
        /// </summary>
        private void TopRight_DragDelta(object sender, DragDeltaEventArgs e)
        {
            double yadjust = firstRow.ActualHeight + e.VerticalChange;
            double yadjust2 = secondRow.ActualHeight - e.VerticalChange;
            double xadjust = secondColumn.ActualWidth + e.HorizontalChange;
            double xadjust2 = thirdColumn.ActualWidth - e.HorizontalChange;
            if ((yadjust > 0) && (yadjust2 > (secondRow.MinHeight)) && (((this.mainGrid.ActualHeight - yadjust) - yadjust2) > 0))
            {
                firstRow.Height = new GridLength(yadjust);
                secondRow.Height = new GridLength(yadjust2);
            }
            if ((xadjust > (secondColumn.MinWidth)) && (xadjust2 > 0) && (((this.mainGrid.ActualWidth - xadjust) - xadjust2) > 0))
            {
                secondColumn.Width = new GridLength(xadjust);
                thirdColumn.Width = new GridLength(xadjust2);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Combines the bottom-edge rule for rows with the left-edge rule for columns.
        /// </summary>
        private void BottomLeft_DragDelta(object sender, DragDeltaEventArgs e)
        {
            double yadjust = secondRow.ActualHeight + e.VerticalChange;
            double yadjust2 = thirdRow.ActualHeight - e.VerticalChange;
            double xadjust = firstColumn.ActualWidth + e.HorizontalChange;
            double xadjust2 = secondColumn.ActualWidth - e.HorizontalChange;
            if ((yadjust > (secondRow.MinHeight)) && (yadjust2 > 0) && (((this.mainGrid.ActualHeight - yadjust) - yadjust2) > 0))
            {
                secondRow.Height = new GridLength(yadjust);
                thirdRow.Height = new GridLength(yadjust2);
            }
            if ((xadjust > 0) && (xadjust2 > (secondColumn.MinWidth)) && (((this.mainGrid.ActualWidth - xadjust) - xadjust2) > 0))
            {
                firstColumn.Width = new GridLength(xadjust);
                secondColumn.Width = new GridLength(xadjust2);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Combines the bottom-edge rule for rows with the right-edge rule for columns, so the
        /// top-left corner stays fixed.
        /// </summary>
        private void BottomRight_DragDelta(object sender, DragDeltaEventArgs e)
        {
            double yadjust = secondRow.ActualHeight + e.VerticalChange;
            double yadjust2 = thirdRow.ActualHeight - e.VerticalChange;
            double xadjust = secondColumn.ActualWidth + e.HorizontalChange;
            double xadjust2 = thirdColumn.ActualWidth - e.HorizontalChange;
            if ((yadjust > (secondRow.MinHeight)) && (yadjust2 > 0) && (((this.mainGrid.ActualHeight - yadjust) - yadjust2) > 0))
            {
                secondRow.Height = new GridLength(yadjust);
                thirdRow.Height = new GridLength(yadjust2);
            }
            if ((xadjust > (secondColumn.MinWidth)) && (xadjust2 > 0) && (((this.mainGrid.ActualWidth - xadjust) - xadjust2) > 0))
            {
                secondColumn.Width = new GridLength(xadjust);
                thirdColumn.Width = new GridLength(xadjust2);
            }
            e.Handled = true;
        }
    }
}
