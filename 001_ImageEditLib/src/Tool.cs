using System.Windows.Input;
using ImageEditLib.Properties;

namespace ImageEditLib
{
    /// <summary>
    /// The canvas can be edited using one of several tools at a time.  The canvas can be interacted on
    /// using the mouse.  Mouse events for up, down and mouse move on the EditCanvas are handled by the 
    /// active tool.
    /// 
    /// There are several tools that implement the Tool class.  Some of the tools allow you to construct
    /// an object using the mouse.  The object is then added to the canvas.
    /// 
    /// Some tools handle how an object is moved on the canvas.
    /// 
    /// </summary>
    public abstract class Tool
    {
        /// <summary>
        /// Event handler for mouse Down.
        /// This event is called by EditCanvas.
        /// </summary>
        /// <param name="editCanvas">The canvas</param>
        /// <param name="e">MouseButtonEventArgs</param>
        internal abstract void OnMouseDown(EditCanvas editCanvas, MouseButtonEventArgs e);

        /// <summary>
        /// Event handler for mouse Move.
        /// This event is called by EditCanvas.
        /// </summary>
        /// <param name="editCanvas">The canvas</param>
        /// <param name="e">MouseEventArgs</param>
        internal abstract void OnMouseMove(EditCanvas editCanvas, MouseEventArgs e);

        /// <summary>
        /// Event handler for mouse Up.
        /// This event is called by EditCanvas.
        /// </summary>
        /// <param name="editCanvas">The canvas</param>
        /// <param name="e">MouseButtonEventArgs</param>
        internal abstract void OnMouseUp(EditCanvas editCanvas, MouseButtonEventArgs e);

        /// <summary>
        /// Set cursor image of the canvas.
        /// </summary>
        /// <param name="editCanvas">The canvas</param>
        public abstract void SetCursor(EditCanvas editCanvas);

        /// <summary>
        /// Called once, when a drag first passes the system threshold. The base version does
        /// nothing, so tools that do not create shapes can leave it alone.
        /// </summary>
        protected virtual void OnMouseDeltaMove(EditCanvas editCanvas, MouseEventArgs e)
        {
        }
    }
}
