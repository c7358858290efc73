/*
 * Enumerations for sync work: the state of a run, the kind of item synced, and the kind of change
 * on each side.
 */
namespace QuadaNor.Model
{
    public enum SyncStatus
    {
        None=0,
        Ready,
        Executing,
        Failure,
        Success,
        Warning
    }
    public enum SyncItemType
    {
        None = 0,
        Manual,Step,Clip,Cover,Clipboard,Image,Video,Audio,Link
    }

    public enum SyncOpType
    {
        None = 0,
        AddedInServer,
        CreatedInLocal,        
        UpdatedInServer,
        UpdatedInLocal,        
        UpdatedInBoth,        
        DeletedInServer,
        DeletedInLocal,
        /// <summary>
        /// This shares the value of CreatedInLocal, so comparisons, switch cases and ToString
        /// cannot tell the two apart.
        /// </summary>
        CreatedAndDeletedInLocal = CreatedInLocal,
    }
}
