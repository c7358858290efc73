/*
 * Ellipse tool: when ToolRectType sees the first move past the drag distance, OnMouseDeltaMove
 * adds a 1x1 ellipse at the press point. The ellipse takes its line size, dash and color from
 * ShapeDefualt.
 */
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using ImageEditLib.Properties;

namespace ImageEditLib
{
    public class ToolCircle : ToolRectType
    {
        public ToolCircle()
            : base()
        {
            this.ToolCursor = new Cursor(new MemoryStream(Resources.Ellipse));
        }

        protected override void OnMouseDeltaMove(EditCanvas editCanvas, MouseEventArgs e)
        {
            MyEllipse ellipse = new MyEllipse();

            ellipse.MyTool = ToolType.Circle;
            ellipse.Height = 1;
            ellipse.Width = 1;
            ellipse.MySize = editCanvas.ShapeDefualt.MySize;
            ellipse.MyLineDashed = editCanvas.ShapeDefualt.MyLineDashed;
            ellipse.MyEnumColor = editCanvas.ShapeDefualt.MyEnumColor;
            ellipse.Effect = editCanvas.effect;

            Canvas.SetLeft(ellipse, editCanvas._startPoint.X);
            Canvas.SetTop(ellipse, editCanvas._startPoint.Y);

            // ToolRectType resizes whatever createdElement holds, and ToolObject.OnMouseUp selects
            // it, so it must be set here.
            editCanvas.createdElement = ellipse;
            editCanvas.AddShape(ellipse);
        }
    }
}
