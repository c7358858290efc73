/*
 * Rectangle tool: on drag start it adds a 1x1 outlined rectangle at the press point, styled from
 * ShapeDefualt's size, dash and color plus the canvas effect. It stores the rectangle as
 * createdElement, so ToolRectType can stretch it with each move.
 */
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using ImageEditLib.Properties;

namespace ImageEditLib
{
    public class ToolRect : ToolRectType
    {
        public ToolRect()
            : base()
        {
            this.ToolCursor = new Cursor(new MemoryStream(Resources.Rectangle));
        }

        protected override void OnMouseDeltaMove(EditCanvas editCanvas, MouseEventArgs e)
        {
            MyRectangle rect = new MyRectangle();

            rect.MyTool = ToolType.Rect;
            rect.Height = 1;
            rect.Width = 1;
            rect.MySize = editCanvas.ShapeDefualt.MySize;
            rect.MyLineDashed = editCanvas.ShapeDefualt.MyLineDashed;
            rect.MyEnumColor = editCanvas.ShapeDefualt.MyEnumColor;
            rect.Effect = editCanvas.effect;

            Canvas.SetLeft(rect, editCanvas._startPoint.X);
            Canvas.SetTop(rect, editCanvas._startPoint.Y);

            editCanvas.createdElement = rect;
            editCanvas.AddShape(rect);
        }
    }
}
