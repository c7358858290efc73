using Newtonsoft.Json.Linq;

namespace QuadaNor.Model
{
    /// <summary>
    /// The user's group. Has_movie_option turns on the video features and their larger limits.
    /// </summary>
    public class IxranexGroup : IxranexBaseModel
    {
        public IxranexGroup(JToken jo)
        {
            Id = getInt(jo, "id");
            Has_movie_option = getBool(jo, "has_movie_option");
        }

        public override void ToJObject(JObject o)
        {
            o["id"] = Id;
            o["has_movie_option"] = Has_movie_option;
        }

        public int Id { get; private set; }

        public bool Has_movie_option { get; private set; }
    }
}
