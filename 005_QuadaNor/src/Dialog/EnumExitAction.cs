/*
 * Exit choices, with ExitWithCheckOut as the zero, default, value.
 */
namespace QuadaNor.Dialog
{
    public enum EnumExitAction
    {
        ExitWithCheckOut = 0,
        ExitWithoutCheckOut,
        ExitSaveAndWoCheckOut
    }
}
