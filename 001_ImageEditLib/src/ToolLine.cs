/*
 * Line tool that, once a drag starts, creates a zero-length MyLine at the press point and styles
 * it from the canvas defaults and effect. It stores the line as the canvas's created element and
 * adds it, leaving ToolLineType to move its second end on each later mouse move.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ImageEditLib.Properties;

namespace ImageEditLib
{
    public class ToolLine:ToolLineType
    {
        public ToolLine()
        {
            ToolCursor = new Cursor(new MemoryStream(Resources.Line));
        }
        protected override void OnMouseDeltaMove(EditCanvas editCanvas, MouseEventArgs e)
        {
            MyLine createdLine = new MyLine();
            createdLine.MyTool = ToolType.Line;
            // All four coordinates start at zero, so the line is a single point at the press
            // location until the first move re-bases it.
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
            // ToolLineType.OnMouseMove reads createdElement on every later move to stretch this
            // line.
            editCanvas.createdElement = createdLine;
            editCanvas.AddShape(createdLine);
         


        }
    }
}
