// Stand-in for the product's content server, which can't be had here: what the server holds, in
// memory. Records are JObjects; keys starting with "_" are the server's own and never sent.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ContentServer
{
    public class StoredFile
    {
        public string ContentType;
        public byte[] Data;
    }

    public class Store
    {
        public const string Groups = "groups";
        public const string Users = "users";
        public const string Rooms = "rooms";
        public const string Families = "families";
        public const string Contents = "contents";
        public const string Steps = "steps";
        public const string Clips = "clips";
        public const string Images = "images";
        public const string Videos = "videos";
        public const string Audios = "audios";

        // Longest side of the thumbnail made from each uploaded display image.
        const int ThumbnailSize = 160;

        readonly Dictionary<string, SortedDictionary<int, JObject>> tables = new Dictionary<string, SortedDictionary<int, JObject>>();
        readonly Dictionary<string, int> lastIds = new Dictionary<string, int>();
        // Uploaded media by URL path below /uploads/, e.g. "images/3/display.jpg".
        public readonly Dictionary<string, StoredFile> Files = new Dictionary<string, StoredFile>();
        public string DtaVersion;

        /// <summary>
        /// The seed used when none is given: one group, one user of it and one shared room with one
        /// category. Group "group1", user "user1" (or "user1@example.com"), password "password1".
        /// </summary>
        public static JObject DefaultSeed()
        {
            return JObject.Parse(@"{
  ""dta_version"": ""1.0.0"",
  ""groups"": [ { ""id"": 1, ""name"": ""group1"", ""has_movie_option"": true, ""max_steps"": 100,
                  ""video_limit"": 10, ""marking_video_limit"": 10, ""audio_limit"": 10 } ],
  ""users"": [ { ""id"": 1, ""group_id"": 1, ""name"": ""user1"", ""email"": ""user1@example.com"", ""password"": ""password1"",
                 ""display_name"": ""User 1"", ""authority_to_group"": ""admin"", ""limit_limited_content_count"": 5 } ],
  ""rooms"": [ { ""id"": 1, ""group_id"": 1, ""name"": ""room1"", ""display_name"": ""Room 1"", ""status"": 0, ""s0to2"": 0,
                 ""room_categories"": [ { ""id"": 1, ""name"": ""category1"" } ] } ]
}");
        }

        /// <summary>
        /// Takes groups, users and rooms from the seed (ids kept when given, assigned otherwise);
        /// every other record is made through the API. A user's "password" is kept but never sent.
        /// </summary>
        public Store(JObject seed)
        {
            foreach (string t in new[] { Groups, Users, Rooms, Families, Contents, Steps, Clips, Images, Videos, Audios })
            {
                tables[t] = new SortedDictionary<int, JObject>();
                lastIds[t] = 0;
            }
            // Family ids (the manual URLs) start apart from content ids, so the two are never mixed up unseen.
            lastIds[Families] = 1000;
            DtaVersion = (string)seed["dta_version"] ?? "1.0.0";
            foreach (string t in new[] { Groups, Users, Rooms })
            {
                foreach (JObject item in (seed[t] as JArray ?? new JArray()).OfType<JObject>())
                {
                    var record = (JObject)item.DeepClone();
                    if (record["password"] != null)
                    {
                        record["_password"] = record["password"];
                        record.Remove("password");
                    }
                    if (record["updated_at"] == null)
                    {
                        record["updated_at"] = Now();
                    }
                    int id = record["id"] != null ? (int)record["id"] : 0;
                    Add(t, record, id);
                }
            }
        }

        public static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
        }

        public JObject Add(string table, JObject record, int id = 0)
        {
            if (id <= 0)
            {
                id = lastIds[table] + 1;
            }
            lastIds[table] = Math.Max(lastIds[table], id);
            record["id"] = id;
            if (record["created_at"] == null)
            {
                record["created_at"] = Now();
            }
            tables[table][id] = record;
            return record;
        }

        public JObject Get(string table, int? id)
        {
            JObject record;
            return id.HasValue && tables[table].TryGetValue(id.Value, out record) ? record : null;
        }

        public IEnumerable<JObject> All(string table)
        {
            return tables[table].Values;
        }

        public void Remove(string table, int id)
        {
            tables[table].Remove(id);
        }

        public static int? IdOf(JToken token)
        {
            return token == null || token.Type == JTokenType.Null ? null : (int)token;
        }

        /// <summary>
        /// Orders the records that share a parent (steps of a content, clips of a user) by position,
        /// moves one of them to a new position if asked, and numbers them 0, 1, 2... again.
        /// </summary>
        public void Renumber(string table, string parentKey, JToken parent, JObject moved = null, int position = 0)
        {
            var list = All(table).Where(r => JToken.DeepEquals(r[parentKey], parent))
                .OrderBy(r => (int?)r["position"] ?? int.MaxValue).ThenBy(r => (int)r["id"]).ToList();
            if (moved != null)
            {
                list.Remove(moved);
                list.Insert(Math.Max(0, Math.Min(position, list.Count)), moved);
            }
            for (int i = 0; i < list.Count; i++)
            {
                list[i]["position"] = i;
            }
        }

        public List<JObject> Children(string table, string parentKey, int parentId)
        {
            return All(table).Where(r => (int?)r[parentKey] == parentId).OrderBy(r => (int)r["position"]).ToList();
        }

        // Media

        public JObject AddImage(int groupId, UploadedFile display, UploadedFile origin)
        {
            // The display image is decoded first, so a part that is no image adds no record.
            byte[] thumbnail;
            int width, height;
            using (var ms = new MemoryStream(display.Data))
            using (var bitmap = new Bitmap(ms))
            {
                width = bitmap.Width;
                height = bitmap.Height;
                double scale = Math.Min(1.0, (double)ThumbnailSize / Math.Max(width, height));
                using (var thumb = new Bitmap(Math.Max(1, (int)(width * scale)), Math.Max(1, (int)(height * scale))))
                using (var g = Graphics.FromImage(thumb))
                using (var output = new MemoryStream())
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(bitmap, 0, 0, thumb.Width, thumb.Height);
                    thumb.Save(output, ImageFormat.Jpeg);
                    thumbnail = output.ToArray();
                }
            }
            var record = Add(Images, new JObject
            {
                ["_group_id"] = groupId, ["file_name"] = display.FileName, ["content_type"] = display.ContentType, ["width"] = width, ["height"] = height,
            });
            string root = "images/" + record["id"] + "/";
            Files[root + "thumbnail.jpg"] = new StoredFile { ContentType = "image/jpeg", Data = thumbnail };
            Files[root + "display.jpg"] = new StoredFile { ContentType = display.ContentType, Data = display.Data };
            // Without an original the display image stands for it.
            origin = origin ?? display;
            Files[root + "original.jpg"] = new StoredFile { ContentType = origin.ContentType, Data = origin.Data };
            return record;
        }

        public JObject AddMedia(string table, int groupId, UploadedFile file, JObject fields)
        {
            fields["_group_id"] = groupId;
            fields["file_name"] = file.FileName;
            fields["content_type"] = file.ContentType;
            fields["size"] = file.Data.Length;
            var record = Add(table, fields);
            Files[table + "/" + record["id"] + "/" + file.FileName] = new StoredFile { ContentType = file.ContentType, Data = file.Data };
            return record;
        }

        // Replies: the stored public fields, with the referenced records nested and media URLs made absolute.

        public static JObject Public(JObject record)
        {
            var o = new JObject();
            foreach (var p in record.Properties().Where(p => !p.Name.StartsWith("_")))
            {
                o[p.Name] = p.Value.DeepClone();
            }
            return o;
        }

        public JToken RenderImage(int? id, string baseUrl)
        {
            var record = Get(Images, id);
            if (record == null)
            {
                return JValue.CreateNull();
            }
            var o = Public(record);
            string root = baseUrl + Server.UploadsRoot + "images/" + record["id"] + "/";
            o["url_thumbnail"] = root + "thumbnail.jpg";
            o["url"] = root + "display.jpg";
            o["url_origin"] = root + "original.jpg";
            return o;
        }

        public JToken RenderVideo(int? id, string baseUrl)
        {
            var record = Get(Videos, id);
            if (record == null)
            {
                return JValue.CreateNull();
            }
            var o = Public(record);
            // No transcoding here: the uploaded file is what every URL points at.
            string url = baseUrl + Server.UploadsRoot + "videos/" + record["id"] + "/" + Uri.EscapeDataString((string)record["file_name"]);
            bool quicktime = (string)record["content_type"] == "video/quicktime";
            o["url_mp4_transcoded"] = url;
            o["url_mp4"] = quicktime ? null : url;
            o["url_quicktime"] = quicktime ? url : null;
            o["base_video"] = RenderVideo(IdOf(record["base_video_id"]), baseUrl);
            return o;
        }

        public JToken RenderAudio(int? id, string baseUrl)
        {
            var record = Get(Audios, id);
            if (record == null)
            {
                return JValue.CreateNull();
            }
            var o = Public(record);
            o["url"] = baseUrl + Server.UploadsRoot + "audios/" + record["id"] + "/" + Uri.EscapeDataString((string)record["file_name"]);
            return o;
        }

        /// <summary>A step or clip, or the common part of a content.</summary>
        public JObject RenderItem(JObject record, string baseUrl)
        {
            var o = Public(record);
            o["image"] = RenderImage(IdOf(record["image_id"]), baseUrl);
            o["video"] = RenderVideo(IdOf(record["video_id"]), baseUrl);
            o["audio"] = RenderAudio(IdOf(record["audio_id"]), baseUrl);
            return o;
        }

        public JObject RenderFamily(JObject family)
        {
            var o = Public(family);
            o["published_content_id"] = family["_published_id"];
            return o;
        }

        public JObject RenderContent(JObject content, string baseUrl, bool withSteps)
        {
            var family = Get(Families, (int)content["family_id"]);
            var group = Get(Groups, (int)family["group_id"]);
            var o = RenderItem(content, baseUrl);
            o["family"] = RenderFamily(family);
            o["owner_id"] = family["owner_id"];
            o["publish_status"] = family["publish_status"];
            o["limited_token"] = family["limited_token"];
            o["editors_size"] = family["editors_size"];
            o["max_steps"] = group["max_steps"];
            o["is_long_text"] = group["is_long_text"] ?? false;
            o["category"] = JValue.CreateNull();
            int? categoryId = IdOf(content["category_id"]);
            var room = Get(Rooms, IdOf(content["room_id"]));
            if (categoryId.HasValue && room != null)
            {
                var category = (room["room_categories"] as JArray ?? new JArray()).FirstOrDefault(c => (int?)c["id"] == categoryId);
                o["category"] = category == null ? null : category.DeepClone();
            }
            var steps = Children(Steps, "content_id", (int)content["id"]);
            o["step_count"] = steps.Count;
            if (withSteps)
            {
                o["steps"] = new JArray(steps.Select(s => RenderItem(s, baseUrl)));
            }
            return o;
        }
    }
}
