/*
 * Filled rectangle tool: on drag start it adds a 1x1 rectangle at the press point as
 * createdElement, which ToolRectType then stretches.
 */
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using ImageEditLib.Properties;

namespace ImageEditLib
{
    public class ToolRectfill : ToolRectType
    {
        public ToolRectfill()
            : base()
        {
            this.ToolCursor = new Cursor(new MemoryStream(Resources.Rectangle));
        }

        // Mouse Event Handlers

        protected override void OnMouseDeltaMove(EditCanvas editCanvas, MouseEventArgs e)
        {
            MyRectangle rect = new MyRectangle();

            rect.MyTool = ToolType.Rectfill;
            rect.Height = 1;
            rect.Width = 1;
            // Size 0 and no dash are fixed here, while ToolRect copies both from ShapeDefualt;
            // only the color comes from the defaults.
            rect.MySize = 0;
            rect.MyLineDashed = false;
            rect.MyEnumColor = editCanvas.ShapeDefualt.MyEnumColor;
            rect.Effect = editCanvas.effect;

            Canvas.SetLeft(rect, editCanvas._startPoint.X);
            Canvas.SetTop(rect, editCanvas._startPoint.Y);

            editCanvas.createdElement = rect;
            editCanvas.AddShape(rect);
        }
    }
}
