using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace QuadaNor.Model
{
    /// <summary>
    /// A room (folder) of manuals. S0to2 is its kind: 0 shared, 1 public, 2 the user's own.
    /// Status groups the room list, where a negative Status is the all-rooms entry. Count is the
    /// number of manuals, kept locally and not saved. The list groups and sorts live on Status,
    /// S0to2 and Name_Count, so their changes are notified.
    /// </summary>
    public class IxranexRoom : IxranexBaseModel
    {
        int id;
        string display_name;
        int status;
        int s0to2;
        int count;
        DateTime updated_at;
        CategoryCollection room_categories;
        IxranexImage image;

        /// <summary>
        /// A room made here, such as the all-rooms entry; the caller fills it in.
        /// </summary>
        public IxranexRoom()
        {
        }

        public IxranexRoom(JToken jo)
        {
            id = getInt(jo, "id");
            display_name = getString(jo, "display_name");
            status = getInt(jo, "status");
            s0to2 = getInt(jo, "s0to2");
            updated_at = getTime(jo, "updated_at");
            JArray jCategories = get(jo, "room_categories") as JArray;
            if (jCategories != null)
            {
                room_categories = new CategoryCollection();
                foreach (JToken jCategory in jCategories)
                {
                    room_categories.Add(new IxranexCategory(jCategory));
                }
            }
            image = IxranexImage.fromJToken(get(jo, "image"), ImagePriority.Low, ImagePriority.None, ImagePriority.None);
        }

        public override void ToJObject(JObject o)
        {
            o["id"] = id;
            o["display_name"] = display_name;
            o["status"] = status;
            o["s0to2"] = s0to2;
            o["updated_at"] = toTimeStamp(updated_at);
            if (room_categories == null)
            {
                o["room_categories"] = null;
            }
            else
            {
                JArray jCategories = new JArray();
                foreach (IxranexCategory category in room_categories)
                {
                    jCategories.Add(IxranexStep.toJObject(category));
                }
                o["room_categories"] = jCategories;
            }
            o["image"] = IxranexImage.toJToken(image);
        }

        /// <summary>
        /// Parses the room list reply, {"rooms": [...]}.
        /// </summary>
        public static IxranexRoom[] getRooms(string response)
        {
            JToken jt = parse(response);
            return getRooms(jt as JArray ?? get(jt, "rooms") as JArray);
        }

        /// <summary>
        /// Reads a bare array of rooms, as in the local Rooms file.
        /// </summary>
        public static IxranexRoom[] getRooms(JArray items)
        {
            List<IxranexRoom> result = new List<IxranexRoom>();
            if (items != null)
            {
                foreach (JToken item in items)
                {
                    result.Add(new IxranexRoom(item));
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Takes over the server's copy; the local Count stays.
        /// </summary>
        public void Copy(IxranexRoom server)
        {
            id = server.id;
            Display_name = server.display_name;
            Status = server.status;
            S0to2 = server.s0to2;
            updated_at = server.updated_at;
            room_categories = server.room_categories;
            if (image == null || server.image == null || image.Id != server.image.Id)
            {
                Image = server.image;
            }
            RaisePropertyChanged("Room_categories");
        }

        public int Id
        {
            get { return id; }
        }

        public string Display_name
        {
            get { return display_name; }
            set
            {
                if (SetProperty(ref display_name, value))
                {
                    RaisePropertyChanged("Name_Count");
                }
            }
        }

        public int Status
        {
            get { return status; }
            set { SetProperty(ref status, value); }
        }

        public int S0to2
        {
            get { return s0to2; }
            set { SetProperty(ref s0to2, value); }
        }

        public int Count
        {
            get { return count; }
            set
            {
                if (SetProperty(ref count, value))
                {
                    RaisePropertyChanged("Name_Count");
                }
            }
        }

        /// <summary>
        /// The name with the number of manuals, for example "Room 1 (3)".
        /// </summary>
        public string Name_Count
        {
            get { return string.Format("{0} ({1})", display_name, count); }
        }

        public DateTime Updated_at
        {
            get { return updated_at; }
        }

        /// <summary>
        /// May be null.
        /// </summary>
        public CategoryCollection Room_categories
        {
            get { return room_categories; }
        }

        public IxranexImage Image
        {
            get { return image; }
            set { SetProperty(ref image, value); }
        }
    }

    /// <summary>
    /// The placeholder shown for a room kind the group has no room of.
    /// </summary>
    public class NoRoom : IxranexRoom
    {
    }
}
