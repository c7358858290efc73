using System.Windows.Controls;

namespace QuadaNor
{
    /// <summary>
    /// Insertion mark of InsertionAdornerH: a bar along the item's height.
    /// </summary>
    public partial class InsertionCursorH : UserControl
    {
        public InsertionCursorH()
        {
            InitializeComponent();
        }
    }
}
