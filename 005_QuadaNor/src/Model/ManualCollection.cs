using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace QuadaNor.Model
{
    /// <summary>
    /// A list of manuals, matched by FamilyId, the id that stays the same across versions.
    /// </summary>
    public class ManualCollection : ObservableCollection<IxranexManual>
    {
        public ManualCollection()
        {
        }

        public ManualCollection(IEnumerable<IxranexManual> manuals) : base(manuals)
        {
        }

        /// <summary>
        /// The first manual with the given FamilyId, or null.
        /// </summary>
        public IxranexManual Search(int familyId)
        {
            foreach (IxranexManual manual in this)
            {
                if (manual.FamilyId == familyId)
                {
                    return manual;
                }
            }
            return null;
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);
            IsDirty = true;
        }

        /// <summary>
        /// The list's membership changed since ClearDirty, as for ClipCollection and
        /// StepCollection. The manuals keep their own flags: the local data saves them, and the
        /// sync sends the manuals they mark once that data is read back.
        /// </summary>
        public bool IsDirty { get; private set; }

        public void ClearDirty()
        {
            IsDirty = false;
        }
    }
}
