/*
 * Declares a dirty-flag contract and a WPF ICommand that can also undo.
 */
using System.Windows.Input;

namespace QuadaNor
{
    public interface IDirty
    {
        bool IsDirty { get; }
        void SetDirty();
        void ClearDirty();
    }

    public interface IUndoCommand : ICommand
    {
        void Undo();
    }
}
