using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using WindowsFormsScreen = System.Windows.Forms.Screen;
using QuadaNorLib;

namespace QuadaNor
{
    /// <summary>
    /// Interaction logic for SelectRectWindow4.xaml
    /// </summary>
    public partial class SelectRectWindow4 : GoogleAnalyticsWindow
    {
        
        /// <summary>
        /// Selection rectangle in screen device pixels, filled by SetCaptureArea from the grid's
        /// first and second row and column; it is meaningful only after the OK path has run.
        /// </summary>
        public Rect SelectedRect { get; set; }
        /// <summary>
        /// One window per entry of WindowsFormsScreen.AllScreens, indexed by screen number and
        /// shared by every instance; the window that started the set sits at its own screen's
        /// index.
        /// </summary>
        private static SelectRectWindow4[] SelectRectWindows = null;
        /// <summary>
        /// Static so that OK or Cancel on any of the per-screen windows reaches the single callback
        /// that the first window was given.
        /// </summary>
        private static EventHandler SelectRectHandled = null;
        /// <summary>
        /// Stays -1 until the constructor resolves the screen; SetCaptureArea copies it to
        /// ScreenCapturing.CaptureScreenNo.
        /// </summary>
        private int ScreenNo = -1;
        private WindowsFormsScreen formsScreen;

        public SelectRectWindow4(int sn = -1, EventHandler handled = null)
        {
            InitializeComponent();

            // Only the first window (sn < 0) stores the callback; the extra windows are built with
            // a screen number and no handler, so they never overwrite it.
            if (sn < 0 && handled != null) SelectRectHandled = handled;
            System.Windows.Input.Cursor MyCursor = new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("cross_r.cur", UriKind.Relative)).Stream);
            this.Cursor = MyCursor;
            // The DPI scale comes from the view held in the DataContext, because this window has
            // no presentation source of its own before it is shown; without one the scale stays
            // 1.0.
            PresentationSource pSource1 = PresentationSource.FromVisual((Visual)((QuadaNor.ViewModel.MainViewModel)DataContext).View);
            double scaleX1 = 1.0, scaleY1 = 1.0;
            if (pSource1 != null) { scaleX1 = pSource1.CompositionTarget.TransformToDevice.M11; scaleY1 = pSource1.CompositionTarget.TransformToDevice.M22; }
            // When a screenshot already exists, its bitmap for this screen becomes the frozen
            // background; the first window reuses the last captured screen, and each extra window
            // uses its own index.
            if (ScreenCapturing.isCaptured == true)
            {
                    if (sn < 0 )
                    {
                        imgBackground.Source = ScreenCapturing.Convert(ScreenCapturing.ScreenBitmaps[ScreenCapturing.CaptureScreenNo]);
                        formsScreen = ScreenCapturing.CaptureScreen;
                        ScreenNo = ScreenCapturing.CaptureScreenNo;
                    }
                    else
                    {
                        imgBackground.Source = ScreenCapturing.Convert(ScreenCapturing.ScreenBitmaps[sn]);
                        formsScreen = WindowsFormsScreen.AllScreens[sn];
                        ScreenNo = sn;
                    }

            }
            else
            {
                if (sn < 0)
                {
                    // With no screenshot, the first window goes to the monitor under the mouse;
                    // the index comes from scanning the AllScreens bounds, and ScreenNo stays -1
                    // if no bounds contain the point.
                    System.Drawing.Point mP = System.Windows.Forms.Control.MousePosition;
                    formsScreen = WindowsFormsScreen.FromPoint(mP);
                    for (int j = 0; j < WindowsFormsScreen.AllScreens.Length; j++)
                    {
                        if (WindowsFormsScreen.AllScreens[j].Bounds.Contains(mP))
                        { ScreenNo = j; break; }
                    }
                }
                else
                {
                    formsScreen = WindowsFormsScreen.AllScreens[sn];
                    ScreenNo = sn;
                }
            }

