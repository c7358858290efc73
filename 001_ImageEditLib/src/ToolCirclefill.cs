/*
 * Filled ellipse tool: on drag start it adds a 1x1 ellipse at the press point as createdElement,
 * which ToolRectType then stretches with each move.
 */
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using ImageEditLib.Properties;

namespace ImageEditLib
{
    public class ToolCirclefill : ToolRectType
    {
        public ToolCirclefill()
            : base()
        {
            this.ToolCursor = new Cursor(new MemoryStream(Resources.Ellipse));
        }

        // Mouse Event Handlers

        protected override void OnMouseDeltaMove(EditCanvas editCanvas, MouseEventArgs e)
        {
            MyEllipse ellipse = new MyEllipse();

            ellipse.MyTool = ToolType.Circlefill;
            ellipse.Height = 1;
            ellipse.Width = 1;
            // Size 0 and no dash are fixed here, while ToolCircle copies both from ShapeDefualt;
            // only the color comes from the defaults.
            ellipse.MySize = 0;
            ellipse.MyLineDashed = false;
            ellipse.MyEnumColor = editCanvas.ShapeDefualt.MyEnumColor;
            ellipse.Effect = editCanvas.effect;

            Canvas.SetLeft(ellipse, editCanvas._startPoint.X);
            Canvas.SetTop(ellipse, editCanvas._startPoint.Y);

            editCanvas.createdElement = ellipse;
            editCanvas.AddShape(ellipse);
        }
    }
}
