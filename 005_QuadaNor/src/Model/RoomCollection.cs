using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuadaNor.Model
{
    /// <summary>
    /// The rooms shown in the room list and combo boxes.
    /// </summary>
    public class RoomCollection : ObservableCollection<IxranexRoom>
    {
        public RoomCollection()
        {
        }

        public RoomCollection(IEnumerable<IxranexRoom> rooms) : base(rooms)
        {
        }

        /// <summary>
        /// The first room with the given Id, or null. The instance returned is the one held here.
        /// </summary>
        public IxranexRoom Search(int id)
        {
            foreach (IxranexRoom room in this)
            {
                if (room.Id == id)
                {
                    return room;
                }
            }
            return null;
        }
    }
}