            //If selecter for all screens required
            if (sn < 0 )
            {
                // Builds the companion windows only once: each one is constructed with an index of
                // 0 or more, so its own constructor skips this block and the recursion stops after
                // one level.
                SelectRectWindows = new SelectRectWindow4[WindowsFormsScreen.AllScreens.Length];
                for (int i = 0; i < WindowsFormsScreen.AllScreens.Length; i++)
                {
                    if (i != ScreenNo)
                    {
                        SelectRectWindow4 sr = new SelectRectWindow4(i);
                        sr.Show();
                        SelectRectWindows[i] = sr;
                    }
                    else { SelectRectWindows[i] = this;   }
                }
            }
            // Screen bounds are in device pixels and WPF positions are in DIPs, so they are
            // divided by the scale; at 1.5 a 1920-pixel-wide screen gives a Width of 1280.
            this.Left = formsScreen.Bounds.Left / scaleX1;
            this.Top = formsScreen.Bounds.Top / scaleY1;
            this.Width = formsScreen.Bounds.Width / scaleX1;
            this.Height = formsScreen.Bounds.Height / scaleY1;
        }


        /// <summary>
        /// Grid-relative corners of the drag; beginPoint is fixed on mouse down and endPoint
        /// follows the mouse.
        /// </summary>
        private System.Windows.Point beginPoint;
        private System.Windows.Point endPoint;
        private bool isMouseDown = false;
        /// <summary>
        /// Set once a drag begins, or when the window is told to close, so that only one drag per
        /// window can ever start.
        /// </summary>
        private bool started = false;
        /// <summary>
        /// Marks the window where the user began dragging; its Closed handler is the one that
        /// clears the shared window array.
        /// </summary>
        private bool lastW = false;

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (started == false)
            {
                // The first press starts the selection here and takes mouse capture so moves
                // outside the grid still arrive; every other screen's window is then closed
                // through noNeedToHandle.
                lastW = true;
                beginPoint = e.GetPosition(mainGrid);
                isMouseDown = true;

                started = true;
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                mainGrid.CaptureMouse();
                if (SelectRectWindows != null)
                {
                    foreach (SelectRectWindow4 oW in SelectRectWindows) if (oW != this) oW.noNeedToHandle();
                }
            }

            
        }


        private void Window_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (isMouseDown == true)
            {
                endPoint = e.GetPosition(mainGrid);
                // The end point is clamped to the grid so the column and row sizes below can't go
                // negative or exceed the window.
                if (endPoint.X <0) endPoint.X = 0;
                if (endPoint.X > mainGrid.ActualWidth) endPoint.X = mainGrid.ActualWidth;
                if (endPoint.Y < 0) endPoint.Y = 0;
                if (endPoint.Y > mainGrid.ActualHeight) endPoint.Y = mainGrid.ActualHeight;
                
                // The grid's three columns and rows frame the selection: the first holds the
                // offset and the second holds the size. Begin (100,50) and end (40,80) give a
                // first column of 40, a second column of 60, a first row of 50 and a second row of
                // 30.
                secondColumn.Width = new GridLength(Math.Abs(endPoint.X - beginPoint.X));
                secondRow.Height = new GridLength(Math.Abs(endPoint.Y - beginPoint.Y));
                firstRow.Height = new GridLength(Math.Min(beginPoint.Y, endPoint.Y));
                firstColumn.Width = new GridLength(Math.Min(beginPoint.X, endPoint.X));

                // A move that arrives with the button already up ends the drag just as
                // MouseLeftButtonUp does, showing the border and the four splitters for adjusting
                // the selection.
                if (e.LeftButton == MouseButtonState.Released)
                {
                    isMouseDown = false;
                    BorderCapture.Visibility = Visibility.Visible;
                    mainGrid.ReleaseMouseCapture();
                    topSplitter.Visibility = Visibility.Visible;
                    bottomSplitter.Visibility = Visibility.Visible;
                    leftSplitter.Visibility = Visibility.Visible;
                    rightSplitter.Visibility = Visibility.Visible;
                }
                e.Handled = true;
            }
        }

        private void Window_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (isMouseDown == true)
            {
                isMouseDown = false;
                BorderCapture.Visibility = Visibility.Visible;
                mainGrid.ReleaseMouseCapture();
                topSplitter.Visibility = Visibility.Visible;
                bottomSplitter.Visibility = Visibility.Visible;
                leftSplitter.Visibility = Visibility.Visible;
                rightSplitter.Visibility = Visibility.Visible;
            }

        }

        /// <summary>
        /// Converts the selected grid cell to screen pixels and publishes the chosen screen to
        /// ScreenCapturing for later captures.
        /// </summary>
        private void SetCaptureArea()
        {
            PresentationSource pSource = PresentationSource.FromVisual(this);
            double scaleX = 1.0, scaleY = 1.0;
            if (pSource != null) { scaleX = pSource.CompositionTarget.TransformToDevice.M11; scaleY = pSource.CompositionTarget.TransformToDevice.M22; }
            // PointToScreen already returns device pixels, so only the size is multiplied by the
            // scale; at 1.5 a 200-DIP-wide cell becomes 300 pixels.
            SelectedRect = new Rect(PointToScreen(new System.Windows.Point(firstColumn.ActualWidth , firstRow.ActualHeight)), new System.Windows.Size(secondColumn.ActualWidth * scaleX, secondRow.ActualHeight*scaleY));
            ScreenCapturing.CaptureScreen = formsScreen;
            ScreenCapturing.CaptureScreenNo = ScreenNo;
        }
 
   
        /// <summary>
        /// True only after the OK path; the callback reads it, together with SelectedRect, to tell
        /// OK from Cancel.
        /// </summary>
        public bool SelResult = false;
        private void CaptureClick(object sender, RoutedEventArgs e)
        {
            GaSendEvent(ScreenName, "OK");

            // The area is computed before Close, while the window still has the presentation
            // source that PointToScreen and the scale lookup need.
            SetCaptureArea();
            SelResult = true;
            this.Close();
            e.Handled = true;
            // Dropping the background image releases the reference to the screenshot once the
            // window has closed.
            imgBackground.Source = null;
            // The sender is this window, so the callback can read SelResult and SelectedRect from
            // it.
            if (SelectRectHandled != null) SelectRectHandled(this, new System.EventArgs());
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            GaSendEvent(ScreenName, "Cancel");

            // Cancel leaves SelectedRect and the ScreenCapturing screen untouched and only reports
            // false.
            SelResult = false;
            this.Close();
            e.Handled = true;
            imgBackground.Source = null;
            if (SelectRectHandled != null) SelectRectHandled(this, new System.EventArgs());
        }

        
    


        #region Splitter Update

        /// <summary>
        /// Called on the windows of the other screens when a drag starts elsewhere; setting started
        /// first keeps a late click from starting a second selection.
        /// </summary>
        private void noNeedToHandle()
        {
            started = true; this.Close();
        }

        /// <summary>
        /// Moving the top edge shifts height between the first and second rows, so the bottom edge
        /// stays put. For example, rows of 100 and 200 with a change of -30 become 70 and 230.
        /// </summary>
        private void Top_DragDelta(object sender, DragDeltaEventArgs e)
        {
            double newHeightFirst = firstRow.ActualHeight + e.VerticalChange;
            double newHeightSecond = secondRow.ActualHeight - e.VerticalChange;
            // Both rows must stay positive, and the difference check keeps the third row positive
            // too, so the selection never collapses or leaves the grid; a rejected step changes
            // nothing.
            if (newHeightFirst > 0 && newHeightSecond > 0)
            {
                if (mainGrid.ActualHeight - newHeightFirst - newHeightSecond > 0)
                {
                    firstRow.Height = new GridLength(newHeightFirst);
                    secondRow.Height = new GridLength(newHeightSecond);
                }
            }
            e.Handled = true;
        }

        private void Lft_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // The left edge trades width between the first and second columns; the same three
            // positivity rules as the top edge apply.
            double newWidthFirst = firstColumn.ActualWidth + e.HorizontalChange;
            double newWidthSecond = secondColumn.ActualWidth - e.HorizontalChange;
            if (newWidthFirst > 0 && newWidthSecond > 0)
            {

                if (mainGrid.ActualWidth - newWidthFirst - newWidthSecond > 0)
                {
                    firstColumn.Width = new GridLength(newWidthFirst);
                    secondColumn.Width = new GridLength(newWidthSecond);
                }
            }
            e.Handled = true;
        }

        private void Rgt_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // The right edge trades width between the second and third columns, so the selection's
            // left side stays fixed.
            double newWidthSecond = secondColumn.ActualWidth + e.HorizontalChange;
            double newWidthThird = thirdColumn.ActualWidth - e.HorizontalChange;
            if (newWidthSecond > 0 && newWidthThird > 0)
            {
                if (mainGrid.ActualWidth - newWidthSecond - newWidthThird > 0)
                {
                    secondColumn.Width = new GridLength(newWidthSecond);
                    thirdColumn.Width = new GridLength(newWidthThird);
                }
            }
            e.Handled = true;
        }

        private void Btm_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // The bottom edge trades height between the second and third rows, keeping the top of
            // the selection fixed.
            double newHeightSecond = secondRow.ActualHeight + e.VerticalChange;
            double newHeightThird = thirdRow.ActualHeight - e.VerticalChange;
            if (newHeightSecond > 0 && newHeightThird > 0)
            {
                if (mainGrid.ActualHeight - newHeightSecond - newHeightThird > 0)
                {
                    secondRow.Height = new GridLength(newHeightSecond);
                    thirdRow.Height = new GridLength(newHeightThird);
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Corner handles apply the vertical and the horizontal rule separately, so a step that
        /// breaks one axis's limits can still move the other axis.
        /// </summary>
        private void TopLeft_DragDelta(object sender, DragDeltaEventArgs e)
        {
            double newHeightFirst = firstRow.ActualHeight + e.VerticalChange;
            double newHeightSecond = secondRow.ActualHeight - e.VerticalChange;
            if (newHeightFirst > 0 && newHeightSecond > 0)
            {
                if (mainGrid.ActualHeight - newHeightFirst - newHeightSecond > 0)
                {
                    firstRow.Height = new GridLength(newHeightFirst);
                    secondRow.Height = new GridLength(newHeightSecond);
                }
            }
            double newWidthFirst = firstColumn.ActualWidth + e.HorizontalChange;
            double newWidthSecond = secondColumn.ActualWidth - e.HorizontalChange;
            if (newWidthFirst > 0 && newWidthSecond > 0)
            {
                if (mainGrid.ActualWidth - newWidthFirst - newWidthSecond > 0)
                {
                    firstColumn.Width = new GridLength(newWidthFirst);
                    secondColumn.Width = new GridLength(newWidthSecond);
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// The top-right corner combines the top-edge row rule with the right-edge column rule.
        /// </summary>
        private void TopRight_DragDelta(object sender, DragDeltaEventArgs e)
        {
            double newHeightFirst = firstRow.ActualHeight + e.VerticalChange;
            double newHeightSecond = secondRow.ActualHeight - e.VerticalChange;
            if (newHeightFirst > 0 && newHeightSecond > 0)
            {
                if (mainGrid.ActualHeight - newHeightFirst - newHeightSecond > 0)
                {
                    firstRow.Height = new GridLength(newHeightFirst);
                    secondRow.Height = new GridLength(newHeightSecond);
                }
            }
            double newWidthSecond = secondColumn.ActualWidth + e.HorizontalChange;
            double newWidthThird = thirdColumn.ActualWidth - e.HorizontalChange;
            if (newWidthSecond > 0 && newWidthThird > 0)
            {
                if (mainGrid.ActualWidth - newWidthSecond - newWidthThird > 0)
                {
                    secondColumn.Width = new GridLength(newWidthSecond);
                    thirdColumn.Width = new GridLength(newWidthThird);
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// The bottom-left corner combines the bottom-edge row rule with the left-edge column rule.
        /// </summary>
        private void BottomLeft_DragDelta(object sender, DragDeltaEventArgs e)
        {
            double newHeightSecond = secondRow.ActualHeight + e.VerticalChange;
            double newHeightThird = thirdRow.ActualHeight - e.VerticalChange;
            if (newHeightSecond > 0 && newHeightThird > 0)
            {
                if (mainGrid.ActualHeight - newHeightSecond - newHeightThird > 0)
                {
                    secondRow.Height = new GridLength(newHeightSecond);
                    thirdRow.Height = new GridLength(newHeightThird);
                }
            }
            double newWidthFirst = firstColumn.ActualWidth + e.HorizontalChange;
            double newWidthSecond = secondColumn.ActualWidth - e.HorizontalChange;
            if (newWidthFirst > 0 && newWidthSecond > 0)
            {
                if (mainGrid.ActualWidth - newWidthFirst - newWidthSecond > 0)
                {
                    firstColumn.Width = new GridLength(newWidthFirst);
                    secondColumn.Width = new GridLength(newWidthSecond);
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// The bottom-right corner moves only the far edges, so the selection's top-left corner
        /// stays where it is.
        /// </summary>
        private void BottomRight_DragDelta(object sender, DragDeltaEventArgs e)
        {
            double newHeightSecond = secondRow.ActualHeight + e.VerticalChange;
            double newHeightThird = thirdRow.ActualHeight - e.VerticalChange;
            if (newHeightSecond > 0 && newHeightThird > 0)
            {
                if (mainGrid.ActualHeight - newHeightSecond - newHeightThird > 0)
                {
                    secondRow.Height = new GridLength(newHeightSecond);
                    thirdRow.Height = new GridLength(newHeightThird);
                }
            }
            double newWidthSecond = secondColumn.ActualWidth + e.HorizontalChange;
            double newWidthThird = thirdColumn.ActualWidth - e.HorizontalChange;
            if (newWidthSecond > 0 && newWidthThird > 0)
            {
                if (mainGrid.ActualWidth - newWidthSecond - newWidthThird > 0)
                {
                    secondColumn.Width = new GridLength(newWidthSecond);
                    thirdColumn.Width = new GridLength(newWidthThird);
                }
            }
            e.Handled = true;
        }
        #endregion

        private void googleAnalyticsWindow_Closed(object sender, EventArgs e)
        {
            // Only the window where the drag began clears the shared array, so closing the other
            // screens' windows keeps the array alive for the remaining one.
            if(lastW == true) SelectRectWindows = null;
        }

        /// <summary>
        /// Closes every window in the shared set, including this one; lastW is cleared first so
        /// their Closed handlers don't touch the array, which is cleared here afterwards.
        /// </summary>
        public void allClose()
        {
            if (SelectRectWindows != null)
            {
                foreach (SelectRectWindow4 oW in SelectRectWindows) { oW.lastW = false; oW.Close(); }
            }
            SelectRectWindows = null;
        }

        /// <summary>
        /// Shows the main grid on every window in the shared set; without a set nothing changes.
        /// </summary>
        public void allResponsible()
        {
            if (SelectRectWindows != null)
            {
                foreach (SelectRectWindow4 oW in SelectRectWindows) { oW.mainGrid.Visibility = Visibility.Visible; }
            }
        }
    }
}
