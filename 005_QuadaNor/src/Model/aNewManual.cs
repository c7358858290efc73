namespace QuadaNor.Model
{
    /// <summary>
    /// The "create a new manual" entry kept first in the manual list. Its Id is -1, which the drop
    /// handlers skip; using it creates a fresh IxranexManual instead.
    /// </summary>
    public class aNewManual : IxranexManual
    {
        public aNewManual()
        {
            Id = -1;
        }
    }
}
