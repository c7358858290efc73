using System.Collections.ObjectModel;

namespace QuadaNor.Model
{
    /// <summary>
    /// The categories of a room.
    /// </summary>
    public class CategoryCollection : ObservableCollection<IxranexCategory>
    {
        /// <summary>
        /// The first category with the given Id, or null.
        /// </summary>
        public IxranexCategory Search(int id)
        {
            foreach (IxranexCategory category in this)
            {
                if (category.Id == id)
                {
                    return category;
                }
            }
            return null;
        }
    }
}
