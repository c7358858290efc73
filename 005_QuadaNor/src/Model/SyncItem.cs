using System.Collections.ObjectModel;
using QuadaNor.ViewModel;

namespace QuadaNor.Model
{
    /// <summary>
    /// One operation of a sync, a node of the tree built before the sync runs and shown while it
    /// runs. SyncModel is the local object and NewModel the server's (either may be null);
    /// ParentModel is the object the media item belongs to. ItemType follows from the model's
    /// type.
    /// </summary>
    public class SyncItem : ObservableObject
    {
        SyncStatus status = SyncStatus.Ready;
        string message;

        public SyncItem(SyncItem parent, SyncOpType opType, object model, object newModel = null, bool isCover = false)
        {
            Parent = parent;
            OpType = opType;
            SyncModel = model;
            NewModel = newModel;
            Children = new SyncItems();
            ItemType = itemTypeOf(model ?? newModel, isCover);
        }

        /// <summary>
        /// A node without a model: the root, or the group of the clipboard items.
        /// </summary>
        public SyncItem(SyncItem parent, SyncOpType opType, SyncItemType itemType)
        {
            Parent = parent;
            OpType = opType;
            ItemType = itemType;
            Children = new SyncItems();
        }

        /// <summary>
        /// Subclasses are tested before IxranexStep, which they derive from.
        /// </summary>
        static SyncItemType itemTypeOf(object model, bool isCover)
        {
            if (model is IxranexManual)
            {
                return isCover ? SyncItemType.Cover : SyncItemType.Manual;
            }
            if (model is IxranexClip)
            {
                return SyncItemType.Clip;
            }
            if (model is IxranexStep)
            {
                return SyncItemType.Step;
            }
            if (model is IxranexImage)
            {
                return SyncItemType.Image;
            }
            if (model is IxranexVideo)
            {
                return SyncItemType.Video;
            }
            if (model is IxranexAudio)
            {
                return SyncItemType.Audio;
            }
            if (model is IxranexLink)
            {
                return SyncItemType.Link;
            }
            return SyncItemType.None;
        }

        public SyncItem Parent { get; private set; }

        public SyncItems Children { get; private set; }

        public SyncItemType ItemType { get; private set; }

        public SyncOpType OpType { get; set; }

        public object SyncModel { get; private set; }

        public object NewModel { get; set; }

        public object ParentModel { get; set; }

        public SyncStatus Status
        {
            get { return status; }
            set { SetProperty(ref status, value); }
        }

        public CommServiceResult CommResult { get; set; }

        public SyncErrorType ErrorType { get; set; }

        public string Message
        {
            get { return message; }
            set { SetProperty(ref message, value); }
        }

        /// <summary>
        /// The item type and, for a manual, cover, step or clip, its title.
        /// </summary>
        public string DispName
        {
            get
            {
                IxranexStep step = (SyncModel ?? NewModel) as IxranexStep;
                if (step != null && !string.IsNullOrEmpty(step.Title))
                {
                    return ItemType + " " + step.Title;
                }
                return ItemType.ToString();
            }
        }
    }

    /// <summary>
    /// The children of a sync item, or a list of items to run.
    /// </summary>
    public class SyncItems : ObservableCollection<SyncItem>
    {
    }
}
