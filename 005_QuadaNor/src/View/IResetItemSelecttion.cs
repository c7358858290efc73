/*
 * Declares one method that a view implements to clear its selected item.
 */
namespace QuadaNor.View
{
    interface IResetItemSelecttion
    {
        void ResetSelectedItem();
    }
}
