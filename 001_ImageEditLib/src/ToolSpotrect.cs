/*
 * Spot rectangle tool: on drag start it adds a 1x1 rectangle at the press point, with transparent
 * stroke and fill, zero thickness and SpotOpacity as its Opacity, and ToolRectType then stretches
 * it.
 */
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ImageEditLib.Properties;

namespace ImageEditLib
{
    public class ToolSpotrect : ToolRectType
    {
        public ToolSpotrect()
            : base()
        {
            this.ToolCursor = new Cursor(new MemoryStream(Resources.Rectangle));
        }

        protected override void OnMouseDeltaMove(EditCanvas editCanvas, MouseEventArgs e)
        {
            MyRectangle rect = new MyRectangle();
            rect.MyTool = ToolType.Spotrect;
            rect.Height = 1;
            rect.Width = 1;
            rect.RadiusX = editCanvas.ShapeDefualt.RadiusX;
            // Both radii come from ShapeDefualt.RadiusX, so the corner radius is equal on both
            // axes.
            rect.RadiusY = editCanvas.ShapeDefualt.RadiusX;
            rect.Stroke = Brushes.Transparent;
            rect.StrokeThickness = 0;
            rect.Fill = Brushes.Transparent;
            rect.Opacity = editCanvas.SpotOpacity;

            Canvas.SetLeft(rect, editCanvas._startPoint.X);
            Canvas.SetTop(rect, editCanvas._startPoint.Y);

            editCanvas.createdElement = rect;
            editCanvas.AddShape(rect);
        }
    }
}
