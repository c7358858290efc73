/*
 * Turns a press, drag and release into a new shape. The press only records the start point. The
 * first move past the system drag distance calls the subclass's OnMouseDeltaMove, which creates a
 * 1x1 shape as canvas.createdElement, and each later move stretches that shape between the start
 * point and the pointer. setIsCreationMode puts ToolObject into creation mode, so ToolObject's
 * OnMouseUp selects the shape and switches to the Pointer tool.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ImageEditLib
{
    public abstract class ToolRectType : ToolObject
    {
        // Event Handlers

        internal override void OnMouseDown(EditCanvas editCanvas, MouseButtonEventArgs e)
        {
            this.setIsCreationMode(editCanvas, e);
            if (this.isCreation)
            {
                editCanvas._isDown = true;
                editCanvas._startPoint = e.GetPosition(editCanvas);
            }
            else
            {
                base.OnMouseDown(editCanvas, e);
            }
        }

        internal override void OnMouseMove(EditCanvas editCanvas, MouseEventArgs e)
        {
            if (this.isCreation)
            {
                if (editCanvas._isDown)
                {
                    if (!editCanvas.IsDragging)
                    {
                        if ((Math.Abs(e.GetPosition(editCanvas).X - editCanvas._startPoint.X) > SystemParameters.MinimumHorizontalDragDistance) ||
                            (Math.Abs(e.GetPosition(editCanvas).Y - editCanvas._startPoint.Y) > SystemParameters.MinimumVerticalDragDistance))
                        {
                            editCanvas.StartDragging();
                            // Runs once per gesture, when dragging starts; a click that never
                            // passes the threshold creates nothing.
                            this.OnMouseDeltaMove(editCanvas, e);
                        }
                    }

                    if (editCanvas.IsDragging)
                    {
                        // Moves are skipped if the subclass left createdElement unset.
                        if (editCanvas.createdElement != null)
                        {
                            Point pos = e.GetPosition(editCanvas);
                            double x = Math.Min(pos.X, editCanvas._startPoint.X);
                            double y = Math.Min(pos.Y, editCanvas._startPoint.Y);
                            // The box is normalized and the +1 counts both end points. A start of
                            // (100,100) and a pointer at (60,130) give left 60, top 100, width 41
                            // and height 31, and a pointer back at the start gives 1x1.
                            double w = Math.Max(pos.X, editCanvas._startPoint.X) - Math.Min(pos.X, editCanvas._startPoint.X) + 1;
                            double h = Math.Max(pos.Y, editCanvas._startPoint.Y) - Math.Min(pos.Y, editCanvas._startPoint.Y) + 1;

                            Canvas.SetLeft(editCanvas.createdElement, x);
                            Canvas.SetTop(editCanvas.createdElement, y);
                            editCanvas.createdElement.Width = w;
                            editCanvas.createdElement.Height = h;
                        }
                    }
                }
            }
            else
            {
                base.OnMouseMove(editCanvas, e);
            }
        }
    }
}
