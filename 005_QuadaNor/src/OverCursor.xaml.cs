using System.Windows.Controls;

namespace QuadaNor
{
    /// <summary>
    /// Mark of OverAdorner: a frame covering the element a drop would go into.
    /// </summary>
    public partial class OverCursor : UserControl
    {
        public OverCursor()
        {
            InitializeComponent();
        }
    }
}
