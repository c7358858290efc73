using System.Windows.Controls;

namespace QuadaNor
{
    /// <summary>
    /// Insertion mark of InsertionAdornerV: a bar across the item's width.
    /// </summary>
    public partial class InsertionCursorV : UserControl
    {
        public InsertionCursorV()
        {
            InitializeComponent();
        }
    }
}
