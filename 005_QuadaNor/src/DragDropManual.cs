/*
 * Holds one IxranexManual in a wrapper, set by the constructor.
 */
namespace QuadaNor
{
    public class DragDropManual
    {
        public QuadaNor.Model.IxranexManual Manual { get; set; }
        public DragDropManual(QuadaNor.Model.IxranexManual manual)
        {
            Manual = manual;
        }
    }
}
