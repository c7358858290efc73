using Newtonsoft.Json.Linq;

namespace QuadaNor.Model
{
    /// <summary>
    /// A link of a step: to another manual when Target_id is set, otherwise to the web page Url.
    /// Id 0 is the blank row the link dialog keeps at the end; it becomes -1 once saved there.
    /// </summary>
    public class IxranexLink : IxranexBaseModel
    {
        int id;
        string title;
        string url;
        int? target_id;

        /// <summary>
        /// A blank link (Id 0).
        /// </summary>
        public IxranexLink()
        {
        }

        /// <summary>
        /// An edit copy of src.
        /// </summary>
        public IxranexLink(IxranexLink src)
        {
            id = src.id;
            title = src.title;
            url = src.url;
            target_id = src.target_id;
        }

        public IxranexLink(JToken jo)
        {
            id = getInt(jo, "id");
            title = getString(jo, "title");
            url = getString(jo, "url");
            target_id = getIntN(jo, "target_id");
        }

        public override void ToJObject(JObject o)
        {
            o["id"] = id;
            o["title"] = title;
            o["url"] = url;
            o["target_id"] = target_id;
        }

        public int Id
        {
            get { return id; }
            set { SetProperty(ref id, value); }
        }

        public string Title
        {
            get { return title; }
            set { SetProperty(ref title, value); }
        }

        public string Url
        {
            get { return url; }
            set { SetProperty(ref url, value); }
        }

        /// <summary>
        /// Id of the linked manual, or null for a web link.
        /// </summary>
        public int? Target_id
        {
            get { return target_id; }
            set { SetProperty(ref target_id, value); }
        }
    }
}
