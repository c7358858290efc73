/*
 * Line-style tool that, on the first move past the drag threshold, creates a zero-length MyArrow
 * at the press point. It styles the arrow from the canvas defaults and makes it the shape being
 * drawn, after which ToolLineType stretches it on each move.
 */
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using ImageEditLib.Properties;

namespace ImageEditLib
{
    public class ToolArrow : ToolLineType
    {
        public ToolArrow()
        {
            // The cursor is built from embedded resource bytes and uses the same resource as
            // ToolLine.
            ToolCursor = new Cursor(new MemoryStream(Resources.Line));
        }
        protected override void OnMouseDeltaMove(EditCanvas editCanvas, MouseEventArgs e)
        {
            // ToolLineType reads createdElement as a MyLine, so the arrow only follows the mouse
            // if that cast succeeds.
            MyArrow createdLine = new MyArrow();
            createdLine.MyTool = ToolType.Arrow;
            createdLine.X1 = 0;
            createdLine.Y1 = 0;
            createdLine.X2 = 0; 
            createdLine.Y2 = 0;
            createdLine.MySize = editCanvas.ShapeDefualt.MySize;
            createdLine.MyLineDashed = editCanvas.ShapeDefualt.MyLineDashed;
            createdLine.MyEnumColor = editCanvas.ShapeDefualt.MyEnumColor;
            createdLine.Effect = editCanvas.effect;


            Canvas.SetLeft(createdLine, editCanvas._startPoint.X);
            Canvas.SetTop(createdLine, editCanvas._startPoint.Y);
            editCanvas.createdElement = createdLine;
            editCanvas.AddShape(createdLine);



        }
    }
}
