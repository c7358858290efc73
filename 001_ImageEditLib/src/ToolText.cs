/*
 * Implements the text tool for the edit canvas. In creation mode, a mouse press builds a text path
 * from the canvas's default text settings, places it at the press point, adds it and starts
 * dragging. Mouse moves while the button is held keep its top-left at the pointer, and release
 * marks it as tool-created. Outside creation mode every event falls through to the base tool. Move
 * and up only read isCreation, which OnMouseDown sets.
 */
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows;
using ImageEditLib.Properties;
using System.IO;

namespace ImageEditLib
{
    public class ToolText : ToolObject
    {
        public ToolText()
        {
            // The cursor is built from the embedded resource bytes through a MemoryStream.
            this.ToolCursor = new Cursor(new MemoryStream(Resources.Text));
        }

        internal override void OnMouseMove(EditCanvas editCanvas,MouseEventArgs e)
        {
            if (this.isCreation)
            {
                if (editCanvas._isDown)
                {
                    if (editCanvas.createdElement != null)
                    {
                        Point mousePos = e.GetPosition(editCanvas);
                        // The top-left corner snaps to the pointer with no grab offset: after a
                        // press at (10,10) and a move to (50,40), the text sits at (50,40).
                        Canvas.SetLeft(editCanvas.createdElement, mousePos.X);
                        Canvas.SetTop(editCanvas.createdElement, mousePos.Y);
                    }
                }
            }
            else
            {
                base.OnMouseMove(editCanvas, e);
            }
        }

        internal override void OnMouseDown(EditCanvas editCanvas, MouseButtonEventArgs e)
        {
            // This must run first, because it sets isCreation for this press and for the following
            // moves and release.
            setIsCreationMode(editCanvas, e);
            if (this.isCreation)
            {
                editCanvas._isDown = true;
                editCanvas._startPoint = e.GetPosition(editCanvas);

                MyTextPath text = new MyTextPath();

                text.MyTool = ToolType.Text;
                text.FontFamily = new FontFamily(editCanvas.ShapeDefualt._fontName);
                text.FontStretch = FontStretches.Expanded;
                text.Text = editCanvas.ShapeDefualt.Text;
                text.MyStrokewidth = editCanvas.ShapeDefualt._fontStrokeWidth;
                text.MySize = editCanvas.ShapeDefualt._fontSize;
                text.MyLineDashed = false;
                text.MyEnumColor = editCanvas.ShapeDefualt.MyEnumColor;
                text.Effect = editCanvas.effect;

                Canvas.SetLeft(text, editCanvas._startPoint.X);
                Canvas.SetTop(text, editCanvas._startPoint.Y);

                // Storing the element here lets OnMouseMove and OnMouseUp reach it.
                editCanvas.createdElement = text;
                editCanvas.AddShape(text);
                editCanvas.StartDragging();
            }
            else
            {
                base.OnMouseDown(editCanvas, e);
            }
        }

        internal override void OnMouseUp(EditCanvas editCanvas, MouseButtonEventArgs e)
        {
            if (this.isCreation)
            {
                MyTextPath myTextPath = editCanvas.createdElement as MyTextPath;
                if (myTextPath != null)
                {
                    myTextPath.createdByTools = true;
                }
            }

            // The base handler runs in both modes, after the flag above is set.
            base.OnMouseUp(editCanvas, e);
        }
    }
}
