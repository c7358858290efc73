// Stand-in for the product's content server (<server>/api/v1), which can't be had here. It serves
// the paths, methods, form fields and JSON replies that QuadaNor's CommService uses, over
// System.Net.HttpListener on a loopback address only, and keeps everything in memory (Store).
// Check in gives a session cookie (_Ixranex_session) and an authenticity token; a request without a
// live session, or a POST/PUT/DELETE without the session's token, gets 403 "authorized false", the
// reply the program answers with a new check in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ContentServer
{
    public class Server
    {
        public const string ApiRoot = "/api/v1";
        public const string UploadsRoot = "/uploads/";
        public const string SessionCookie = "_Ixranex_session";
        public const string NotAuthorized = "authorized false";
        public const string DeviceNotFound = "{\"filter_error\":\"users_device_is_not_found\"}";

        class Session
        {
            public string Id;
            public string Token;
            public int UserId;
            public int GroupId;
            public string DeviceToken;
            public string OtherDeviceUuid;
        }

        class Reply
        {
            public int Status = 200;
            public string ContentType = "application/json; charset=utf-8";
            public byte[] Body;
            public string SetCookie;
        }

        public readonly Store Store;
        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        HttpListener listener;
        Thread thread;

        /// <summary>"http://address[:port]" once started: what CommService's server field is set to.</summary>
        public string Url { get; private set; }

        public Server(JObject seed = null)
        {
            Store = new Store(seed ?? Store.DefaultSeed());
        }

        public static Server FromSeedFile(string path)
        {
            return new Server(JObject.Parse(System.IO.File.ReadAllText(path, Encoding.UTF8)));
        }

        public void Start(int port)
        {
            Start("127.0.0.1", port);
        }

        /// <summary>Listens on the given loopback address (127.0.0.1, 127.0.0.2, ...) and port.</summary>
        public void Start(string address, int port)
        {
            if (!IPAddress.IsLoopback(IPAddress.Parse(address)))
            {
                throw new ArgumentException("the stand-in listens on loopback addresses only", "address");
            }
            listener = new HttpListener();
            listener.Prefixes.Add("http://" + address + ":" + port + "/");
            listener.Start();
            // Port 80 is left out, as CommService's UriBuilder calls write it: set its server to Url.
            Url = "http://" + address + (port == 80 ? "" : ":" + port);
            thread = new Thread(Listen) { IsBackground = true, Name = "ContentServer" };
            thread.Start();
        }

        public void Stop()
        {
            if (listener != null)
            {
                listener.Close();
                listener = null;
            }
        }

        void Listen()
        {
            var l = listener;
            while (l.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = l.GetContext();
                }
                catch (Exception)
                {
                    break;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        void Serve(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                var request = new Request(context.Request);
                lock (Store)
                {
                    reply = Handle(request);
                }
            }
            catch (Exception ex)
            {
                reply = Text(500, ex.ToString());
            }
            try
            {
                var response = context.Response;
                response.StatusCode = reply.Status;
                response.ContentType = reply.ContentType;
                if (reply.SetCookie != null)
                {
                    response.AppendHeader("Set-Cookie", reply.SetCookie);
                }
                response.ContentLength64 = reply.Body.Length;
                response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                response.Close();
            }
            catch (Exception)
            {
                // The client went away; nothing to tell it.
            }
        }

        static Reply Json(JToken body, int status = 200)
        {
            return new Reply { Status = status, Body = Encoding.UTF8.GetBytes(body.ToString(Formatting.None)) };
        }

        static Reply Text(int status, string text)
        {
            return new Reply { Status = status, ContentType = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(text) };
        }

        static Reply NotFound()
        {
            return Json(new JObject { ["error"] = "not found" }, 404);
        }

        static Reply Invalid(string message)
        {
            return Json(new JObject { ["error"] = message }, 422);
        }

        static string NewSecret()
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return Convert.ToBase64String(bytes);
        }

        static int? ParseInt(string value)
        {
            int i;
            return int.TryParse(value, out i) ? i : null;
        }

        Reply Handle(Request r)
        {
            if (r.Method == "GET" && r.RawPath.StartsWith(UploadsRoot))
            {
                StoredFile file;
                if (!Store.Files.TryGetValue(Uri.UnescapeDataString(r.RawPath.Substring(UploadsRoot.Length)), out file))
                {
                    return NotFound();
                }
                return new Reply { ContentType = file.ContentType, Body = file.Data };
            }
            if (!r.RawPath.StartsWith(ApiRoot + "/"))
            {
                return NotFound();
            }
            // Numeric segments become "#": "PUT /steps/9.json/" is "PUT steps/#".
            string route = r.Method + " " + string.Join("/", r.Segments.Select(s => ParseInt(s).HasValue ? "#" : s));
            int id = r.Segments.Length > 1 ? ParseInt(r.Segments[1]) ?? 0 : 0;

            if (route == "POST do_quick_check_in")
            {
                return CheckIn(r);
            }
            if (route == "GET top/ixranex_info")
            {
                return Json(new JObject { ["dta_version"] = Store.DtaVersion });
            }

            Session session;
            if (r.SessionId == null || !sessions.TryGetValue(r.SessionId, out session))
            {
                return Text(403, NotAuthorized);
            }
            string token = r.Param(CommFields.AuthenticityToken);
            if ((r.Method != "GET" || token != null) && token != session.Token)
            {
                return Text(403, NotAuthorized);
            }

            switch (route)
            {
                case "POST groups/do_logout":
                case "GET top/delete_session":
                    sessions.Remove(session.Id);
                    return Json(new JObject { ["user_id"] = session.UserId, ["group_id"] = session.GroupId });
                case "GET top/check_session":
                    string device = r.Query[CommFields.OtherDeviceUuid];
                    if (device != null && device != session.OtherDeviceUuid)
                    {
                        return Text(403, DeviceNotFound);
                    }
                    return Json(new JObject { ["user_id"] = session.UserId, ["group_id"] = session.GroupId });
                case "GET users/video_count":
                    return VideoCount(session);
                case "GET users/audio_count":
                    var audioGroup = Store.Get(Store.Groups, session.GroupId);
                    return Json(new JObject
                    {
                        ["limit"] = audioGroup["audio_limit"] ?? 0,
                        ["current"] = Store.All(Store.Audios).Count(a => (int)a["_group_id"] == session.GroupId),
                    });
                case "GET users/#":
                    var user = Store.Get(Store.Users, id);
                    return user == null || (int)user["group_id"] != session.GroupId ? NotFound() : Json(RenderUser(user, r));
                case "GET groups/#":
                    return id != session.GroupId ? NotFound() : Json(new JObject { ["group"] = Store.Public(Store.Get(Store.Groups, id)) });
                case "GET rooms":
                    return Json(new JObject { ["rooms"] = new JArray(GroupRooms(session).Select(room => RenderRoom(room, r))) });
                case "GET contents":
                    return ManualList(r, session);
                case "POST contents":
                    return SaveManual(r, session, null);
                case "GET contents/#":
                case "PUT contents/#":
                case "DELETE families/#":
                case "GET contents/#/clone_to_publish":
                case "GET contents/#/destroy_publish":
                    var family = Store.Get(Store.Families, id);
                    if (family == null || (int)family["group_id"] != session.GroupId)
                    {
                        return NotFound();
                    }
                    return FamilyRoute(route, r, session, family);
                case "POST steps":
                    return SaveItem(Store.Steps, "step", r, session, null);
                case "POST clips":
                    return SaveItem(Store.Clips, "clip", r, session, null);
                case "PUT steps/#":
                case "DELETE steps/#":
                case "PUT clips/#":
                case "DELETE clips/#":
                    string table = r.Segments[0];
                    var item = Store.Get(table, id);
                    if (item == null || !Owns(session, table, item))
                    {
                        return NotFound();
                    }
                    if (r.Method == "PUT")
                    {
                        return SaveItem(table, table == Store.Steps ? "step" : "clip", r, session, item);
                    }
                    var deleted = Store.RenderItem(item, r.BaseUrl);
                    Store.Remove(table, id);
                    Store.Renumber(table, ParentKey(table), item[ParentKey(table)]);
                    return Json(deleted);
                case "GET clips":
                    return Json(new JObject { ["clips"] = new JArray(Store.Children(Store.Clips, "_user_id", session.UserId).Select(c => Store.RenderItem(c, r.BaseUrl))) });
                case "POST images":
                    return CreateImage(r, session);
                case "POST videos":
                case "POST audios":
                    return CreateMedia(r, session);
            }
            return NotFound();
        }

        Reply CheckIn(Request r)
        {
            string loginName = r.Form[CommFields.NameOrAddress] ?? "";
            var group = Store.All(Store.Groups).FirstOrDefault(g => (string)g["name"] == r.Form[CommFields.GroupName]);
            var user = group == null ? null : Store.All(Store.Users).FirstOrDefault(u => (int)u["group_id"] == (int)group["id"]
                && (loginName == (string)u["name"] || loginName == (string)u["email"]));
            if (user == null)
            {
                // The program shows this body as the login id that was not found.
                return Text(404, loginName);
            }
            if ((string)user["_password"] != r.Form[CommFields.Password])
            {
                return Text(403, NotAuthorized);
            }
            var session = new Session
            {
                Id = Guid.NewGuid().ToString("N"),
                Token = NewSecret(),
                UserId = (int)user["id"],
                GroupId = (int)group["id"],
                DeviceToken = r.Form[CommFields.DeviceToken],
                OtherDeviceUuid = r.Form[CommFields.OtherDeviceUuid],
            };
            sessions[session.Id] = session;
            var reply = Json(new JObject
            {
                ["owner"] = new JObject { [CommFields.AuthenticityToken] = session.Token, ["user"] = RenderUser(user, r) },
                ["group"] = Store.Public(group),
            });
            reply.SetCookie = SessionCookie + "=" + session.Id + "; path=/; HttpOnly";
            return reply;
        }

        JObject RenderUser(JObject user, Request r)
        {
            var o = Store.Public(user);
            o["image"] = Store.RenderImage(Store.IdOf(user["image_id"]), r.BaseUrl);
            return o;
        }

        JObject RenderRoom(JObject room, Request r)
        {
            var o = Store.Public(room);
            o["image"] = Store.RenderImage(Store.IdOf(room["image_id"]), r.BaseUrl);
            return o;
        }

        IEnumerable<JObject> GroupRooms(Session session)
        {
            return Store.All(Store.Rooms).Where(room => (int)room["group_id"] == session.GroupId);
        }

        Reply VideoCount(Session session)
        {
            var group = Store.Get(Store.Groups, session.GroupId);
            var videos = Store.All(Store.Videos).Where(v => (int)v["_group_id"] == session.GroupId).ToList();
            return Json(new JObject
            {
                ["limit"] = group["video_limit"] ?? 0,
                ["current"] = videos.Count(v => v["base_video_id"].Type == JTokenType.Null),
                ["marking_video_limit"] = group["marking_video_limit"] ?? 0,
                ["marking_video_current"] = videos.Count(v => v["base_video_id"].Type != JTokenType.Null),
            });
        }

        /// <summary>
        /// The group's editable contents, page by page (page 1 first). "[]" when there are none at
        /// all, as the program reads it; otherwise {"contents_size": total, "contents": [...]}.
        /// </summary>
        Reply ManualList(Request r, Session session)
        {
            string userId = r.Query[CommFields.UserId];
            if (userId != null)
            {
                var user = Store.Get(Store.Users, ParseInt(userId));
                if (user == null || (int)user["group_id"] != session.GroupId)
                {
                    return NotFound();
                }
            }
            int? type = ParseInt(r.Query["type"]);
            var contents = Store.All(Store.Families).Where(f => (int)f["group_id"] == session.GroupId)
                .Select(f => Store.Get(Store.Contents, (int)f["_edit_id"]))
                .Where(c => type == null || (int)c["type"] == type).ToList();
            if (contents.Count == 0)
            {
                return Json(new JArray());
            }
            int perPage = Math.Max(1, ParseInt(r.Query["per_page"]) ?? 128);
            int page = Math.Max(1, ParseInt(r.Query[CommFields.Page]) ?? 1);
            return Json(new JObject
            {
                ["contents_size"] = contents.Count,
                ["contents"] = new JArray(contents.Skip((page - 1) * perPage).Take(perPage).Select(c => Store.RenderContent(c, r.BaseUrl, false))),
            });
        }

        Reply FamilyRoute(string route, Request r, Session session, JObject family)
        {
            var edit = Store.Get(Store.Contents, (int)family["_edit_id"]);
            switch (route)
            {
                case "GET contents/#":
                    var content = r.Query[CommFields.PublishType] == "published" ? Store.Get(Store.Contents, Store.IdOf(family["_published_id"])) : edit;
                    return content == null ? NotFound() : Json(Store.RenderContent(content, r.BaseUrl, true));
                case "PUT contents/#":
                    return SaveManual(r, session, edit);
                case "DELETE families/#":
                    var deleted = Store.RenderFamily(family);
                    RemoveContent(Store.IdOf(family["_published_id"]));
                    RemoveContent((int)edit["id"]);
                    Store.Remove(Store.Families, (int)family["id"]);
                    return Json(deleted);
                case "GET contents/#/clone_to_publish":
                    // The editable content and its steps are copied; the copy is what readers get.
                    RemoveContent(Store.IdOf(family["_published_id"]));
                    var published = (JObject)edit.DeepClone();
                    published.Remove("created_at");
                    published["_kind"] = "published";
                    Store.Add(Store.Contents, published);
                    foreach (var step in Store.Children(Store.Steps, "content_id", (int)edit["id"]))
                    {
                        var copy = (JObject)step.DeepClone();
                        copy.Remove("created_at");
                        copy["content_id"] = published["id"];
                        Store.Add(Store.Steps, copy);
                    }
                    family["_published_id"] = published["id"];
                    family["publish_status"] = 1;
                    family["limited_token"] = r.Query["limited"] == "true" ? Guid.NewGuid().ToString("N") : null;
                    family["published_at"] = Store.Now();
                    return Json(new JObject { ["family"] = Store.RenderFamily(family) });
                default: // destroy_publish
                    RemoveContent(Store.IdOf(family["_published_id"]));
                    family["_published_id"] = null;
                    family["publish_status"] = 0;
                    family["limited_token"] = null;
                    family["published_at"] = null;
                    return Json(new JObject { ["family"] = Store.RenderFamily(family) });
            }
        }

        void RemoveContent(int? contentId)
        {
            if (contentId.HasValue)
            {
                foreach (var step in Store.Children(Store.Steps, "content_id", contentId.Value))
                {
                    Store.Remove(Store.Steps, (int)step["id"]);
                }
                Store.Remove(Store.Contents, contentId.Value);
            }
        }

        /// <summary>
        /// Creates a manual (a family with its editable content) or updates the editable content.
        /// Only the fields sent are changed; an empty *_id clears that link.
        /// </summary>
        Reply SaveManual(Request r, Session session, JObject existing)
        {
            var record = existing == null ? new JObject { ["type"] = 2, ["_kind"] = "edit", ["image_id"] = null, ["video_id"] = null, ["audio_id"] = null, ["category_id"] = null, ["room_id"] = null }
                : (JObject)existing.DeepClone();
            string error = ApplyFields(record, r, "content", session);
            if (error != null)
            {
                return Invalid(error);
            }
            string category = r.Form["content[category_id]"];
            if (category != null)
            {
                record["category_id"] = ParseInt(category);
            }
            string roomId = r.Form[CommFields.RoomId];
            if (roomId != null)
            {
                int room = ParseInt(roomId) ?? 0;
                if (room > 0 && !GroupRooms(session).Any(x => (int)x["id"] == room))
                {
                    return Invalid("room_id not found");
                }
                record["room_id"] = room > 0 ? (int?)room : null;
            }
            foreach (string field in new[] { CommFields.Language, CommFields.ContentLastedit })
            {
                if (r.Form[field] != null)
                {
                    record[field] = r.Form[field];
                }
            }
            if (string.IsNullOrEmpty((string)record[CommFields.ContentLastedit]))
            {
                record[CommFields.ContentLastedit] = Store.Now();
            }
            record["updated_at"] = Store.Now();
            if (existing == null)
            {
                var family = Store.Add(Store.Families, new JObject
                {
                    ["group_id"] = session.GroupId, ["owner_id"] = session.UserId, ["publish_status"] = 0, ["limited_token"] = null, ["editors_size"] = 1,
                });
                record["family_id"] = family["id"];
                existing = Store.Add(Store.Contents, record);
                family["_edit_id"] = existing["id"];
            }
            else
            {
                foreach (var p in record.Properties())
                {
                    existing[p.Name] = p.Value;
                }
            }
            return Json(Store.RenderContent(existing, r.BaseUrl, true));
        }

        static string ParentKey(string table)
        {
            return table == Store.Steps ? "content_id" : "_user_id";
        }

        bool Owns(Session session, string table, JObject item)
        {
            if (table == Store.Clips)
            {
                return (int)item["_user_id"] == session.UserId;
            }
            var content = Store.Get(Store.Contents, Store.IdOf(item["content_id"]));
            return content != null && (int)Store.Get(Store.Families, (int)content["family_id"])["group_id"] == session.GroupId;
        }

        /// <summary>Creates or updates a step (under content_id) or a clip (the user's clipboard).</summary>
        Reply SaveItem(string table, string prefix, Request r, Session session, JObject existing)
        {
            var record = existing == null ? new JObject { ["image_id"] = null, ["video_id"] = null, ["audio_id"] = null } : (JObject)existing.DeepClone();
            string error = ApplyFields(record, r, prefix, session);
            if (error != null)
            {
                return Invalid(error);
            }
            string parentKey = ParentKey(table);
            JToken oldParent = existing == null ? null : existing[parentKey];
            if (table == Store.Clips)
            {
                record[parentKey] = session.UserId;
            }
            else if (r.Form[CommFields.StepContent] != null || existing == null)
            {
                var content = Store.Get(Store.Contents, ParseInt(r.Form[CommFields.StepContent]));
                if (content == null || (int)Store.Get(Store.Families, (int)content["family_id"])["group_id"] != session.GroupId)
                {
                    return Invalid("content_id not found");
                }
                record[parentKey] = content["id"];
            }
            record["updated_at"] = Store.Now();
            if (existing == null)
            {
                existing = Store.Add(table, record);
            }
            else
            {
                foreach (var p in record.Properties())
                {
                    existing[p.Name] = p.Value;
                }
            }
            // A new item goes last unless a position is sent; a sent position moves the item there.
            int? position = ParseInt(r.Form[prefix + "[position]"]);
            if (oldParent != null && !JToken.DeepEquals(oldParent, existing[parentKey]))
            {
                Store.Renumber(table, parentKey, oldParent);
                position = position ?? int.MaxValue;
            }
            if (position.HasValue || oldParent == null)
            {
                Store.Renumber(table, parentKey, existing[parentKey], existing, position ?? int.MaxValue);
            }
            return Json(Store.RenderItem(existing, r.BaseUrl));
        }

        /// <summary>
        /// Copies the prefix[...] fields the request carries (content, step or clip) and the
        /// firstedit/lastedit stamps into the record. Returns an error text for a media id that is
        /// not the group's.
        /// </summary>
        string ApplyFields(JObject record, Request r, string prefix, Session session)
        {
            foreach (string field in new[] { "title", "text", "marking", "tag", "latitude", "longitude" })
            {
                string value = r.Form[prefix + "[" + field + "]"];
                if (value != null)
                {
                    record[field] = value;
                }
            }
            foreach (var media in new[] { new[] { "image_id", Store.Images }, new[] { "video_id", Store.Videos }, new[] { "audio_id", Store.Audios } })
            {
                string value = r.Form[prefix + "[" + media[0] + "]"];
                if (value == null)
                {
                    continue;
                }
                var target = value == "" ? null : Store.Get(media[1], ParseInt(value));
                if (value != "" && (target == null || (int)target["_group_id"] != session.GroupId))
                {
                    return media[0] + " not found";
                }
                record[media[0]] = target == null ? null : target["id"];
            }
            foreach (string field in new[] { CommFields.Firstedit, CommFields.Lastedit })
            {
                string value = r.Form[field];
                if (value != null)
                {
                    record[field] = value == "" ? Store.Now() : value;
                }
            }
            return null;
        }

        Reply CreateImage(Request r, Session session)
        {
            UploadedFile display, origin;
            if (!r.Files.TryGetValue("image[image]", out display))
            {
                return Invalid("image[image] missing");
            }
            r.Files.TryGetValue("image[image_origin]", out origin);
            try
            {
                return Json(Store.RenderImage((int)Store.AddImage(session.GroupId, display, origin)["id"], r.BaseUrl));
            }
            catch (Exception ex) when (ex is ArgumentException || ex is System.Runtime.InteropServices.ExternalException)
            {
                return Invalid("image[image] is not an image");
            }
        }

        Reply CreateMedia(Request r, Session session)
        {
            UploadedFile file;
            if (r.Segments[0] == Store.Audios)
            {
                if (!r.Files.TryGetValue("audio[audio]", out file))
                {
                    return Invalid("audio[audio] missing");
                }
                return Json(Store.RenderAudio((int)Store.AddMedia(Store.Audios, session.GroupId, file, new JObject())["id"], r.BaseUrl));
            }
            if (!r.Files.TryGetValue("video[video]", out file))
            {
                return Invalid("video[video] missing");
            }
            var fields = new JObject { ["rotate_angle"] = ParseInt(r.Form["video[rotate_angle]"]) ?? 0, ["base_video_id"] = null, ["mark_file"] = null };
            string baseVideo = r.Form["video[base_video_id]"];
            if (baseVideo != null)
            {
                var target = Store.Get(Store.Videos, ParseInt(baseVideo));
                if (target == null || (int)target["_group_id"] != session.GroupId)
                {
                    return Invalid("base_video_id not found");
                }
                fields["base_video_id"] = target["id"];
                fields["mark_file"] = r.Form["video[video_marking[mark_file]]"];
            }
            return Json(Store.RenderVideo((int)Store.AddMedia(Store.Videos, session.GroupId, file, fields)["id"], r.BaseUrl));
        }
    }

    /// <summary>The field names CommService sends, as its constants spell them.</summary>
    static class CommFields
    {
        public const string GroupName = "group_name";
        public const string NameOrAddress = "name_or_address";
        public const string Password = "password";
        public const string DeviceToken = "device_token";
        public const string OtherDeviceUuid = "other_device_uuid";
        public const string UserId = "user_id";
        public const string Page = "page";
        public const string AuthenticityToken = "authenticity_token";
        public const string PublishType = "publish_type";
        public const string RoomId = "room_id";
        public const string Language = "language";
        public const string StepContent = "content_id";
        public const string Firstedit = "firstedit";
        public const string Lastedit = "lastedit";
        public const string ContentLastedit = "content_lastedit";
    }
}
