using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace QuadaNor.Model
{
    /// <summary>
    /// The steps of a manual in display order. IsDirty means the order or membership changed
    /// since the last sync, which makes the sync send every step's position. Building the
    /// collection from a list does not count as a change.
    /// </summary>
    public class StepCollection : ObservableCollection<IxranexStep>
    {
        bool isDirty;
        bool dirtyTracking = true;

        /// <summary>
        /// The manual whose Steps this is; its content time moves on with a tracked change.
        /// </summary>
        internal IxranexManual owner;

        public StepCollection()
        {
        }

        public StepCollection(IEnumerable<IxranexStep> steps) : base(steps)
        {
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);
            // Any add, removal or move can change the position of every step.
            foreach (IxranexStep step in this)
            {
                step.stepNoChanged();
            }
            if (dirtyTracking)
            {
                isDirty = true;
                if (owner != null)
                {
                    owner.touchContent();
                }
            }
        }

        public bool IsDirty
        {
            get { return isDirty; }
        }

        public void SetDirty()
        {
            isDirty = true;
        }

        public void ClearDirty()
        {
            isDirty = false;
        }

        public void StopDirtyTraking()
        {
            dirtyTracking = false;
        }

        public void StartDirtyTracking()
        {
            dirtyTracking = true;
        }

        /// <summary>
        /// The first step with the given Id, or null.
        /// </summary>
        public IxranexStep Search(int id)
        {
            foreach (IxranexStep step in this)
            {
                if (step.Id == id)
                {
                    return step;
                }
            }
            return null;
        }
    }
}
