/*
 * Spot ellipse tool: on drag start it adds a 1x1 ellipse at the press point, with transparent
 * stroke and fill, zero stroke thickness and an Opacity taken from SpotOpacity. ToolRectType then
 * stretches it as createdElement.
 */
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ImageEditLib.Properties;

namespace ImageEditLib
{
    public class ToolSpotcircle : ToolRectType
    {
        public ToolSpotcircle()
            : base()
        {
            this.ToolCursor = new Cursor(new MemoryStream(Resources.Ellipse));
        }

        protected override void OnMouseDeltaMove(EditCanvas editCanvas, MouseEventArgs e)
        {
            MyEllipse ellipse = new MyEllipse();

            ellipse.MyTool = ToolType.Spotcircle;
            ellipse.Height = 1;
            ellipse.Width = 1;
            ellipse.Stroke = Brushes.Transparent;
            ellipse.StrokeThickness = 0;
            ellipse.Fill = Brushes.Transparent;
            // getClone copies exactly these stroke, fill and opacity values for a Spotcircle.
            ellipse.Opacity = editCanvas.SpotOpacity;

            Canvas.SetLeft(ellipse, editCanvas._startPoint.X);
            Canvas.SetTop(ellipse, editCanvas._startPoint.Y);

            editCanvas.createdElement = ellipse;
            editCanvas.AddShape(ellipse);
        }
    }
}
