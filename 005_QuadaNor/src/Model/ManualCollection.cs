using System.Collections.Generic;
using System.Collections.ObjectModel;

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

        /// <summary>
        /// Clears each manual's own change flag, so manuals just loaded or upgraded do not count
        /// as unsaved edits. Steps keep their flags.
        /// </summary>
        public void ClearDirty()
        {
            foreach (IxranexManual manual in this)
            {
                manual.ClearDirty();
            }
        }
    }
}
