using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;

namespace QuadaNor.Model
{
    /// <summary>
    /// The links of a step, in their order.
    /// </summary>
    public class LinkCollection : ObservableCollection<IxranexLink>
    {
        /// <summary>
        /// A JSON array gives a collection; anything else gives null (no links).
        /// </summary>
        internal static LinkCollection fromJToken(JToken jt)
        {
            JArray items = jt as JArray;
            if (items == null)
            {
                return null;
            }
            LinkCollection links = new LinkCollection();
            foreach (JToken item in items)
            {
                links.Add(new IxranexLink(item));
            }
            return links;
        }

        internal static JToken toJToken(LinkCollection links)
        {
            if (links == null)
            {
                return JValue.CreateNull();
            }
            JArray items = new JArray();
            foreach (IxranexLink link in links)
            {
                items.Add(IxranexStep.toJObject(link));
            }
            return items;
        }
    }
}
