using Newtonsoft.Json.Linq;

namespace QuadaNor.Model
{
    /// <summary>
    /// A category of a room. NoCategory is the blank first entry of the category choice; choosing
    /// it stores null as the manual's category.
    /// </summary>
    public class IxranexCategory : IxranexBaseModel
    {
        public static readonly IxranexCategory NoCategory = new IxranexCategory(0, "");

        IxranexCategory(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public IxranexCategory(JToken jo)
        {
            Id = getInt(jo, "id");
            Name = getString(jo, "name");
        }

        /// <summary>
        /// A category object gives a category; a bare category_id above 0 gives one known only by
        /// its Id; otherwise null (no category).
        /// </summary>
        internal static IxranexCategory fromJToken(JToken jt, int categoryId)
        {
            if (jt is JObject)
            {
                return new IxranexCategory(jt);
            }
            if (categoryId > 0)
            {
                return new IxranexCategory(categoryId, null);
            }
            return null;
        }

        public override void ToJObject(JObject o)
        {
            o["id"] = Id;
            o["name"] = Name;
        }

        public int Id { get; private set; }

        public string Name { get; private set; }
    }
}
