/*
 * Shared mouse handling for tools that draw two-point lines. On a press in creation mode, it
 * records the start point and sets _isDown; any other press goes to ToolObject. On a move, once
 * the pointer passes the system drag threshold, it calls StartDragging and the subclass's
 * OnMouseDeltaMove to create the shape. Every later move keeps end 1 fixed, moves end 2 to the
 * mouse and re-bases Canvas Left and Top onto the smaller corner.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ImageEditLib
{
    public abstract class ToolLineType : ToolObject
    {
        internal override void OnMouseDown(EditCanvas editCanvas, MouseButtonEventArgs e)
        {
            // isCreation is set here and read by OnMouseMove, so move handling follows the mode
            // chosen at the last press.
            setIsCreationMode(editCanvas, e);
            if (isCreation)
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
            if (isCreation)
            {
                if (editCanvas._isDown)
                {
                    // The threshold test runs only while IsDragging is false. Adorner thumbs also
                    // set that flag, so dragging a handle does not create a new shape.
                    if (!editCanvas.IsDragging)
                    {
                        // Exceeding the threshold on either axis is enough to start the shape.
                        if ((Math.Abs(e.GetPosition(editCanvas).X - editCanvas._startPoint.X) > SystemParameters.MinimumHorizontalDragDistance) ||
                            (Math.Abs(e.GetPosition(editCanvas).Y - editCanvas._startPoint.Y) > SystemParameters.MinimumVerticalDragDistance))
                        {
                            editCanvas.StartDragging();
                            OnMouseDeltaMove(editCanvas, e);
                        }
                    }
                    if (editCanvas.IsDragging)
                    {
                        // The cast gives null when the created element is not a MyLine, and then
                        // nothing moves.
                        MyLine createdLine = editCanvas.createdElement as MyLine;
                        if (createdLine != null)
                        {
                            // Example: start (100,100) and mouse (80,130) give Left 80 and Top
                            // 100, with X1 20, Y1 0, X2 0 and Y2 30.
                            var para = e.GetPosition(editCanvas);
                            var top = Canvas.GetTop(createdLine);
                            var left = Canvas.GetLeft(createdLine);
                            var X1 = left + createdLine.X1;
                            var Y1 = top + createdLine.Y1;
                            var X2 = para.X;
                            var Y2 = para.Y;
                            var minx = Math.Min(X1, X2);
                            var miny = Math.Min(Y1, Y2);
                            left = minx;
                            top = miny;
                            X1 -= left;
                            Y1 -= top;
                            X2 -= left;
                            Y2 -= top;

                            Canvas.SetLeft(editCanvas.createdElement, left);
                            Canvas.SetTop(editCanvas.createdElement, top);
                            createdLine.X1 = X1;
                            createdLine.Y1 = Y1;
                            createdLine.X2 = X2;
                            createdLine.Y2 = Y2;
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
