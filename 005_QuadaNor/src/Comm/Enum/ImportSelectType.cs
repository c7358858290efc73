/*
 * Import choices, with None at 0 as the default, then Blank, Word, PowerPoint and PDF.
 */
namespace QuadaNor.Comm.Enum
{
    public enum ImportSelectType
    {
        None = 0,
        Blank,
        Word,
        PowerPoint,
        PDF
    }
}
