using Newtonsoft.Json.Linq;

namespace QuadaNor.Model
{
    /// <summary>
    /// The signed-in user. Authority_to_group is the user's role in the group, for example
    /// "guest"; Image is the avatar.
    /// </summary>
    public class IxranexUser : IxranexBaseModel
    {
        public IxranexUser(JToken jo)
        {
            Id = getInt(jo, "id");
            Authority_to_group = getString(jo, "authority_to_group");
            Limit_limited_content_count = getInt(jo, "limit_limited_content_count");
            Image = IxranexImage.fromJToken(get(jo, "image"), ImagePriority.Low, ImagePriority.None, ImagePriority.None);
        }

        public override void ToJObject(JObject o)
        {
            o["id"] = Id;
            o["authority_to_group"] = Authority_to_group;
            o["limit_limited_content_count"] = Limit_limited_content_count;
            o["image"] = IxranexImage.toJToken(Image);
        }

        public int Id { get; private set; }

        public string Authority_to_group { get; private set; }

        /// <summary>
        /// How many limited (restricted) publications the user may have.
        /// </summary>
        public int Limit_limited_content_count { get; set; }

        public IxranexImage Image { get; private set; }
    }
}
