/*
 * Conflict choices, with NotYetSpecified as the zero, default, value.
 */
namespace QuadaNor.Dialog
{
    public enum EnumConflictAction
    {
        NotYetSpecified = 0,
        UseServerData,
        UseLocalData
    }
}
