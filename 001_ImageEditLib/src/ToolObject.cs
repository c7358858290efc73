/*
 * Gives the tools derived from it their select, move and marquee behavior. A press on a shape
 * selects it and a drag moves it, and a press on empty canvas starts a rubber-band marquee. Shift
 * toggles shapes in or out of the selection, and Ctrl at drag start duplicates the selection.
 * OnMouseDown records the press on the EditCanvas (_isDown, _startPoint), OnMouseMove starts
 * dragging past the system drag distance and then moves shapes or grows the marquee, and OnMouseUp
 * turns the marquee into a selection or finishes a created shape. Gesture state is split between
 * canvas fields and this object's flags.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using ImageEditLib.Properties;

namespace ImageEditLib
{
    /// <summary>
    /// Subclasses set ToolCursor in their constructors; SetCursor applies it to the canvas.
    /// </summary>
    public abstract class ToolObject : Tool
    {
        // Member variables.

        private Cursor toolCursor;
        /// <summary>
        /// Marquee pair: rectW is solid white and rectB dashed black, both created at drag start
        /// and kept at identical bounds. OnMouseUp reads the bounds from rectW and then deletes
        /// both.
        /// </summary>
        private MyRectangle rectW = null;
        private MyRectangle rectB = null;
        /// <summary>
        /// True when Shift was held at the press; OnMouseUp then toggles marquee hits instead of
        /// adding them.
        /// </summary>
        private bool shiftKey = false;
        /// <summary>
        /// groupSel marks a press on empty canvas that may become a marquee. groupSel2 is set only
        /// once the drag threshold is passed and the rectangles exist, and it is the flag that
        /// OnMouseMove and OnMouseUp test.
        /// </summary>
        private bool groupSel = false;
        private bool groupSel2 = false;
        /// <summary>
        /// When true, OnMouseUp treats the gesture as creating canvas.createdElement instead of
        /// selecting.
        /// </summary>
        protected bool isCreation = false;

        // Other methods

        protected void setIsCreationMode(EditCanvas editCanvas, MouseButtonEventArgs e)
        {
            // The arguments are not read; the flag is set unconditionally.
            isCreation = true;
        }

        // Properties

        protected Cursor ToolCursor
        {
            get { return this.toolCursor; }
            set { this.toolCursor = value; }
        }

        // Mouse Event Handlers

        internal override void OnMouseDown(EditCanvas editCanvas, MouseButtonEventArgs e)
        {
            // Holds the shape under the press; it is set back to null when the press removes a
            // shape from the selection, so that no drag starts.
            FrameworkElement frameworkElement = null;

            // Both flags are recomputed on every press, so a previous gesture's values do not
            // carry over.
            this.shiftKey = false;
            this.groupSel = false;
            // With Shift, a press on a shape toggles that shape alone; a press on empty canvas
            // starts a marquee whose hits will also be toggled.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                this.shiftKey = true;
                if (e.Source != editCanvas)
                {
                    bool bExist;
                    // A press on an adorner means the shape is already selected, so it is resolved
                    // to the adorned shape and marked for removal.
                    if (e.Source is MyAdornerBase)
                    {
                        frameworkElement = (e.Source as MyAdornerBase).AdornedElement as FrameworkElement;
                        bExist = false;
                    }
                    else
                    {
                        frameworkElement = e.Source as FrameworkElement;
                        // A shape with no adorners is not yet selected, so bExist becomes true and
                        // it is added; a shape that has adorners is removed.
                        Adorner[] adorners = AdornerLayer.GetAdornerLayer(frameworkElement).GetAdorners(frameworkElement);
                        if (adorners == null || adorners.Length == 0)
                        {
                            bExist = true;
                        }
                        else
                        {
                            bExist = false;
                        }

                    }

                    if (bExist)
                    {
                        editCanvas.AddAdorner(frameworkElement);
                    }
                    else
                    {
                        // Nulling the element stops the shape just deselected from being dragged.
                        editCanvas.RemoveAdorner(frameworkElement);
                        frameworkElement = null;
                    }

                    if (frameworkElement != null)
                    {
                        // Only a shape just added becomes a drag candidate, anchored at the press
                        // point.
                        editCanvas._isDown = true;
                        editCanvas._startPoint = e.GetPosition(editCanvas);

                        editCanvas.SetAdorner(frameworkElement);
                    }
                    // Marks the routed event handled, so later handlers do not treat it as a press
                    // on the canvas.
                    e.Handled = true;
                }
                else
                {
                    // Shift on empty canvas keeps the current selection, so the marquee can extend
                    // it.
                    editCanvas._isDown = true;
                    editCanvas._startPoint = e.GetPosition(editCanvas);

                    this.groupSel = true;
                }
            }
            else
            {
                // Without Shift, a press on a shape or on its adorner makes that shape the
                // selection and arms a possible drag.
                if (e.Source != editCanvas)
                {
                    editCanvas._isDown = true;
                    editCanvas._startPoint = e.GetPosition(editCanvas);
                    if (e.Source is MyAdornerBase)
                    {
                        frameworkElement = (e.Source as MyAdornerBase).AdornedElement as FrameworkElement;
                    }
                    else
                    {
                        frameworkElement = e.Source as FrameworkElement;
                    }

                    editCanvas.SetAdorner(frameworkElement);
                    e.Handled = true;
                }
                else
                {
                    // A plain press on empty canvas clears the selection before a new marquee.
                    editCanvas.ClearAdorner();
                    editCanvas._isDown = true;
                    editCanvas._startPoint = e.GetPosition(editCanvas);
                    this.groupSel = true;
                }
            }
        }

        internal override void OnMouseMove(EditCanvas editCanvas, MouseEventArgs e)
        {
            // A move does nothing unless a press is in progress.
            if (editCanvas._isDown)
            {
                if (!editCanvas.IsDragging)
                {
                    // Dragging starts only when the pointer moves strictly more than the system
                    // drag distance on either axis, so a plain click never moves or copies
                    // anything. With a distance of 4, a press at (10,10) moved to (14,10) stays a
                    // click, and (15,10) starts a drag.
                    if ((Math.Abs(e.GetPosition(editCanvas).X - editCanvas._startPoint.X) > SystemParameters.MinimumHorizontalDragDistance) ||
                        (Math.Abs(e.GetPosition(editCanvas).Y - editCanvas._startPoint.Y) > SystemParameters.MinimumVerticalDragDistance))
                    {
                        editCanvas.StartDragging();
                        // Marquee start: two 1x1 rectangles are placed at the press point and
                        // grown by later moves.
                        if (this.groupSel == true)
                        {
                            rectW = new MyRectangle();
                            rectW.MyTool = ToolType.Rect;
                            rectW.Height = 1;
                            rectW.Width = 1;
                            rectW.MySize = 1;
                            rectW.MyLineDashed = false;
                            rectW.MyEnumColor = MyColor.White;

                            Canvas.SetLeft(rectW, editCanvas._startPoint.X);
                            Canvas.SetTop(rectW, editCanvas._startPoint.Y);

                            editCanvas.AddShape(rectW);

                            rectB = new MyRectangle();
                            rectB.MyTool = ToolType.Rect;
                            rectB.Height = 1;
                            rectB.Width = 1;
                            rectB.MySize = 1;
                            rectB.MyLineDashed = true;
                            rectB.MyEnumColor = MyColor.Black;

                            Canvas.SetLeft(rectB, editCanvas._startPoint.X);
                            Canvas.SetTop(rectB, editCanvas._startPoint.Y);

                            editCanvas.AddShape(rectB);

                            groupSel2 = true;
                        }
                        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) == true)
                        {
                            if (editCanvas.SelectedElement != null)
                            {
                                // A single selected shape is copied directly; a multi-shape
                                // selection is held in ShapeGroup.
                                if (editCanvas.SelectedElement != editCanvas.ShapeGroup)
                                {
                                    IMyShape myShape = getClone(editCanvas.SelectedElement as IMyShape);

                                    editCanvas.AddShape(myShape as FrameworkElement);
                                    editCanvas.SetAdorner(myShape as FrameworkElement);
                                }
                                else
                                {
                                    MyGroup group = editCanvas.ShapeGroup;
                                    List<IMyShape> shapeList = new List<IMyShape>();

                                    // Members are gathered by walking Children, so the copies are
                                    // added in the originals' canvas order rather than in group
                                    // order.
                                    foreach (var child in editCanvas.Children)
                                    {
                                        foreach (FrameworkElement member in group.members)
                                        {
                                            if (child == member)
                                            {
                                                shapeList.Add(member as IMyShape);
                                                break;
                                            }
                                        }
                                    }

                                    // shapeList is already filled, so clearing the selection here
                                    // does not change which shapes get copied.
                                    editCanvas.ClearAdorner();

                                    foreach (var shape in shapeList)
                                    {
                                        IMyShape myShape = getClone(shape);

                                        editCanvas.AddShape(myShape as FrameworkElement);
                                        editCanvas.AddAdorner(myShape as FrameworkElement);
                                    }
                                }
                            }
                        }
                    }
                }

                if (editCanvas.IsDragging)
                {
                    Point p = e.GetPosition(editCanvas);

                    // Without a marquee, the selection follows the pointer.
                    if (groupSel2 == false)
                    {
                        if (editCanvas.SelectedElement != null)
                        {
                            if (editCanvas.SelectedElement != editCanvas.ShapeGroup)
                            {
                                // The new position is the position at the press plus the pointer's
                                // travel. With _originalTop 50, a press at y 60 and the pointer
                                // now at y 80, the top becomes 80 - (60 - 50) = 70. This relies on
                                // _originalLeft and _originalTop holding the position from the
                                // press.
                                Canvas.SetTop(editCanvas.SelectedElement, p.Y - (editCanvas._startPoint.Y - (editCanvas.SelectedElement as IMyShape)._originalTop));
                                Canvas.SetLeft(editCanvas.SelectedElement, p.X - (editCanvas._startPoint.X - (editCanvas.SelectedElement as IMyShape)._originalLeft));
                            }
                            else
                            {
                                // Every group member shifts by the same delta, so their layout is
                                // kept.
                                foreach (var element in editCanvas.ShapeGroup.members)
                                {
                                    IMyShape shape = element as IMyShape;
                                    Canvas.SetTop(element, p.Y - (editCanvas._startPoint.Y - shape._originalTop));
                                    Canvas.SetLeft(element, p.X - (editCanvas._startPoint.X - shape._originalLeft));
                                }
                            }
                        }
                    }
                    else
                    {
                        // The marquee is normalized so that dragging up or left still gives a
                        // positive size, and the +1 counts both end points. A start of (100,50)
                        // and a pointer at (40,80) give left 40, top 50, width 61 and height 31.
                        double x = Math.Min(editCanvas._startPoint.X, p.X);
                        double y = Math.Min(editCanvas._startPoint.Y, p.Y);
                        double w = Math.Max(p.X, editCanvas._startPoint.X) - Math.Min(p.X, editCanvas._startPoint.X) + 1;
                        double h = Math.Max(p.Y, editCanvas._startPoint.Y) - Math.Min(p.Y, editCanvas._startPoint.Y) + 1;

                        // Both rectangles get identical bounds, so they stay overlaid.
                        rectW.Width = w;
                        rectW.Height = h;
                        Canvas.SetTop(rectW, y);
                        Canvas.SetLeft(rectW, x);

                        rectB.Width = w;
                        rectB.Height = h;
                        Canvas.SetTop(rectB, y);
                        Canvas.SetLeft(rectB, x);
                    }

                    // The move is marked handled only while dragging.
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Builds a new shape of the same kind, keyed on MyTool rather than the runtime type, by
        /// copying the properties each kind is drawn with. For any MyTool value not listed here,
        /// shape stays null and null is returned. Cursor, Effect and brushes are reference
        /// assignments, so the copy shares those objects with the original.
        /// </summary>
        protected IMyShape getClone(IMyShape myShape)
        {
            IMyShape shape = null;

            switch (myShape.MyTool)
            {
                // A text copy carries its font and string but no Width or Height.
                case ToolType.Text:
                    MyTextPath textPath = myShape as MyTextPath;
                    MyTextPath text = new MyTextPath();
                    {
                        text.MyTool = ToolType.Text;
                        text.FontFamily = textPath.FontFamily;
                        text.FontStretch = textPath.FontStretch;

                        Canvas.SetLeft(text, Canvas.GetLeft(textPath));
                        Canvas.SetTop(text, Canvas.GetTop(textPath));

                        text.MySize = textPath.MySize;
                        text.Text = textPath.Text;
                        text.MyStrokewidth = textPath.MyStrokewidth;
                        text.MyLineDashed = textPath.MyLineDashed;
                        text.MyEnumColor = textPath.MyEnumColor;
                        text.Cursor = textPath.Cursor;
                        text.Effect = textPath.Effect;
                    }
                    shape = text;
                    break;

                case ToolType.Rect:
                    MyRectangle rectangle = myShape as MyRectangle;
                    MyRectangle rectangle2 = new MyRectangle();
                    {
                        rectangle2.MyTool = ToolType.Rect;

                        Canvas.SetLeft(rectangle2, Canvas.GetLeft(rectangle));
                        Canvas.SetTop(rectangle2, Canvas.GetTop(rectangle));

                        rectangle2.Width = rectangle.Width;
                        rectangle2.Height = rectangle.Height;
                        rectangle2.MySize = rectangle.MySize;
                        rectangle2.MyLineDashed = rectangle.MyLineDashed;
                        rectangle2.MyEnumColor = rectangle.MyEnumColor;
                        rectangle2.Cursor = rectangle.Cursor;
                        rectangle2.Effect = rectangle.Effect;
                    }
                    shape = rectangle2;
                    break;

                case ToolType.Rectfill:
                    MyRectangle rectfill = myShape as MyRectangle;
                    MyRectangle rectfill2 = new MyRectangle();
                    {
                        rectfill2.MyTool = ToolType.Rectfill;

                        Canvas.SetLeft(rectfill2, Canvas.GetLeft(rectfill));
                        Canvas.SetTop(rectfill2, Canvas.GetTop(rectfill));

                        rectfill2.Width = rectfill.Width;
                        rectfill2.Height = rectfill.Height;
                        rectfill2.MySize = rectfill.MySize;
                        rectfill2.MyLineDashed = rectfill.MyLineDashed;
                        rectfill2.MyEnumColor = rectfill.MyEnumColor;
                        rectfill2.Cursor = rectfill.Cursor;
                        rectfill2.Effect = rectfill.Effect;
                    }
                    shape = rectfill2;
                    break;

                case ToolType.Circle:
                    MyEllipse ellipse = myShape as MyEllipse;
                    MyEllipse ellipse2 = new MyEllipse();
                    {
                        ellipse2.MyTool = ToolType.Circle;

                        Canvas.SetLeft(ellipse2, Canvas.GetLeft(ellipse));
                        Canvas.SetTop(ellipse2, Canvas.GetTop(ellipse));

                        ellipse2.Width = ellipse.Width;
                        ellipse2.Height = ellipse.Height;
                        ellipse2.MySize = ellipse.MySize;
                        ellipse2.MyLineDashed = ellipse.MyLineDashed;
                        ellipse2.MyEnumColor = ellipse.MyEnumColor;
                        ellipse2.Cursor = ellipse.Cursor;
                        ellipse2.Effect = ellipse.Effect;
                    }
                    shape = ellipse2;
                    break;

                case ToolType.Circlefill:
                    MyEllipse circlefill = myShape as MyEllipse;
                    MyEllipse circlefill2 = new MyEllipse();
                    {
                        circlefill2.MyTool = ToolType.Circlefill;

                        Canvas.SetLeft(circlefill2, Canvas.GetLeft(circlefill));
                        Canvas.SetTop(circlefill2, Canvas.GetTop(circlefill));

                        circlefill2.Width = circlefill.Width;
                        circlefill2.Height = circlefill.Height;
                        circlefill2.MySize = circlefill.MySize;
                        circlefill2.MyLineDashed = circlefill.MyLineDashed;
                        circlefill2.MyEnumColor = circlefill.MyEnumColor;
                        circlefill2.Cursor = circlefill.Cursor;
                        circlefill2.Effect = circlefill.Effect;
                    }
                    shape = circlefill2;
                    break;

                // Lines and arrows are also defined by their end points X1 through Y2, besides the
                // canvas offset.
                case ToolType.Line:
                    MyLine line = myShape as MyLine;
                    MyLine line2 = new MyLine();
                    {
                        line2.MyTool = ToolType.Line;

                        Canvas.SetLeft(line2, Canvas.GetLeft(line));
                        Canvas.SetTop(line2, Canvas.GetTop(line));

                        line2.MySize = line.MySize;
                        line2.MyLineDashed = line.MyLineDashed;
                        line2.MyEnumColor = line.MyEnumColor;
                        line2.X1 = line.X1;
                        line2.Y1 = line.Y1;
                        line2.X2 = line.X2;
                        line2.Y2 = line.Y2;
                        line2.Cursor = line.Cursor;
                        line2.Effect = line.Effect;
                    }
                    shape = line2;
                    break;

                case ToolType.Arrow:
                    MyArrow arrow = myShape as MyArrow;
                    MyArrow arrow2 = new MyArrow();
                    {
                        arrow2.MyTool = ToolType.Arrow;

                        Canvas.SetLeft(arrow2, Canvas.GetLeft(arrow));
                        Canvas.SetTop(arrow2, Canvas.GetTop(arrow));

                        arrow2.MySize = arrow.MySize;
                        arrow2.MyLineDashed = arrow.MyLineDashed;
                        arrow2.MyEnumColor = arrow.MyEnumColor;
                        arrow2.X1 = arrow.X1;
                        arrow2.Y1 = arrow.Y1;
                        arrow2.X2 = arrow.X2;
                        arrow2.Y2 = arrow.Y2;
                        arrow2.Cursor = arrow.Cursor;
                        arrow2.Effect = arrow.Effect;
                    }
                    shape = arrow2;
                    break;
                    
                // Spot shapes copy stroke, fill, opacity and corner radii rather than MySize and
                // MyEnumColor, the same properties that ToolSpotrect and ToolSpotcircle set.
                case ToolType.Spotrect:
                    MyRectangle spotrect = myShape as MyRectangle;
                    MyRectangle spotrect2 = new MyRectangle();
                    {
                        spotrect2.MyTool = ToolType.Spotrect;

                        Canvas.SetLeft(spotrect2, Canvas.GetLeft(spotrect));
                        Canvas.SetTop(spotrect2, Canvas.GetTop(spotrect));

                        spotrect2.Width = spotrect.Width;
                        spotrect2.Height = spotrect.Height;
                        spotrect2.RadiusX = spotrect.RadiusX;
                        spotrect2.RadiusY = spotrect.RadiusY;
                        spotrect2.Stroke = spotrect.Stroke;
                        spotrect2.StrokeThickness = spotrect.StrokeThickness;
                        spotrect2.Fill = spotrect.Fill;
                        spotrect2.Cursor = spotrect.Cursor;
                        spotrect2.Opacity = spotrect.Opacity;
                    }
                    shape = spotrect2;
                    break;

                case ToolType.Spotcircle:
                    MyEllipse spotellipse = myShape as MyEllipse;
                    MyEllipse spotellipse2 = new MyEllipse();
                    {
                        spotellipse2.MyTool = ToolType.Spotcircle;

                        Canvas.SetLeft(spotellipse2, Canvas.GetLeft(spotellipse));
                        Canvas.SetTop(spotellipse2, Canvas.GetTop(spotellipse));

                        spotellipse2.Width = spotellipse.Width;
                        spotellipse2.Height = spotellipse.Height;
                        spotellipse2.Stroke = spotellipse.Stroke;
                        spotellipse2.StrokeThickness = spotellipse.StrokeThickness;
                        spotellipse2.Fill = spotellipse.Fill;
                        spotellipse2.Cursor = spotellipse.Cursor;
                        spotellipse2.Opacity = spotellipse.Opacity;
                    }
                    shape = spotellipse2;
                    break;
                // The mosaic copy is bound to the same EditCanvas as its source, and no Effect is
                // copied.
                case ToolType.Shade:
                    MyMosaic mosaic = myShape as MyMosaic;
                    MyMosaic mosaic2 = new MyMosaic(mosaic.editCanvas);
                    {
                        mosaic2.MyTool = ToolType.Shade;

                        Canvas.SetLeft(mosaic2, Canvas.GetLeft(mosaic));
                        Canvas.SetTop(mosaic2, Canvas.GetTop(mosaic));

                        mosaic2.Width = mosaic.Width;
                        mosaic2.Height = mosaic.Height;
                        mosaic2.MySize = mosaic.MySize;
                        mosaic2.MyLineDashed = mosaic.MyLineDashed;
                        mosaic2.MyEnumColor = mosaic.MyEnumColor;
                        mosaic2.Cursor = mosaic.Cursor;
                    }
                    shape = mosaic2;
                    break;
            }

            if (shape != null)
            {
                // Carrying over the press-time position lets OnMouseMove offset the copy from
                // where its original stood.
                shape._originalLeft = myShape._originalLeft;
                shape._originalTop = myShape._originalTop;
            }

            return shape;
        }

        /// <summary>
        /// Ends a gesture in one of three ways: creation mode hands the new shape to the selection,
        /// a marquee drag selects what it encloses, and anything else just stops dragging.
        /// </summary>
        internal override void OnMouseUp(EditCanvas editCanvas, MouseButtonEventArgs e)
        {
            // The created shape is selected and the canvas is switched to the Pointer tool. This
            // path returns early, so shiftKey is not cleared and the event is not marked handled.
            if (this.isCreation)
            {
                editCanvas.SetAdorner(editCanvas.createdElement);
                editCanvas.StopDragging();
                editCanvas.createdElement = null;
                editCanvas.Tool = ToolType.Pointer;
                return;
            }
            else if (this.groupSel2 == true && editCanvas.IsDragging == true && this.rectB != null)
            {
                // The bounds are read from rectW before both rectangles are deleted, so the
                // marquee itself is not among the Children scanned below.
                double left = Canvas.GetLeft(rectW);
                double top = Canvas.GetTop(rectW);
                double width = rectW.Width;
                double height = rectW.Height;

                editCanvas.DeleteShape(rectW);
                editCanvas.DeleteShape(rectB);

                List<FrameworkElement> newList = new List<FrameworkElement>();
                // The scan begins at index 2, so the first two children are never picked by the
                // marquee; every child from there on is cast to IMyShape.
                for (int i = 2; i < editCanvas.Children.Count; i++)
                {
                    FrameworkElement child = editCanvas.Children[i] as FrameworkElement;

                    // Text is measured by DesiredSize, since getClone sets no Width or Height for
                    // text; other shapes use Width and Height.
                    if ((child as IMyShape).MyTool == ToolType.Text)
                    {
                        if (
                            (left <= Canvas.GetLeft(child) && top <= Canvas.GetTop(child))
                            &&
                            (left + width >= Canvas.GetLeft(child) + child.DesiredSize.Width && top + height >= Canvas.GetTop(child) + child.DesiredSize.Height)
                            )
                        {
                            newList.Add(child);
                        }
                    }
                    else
                    {
                        // A shape is picked only if it lies wholly inside the marquee. A marquee
                        // at (10,10) sized 100x50 takes an 80x30 shape at (20,20), because 110 >=
                        // 100 and 60 >= 50, but not a 95-wide shape there, because 115 > 110.
                        if (
                            (left <= Canvas.GetLeft(child) && top <= Canvas.GetTop(child))
                            &&
                            (left + width >= Canvas.GetLeft(child) + child.Width && top + height >= Canvas.GetTop(child) + child.Height)
                            )
                        {
                            newList.Add(child);
                        }
                    }
                }

                foreach (FrameworkElement item in newList)
                {
                    // With Shift, hits that are already selected, alone or in the group, are
                    // removed and the others added. Without Shift the selection was cleared at the
                    // press, so every hit is added.
                    if (this.shiftKey == true)
                    {
                        if (editCanvas.SelectedElement == item)
                        {
                            editCanvas.RemoveAdorner(item);
                        }
                        else if (editCanvas.ShapeGroup.contains(item))
                        {
                            editCanvas.RemoveAdorner(item);
                        }
                        else
                        {
                            editCanvas.AddAdorner(item);
                        }
                    }
                    else
                    {
                        editCanvas.AddAdorner(item);
                    }
                }

                // Marquee state is cleared so that the next gesture starts without stale
                // rectangles.
                this.rectW = null;
                this.rectB = null;
                this.groupSel = false;
                this.groupSel2 = false;
            }
            // Reached by every gesture except creation, including a click that never passed the
            // drag threshold.
            this.shiftKey = false;
            editCanvas.StopDragging();
            e.Handled = true;
        }

        /// <summary>
        /// Adds a shape without selecting it or touching the drag state.
        /// </summary>
        internal void AddNewObject(EditCanvas editCanvas, FrameworkElement o)
        {
            editCanvas.AddShape(o);
        }

        // Methods

        public override void SetCursor(EditCanvas editCanvas)
        {
            // Applies the cursor set by the subclass constructor; if none was set, the canvas gets
            // null.
            editCanvas.Cursor = this.toolCursor;
        }
    }
}
