using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace QuadaNor.Model
{
    /// <summary>
    /// The clipboard. IsDirty means the clip order or membership changed since the last sync,
    /// which makes the sync send every clip's position; it is saved with the local data. Building
    /// the collection from a list does not count as a change.
    /// </summary>
    public class ClipCollection : ObservableCollection<IxranexClip>
    {
        public ClipCollection()
        {
        }

        public ClipCollection(IEnumerable<IxranexClip> clips) : base(clips)
        {
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);
            IsDirty = true;
        }

        public bool IsDirty { get; set; }

        public void ClearDirty()
        {
            IsDirty = false;
        }

        /// <summary>
        /// The first clip with the given Id, or null.
        /// </summary>
        public IxranexClip Search(int id)
        {
            foreach (IxranexClip clip in this)
            {
                if (clip.Id == id)
                {
                    return clip;
                }
            }
            return null;
        }
    }
}
