/*
 * Shade tool: on drag start it adds a 1x1 MyMosaic, tied to the canvas, at the press point, and
 * later moves stretch it to the dragged box. Only MySize comes from ShapeDefualt; no color or
 * effect is set.
 */
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using ImageEditLib.Properties;

namespace ImageEditLib
{
    public class ToolShade : ToolRectType
    {
        public ToolShade()
            : base()
        {
            this.ToolCursor = new Cursor(new MemoryStream(Resources.Rectangle));
        }

        // Mouse Event Handlers

        protected override void OnMouseDeltaMove(EditCanvas editCanvas, MouseEventArgs e)
        {
            MyMosaic mosaic = new MyMosaic(editCanvas);

            mosaic.MyTool = ToolType.Shade;
            mosaic.MySize = editCanvas.ShapeDefualt.MySize;
            mosaic.Height = 1;
            mosaic.Width = 1;

            Canvas.SetLeft(mosaic, editCanvas._startPoint.X);
            Canvas.SetTop(mosaic, editCanvas._startPoint.Y);

            editCanvas.createdElement = mosaic;
            editCanvas.AddShape(mosaic);
        }
    }
}
