/*
 * Pointer tool that sets the arrow cursor and leaves all mouse handling to ToolObject.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ImageEditLib
{
    public class ToolPointer:ToolObject
    {
        public ToolPointer()
        {
            ToolCursor = Cursors.Arrow;
        }
    }
}
