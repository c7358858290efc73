using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace QuadaNor.Model
{
    /// <summary>
    /// A manual: the cover, edited as a step, plus Steps. Id is the content (version) id the steps
    /// refer to; FamilyId is the stable id used in every manual URL. Steps stays null until the
    /// steps are loaded. IsDirty2 is the cover's own change flag; IsDirty also covers the steps
    /// and their order.
    /// </summary>
    public class IxranexManual : IxranexStep
    {
        int familyId;
        int roomId;
        string language;
        IxranexCategory category;
        int publish_status;
        string limited_token;
        int editors_size;
        bool is_long_text;
        int max_Steps = Const.MaxStepCount;
        int step_count;
        int owner_id;
        int type = 2;
        DateTime content_lastedit;
        DateTime org_content_lastedit;
        StepCollection steps;
        bool allCached;

        /// <summary>
        /// The server edit time the user last answered in a conflict dialog, and the answer.
        /// </summary>
        public DateTime tmp_content_lastedit;
        public bool isUseLocal;

        /// <summary>
        /// A new local manual (Id 0), to be created on the server at the next sync.
        /// </summary>
        public IxranexManual()
        {
        }

        /// <summary>
        /// A working copy of src's cover and manual fields for the edit dialogs, without steps.
        /// </summary>
        public IxranexManual(IxranexManual src) : base(src)
        {
            familyId = src.familyId;
            roomId = src.roomId;
            language = src.language;
            category = src.category;
            publish_status = src.publish_status;
            limited_token = src.limited_token;
            editors_size = src.editors_size;
            is_long_text = src.is_long_text;
            max_Steps = src.max_Steps;
            step_count = src.step_count;
            owner_id = src.owner_id;
            type = src.type;
            content_lastedit = src.content_lastedit;
            org_content_lastedit = src.org_content_lastedit;
            tmp_content_lastedit = src.tmp_content_lastedit;
            isUseLocal = src.isUseLocal;
        }

        /// <summary>
        /// Reads a manual with its saved steps.
        /// </summary>
        public IxranexManual(JToken jo) : this(jo, true, ImagePriority.None, ImagePriority.None, ImagePriority.None)
        {
        }

        /// <summary>
        /// Reads a manual of a server reply or of the saved local data. With withSteps, a "steps"
        /// array in jo becomes Steps; without it, or when jo has none, Steps stays null.
        /// </summary>
        public IxranexManual(JToken jo, bool withSteps, ImagePriority thumb, ImagePriority url, ImagePriority origin)
        {
            read(jo, thumb, url, origin);
            familyId = getInt(jo, "family_id");
            roomId = getInt(jo, "room_id");
            language = getString(jo, "language");
            category = IxranexCategory.fromJToken(get(jo, "category"), getInt(jo, "category_id"));
            // The publish fields belong to the family; they are read from it when the manual
            // itself does not carry them.
            JToken family = get(jo, "family");
            publish_status = getIntN(jo, "publish_status") ?? getInt(family, "publish_status");
            limited_token = has(jo, "limited_token") ? getString(jo, "limited_token") : getString(family, "limited_token");
            editors_size = getIntN(jo, "editors_size") ?? getInt(family, "editors_size");
            is_long_text = getBool(jo, "is_long_text");
            max_Steps = getInt(jo, "max_steps", Const.MaxStepCount);
            step_count = getInt(jo, "step_count");
            owner_id = getInt(jo, "owner_id");
            type = getInt(jo, "type", 2);
            content_lastedit = getTime(jo, "content_lastedit");
            // The server's edit time is also the one of the last sync.
            org_content_lastedit = has(jo, "Org_content_lastedit") ? getTime(jo, "Org_content_lastedit") : content_lastedit;
            tmp_content_lastedit = getTime(jo, "tmp_content_lastedit");
            isUseLocal = getBool(jo, "isUseLocal");
            JArray jSteps = get(jo, "steps") as JArray;
            if (withSteps && jSteps != null)
            {
                List<IxranexStep> list = new List<IxranexStep>();
                foreach (JToken jStep in jSteps)
                {
                    list.Add(new IxranexStep(jStep, this, withSteps, thumb, url, origin));
                }
                steps = new StepCollection(list);
                steps.owner = this;
                if (getBool(jo, "isStepsDirty"))
                {
                    steps.SetDirty();
                }
            }
        }

        public override void ToJObject(JObject o)
        {
            base.ToJObject(o);
            o["family_id"] = familyId;
            o["room_id"] = roomId;
            o["language"] = language;
            o["category"] = category == null ? null : toJObject(category);
            o["publish_status"] = publish_status;
            o["limited_token"] = limited_token;
            o["editors_size"] = editors_size;
            o["is_long_text"] = is_long_text;
            o["max_steps"] = max_Steps;
            o["step_count"] = step_count;
            o["owner_id"] = owner_id;
            o["type"] = type;
            o["content_lastedit"] = ContentLastedit;
            o["Org_content_lastedit"] = toTimeStamp(org_content_lastedit);
            o["tmp_content_lastedit"] = toTimeStamp(tmp_content_lastedit);
            o["isUseLocal"] = isUseLocal;
            if (steps != null)
            {
                JArray jSteps = new JArray();
                foreach (IxranexStep step in steps)
                {
                    jSteps.Add(toJObject(step));
                }
                o["steps"] = jSteps;
                o["isStepsDirty"] = steps.IsDirty;
            }
        }

        /// <summary>
        /// Parses a manual list reply, {"contents_size": n, "contents": [...]}; an empty body or
        /// "[]" means none.
        /// </summary>
        public static IxranexManual[] getManuals(string response, bool withSteps, ImagePriority thumb, ImagePriority url, ImagePriority origin)
        {
            if (string.IsNullOrEmpty(response))
            {
                return new IxranexManual[0];
            }
            JToken jt = parse(response);
            JArray items = jt as JArray ?? get(jt, "contents") as JArray;
            return getManuals(items, withSteps, thumb, url, origin);
        }

        /// <summary>
        /// Reads a bare array of manuals, as in the local Manuals file.
        /// </summary>
        public static IxranexManual[] getManuals(JArray items, bool withSteps, ImagePriority thumb, ImagePriority url, ImagePriority origin)
        {
            List<IxranexManual> result = new List<IxranexManual>();
            if (items != null)
            {
                foreach (JToken item in items)
                {
                    result.Add(new IxranexManual(item, withSteps, thumb, url, origin));
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// The cover's own fields changed, or the manual is not on the server yet.
        /// </summary>
        public bool IsDirty2
        {
            get { return base.IsDirty; }
        }

        public override bool IsDirty
        {
            get
            {
                if (IsDirty2)
                {
                    return true;
                }
                if (steps != null)
                {
                    if (steps.IsDirty)
                    {
                        return true;
                    }
                    foreach (IxranexStep step in steps)
                    {
                        if (step.IsDirty)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Clears the cover's flag only; steps keep theirs until they are sent. When the manual
        /// as a whole stops being dirty, the cache state is checked again.
        /// </summary>
        public override void ClearDirty()
        {
            bool wasDirty = IsDirty;
            base.ClearDirty();
            if (wasDirty && !IsDirty)
            {
                CheckCached();
            }
        }

        protected override void OnEdited()
        {
            base.OnEdited();
            touchContent();
        }

        /// <summary>
        /// Called when the cover, a step or the step order changed: the content is newer now.
        /// </summary>
        internal void touchContent()
        {
            if (dirtyTracking)
            {
                Content_lastedit = DateTime.UtcNow;
            }
        }

        public int FamilyId
        {
            get { return familyId; }
        }

        /// <summary>
        /// 0 or -1: no room; -2: the room no longer exists.
        /// </summary>
        public int RoomId
        {
            get { return roomId; }
            set { SetTracked(ref roomId, value); }
        }

        public string Language
        {
            get { return language; }
            set { SetTracked(ref language, value); }
        }

        /// <summary>
        /// Null means no category.
        /// </summary>
        public IxranexCategory Category
        {
            get { return category; }
            set { SetTracked(ref category, value); }
        }

        public int Publish_status
        {
            get { return publish_status; }
            set { SetTracked(ref publish_status, value); }
        }

        /// <summary>
        /// Token of the limited (restricted) publication, or null.
        /// </summary>
        public string Limited_token
        {
            get { return limited_token; }
            set { SetTracked(ref limited_token, value); }
        }

        public int Editors_size
        {
            get { return editors_size; }
            set { SetTracked(ref editors_size, value); }
        }

        /// <summary>
        /// The server allows long titles and texts for this manual.
        /// </summary>
        public bool Is_long_text
        {
            get { return is_long_text; }
            set { SetTracked(ref is_long_text, value); }
        }

        public int Max_Steps
        {
            get { return max_Steps; }
        }

        public int Step_count
        {
            get { return step_count; }
            set { SetProperty(ref step_count, value); }
        }

        public int Owner_id
        {
            get { return owner_id; }
            set { SetProperty(ref owner_id, value); }
        }

        /// <summary>
        /// Type-2 contents are the ones the manual list asks the server for.
        /// </summary>
        public bool IsType2
        {
            get { return type == 2; }
        }

        /// <summary>
        /// Time of the last change of the content, the cover or any step.
        /// </summary>
        public DateTime Content_lastedit
        {
            get { return content_lastedit; }
            set
            {
                if (SetProperty(ref content_lastedit, value))
                {
                    RaisePropertyChanged("ContentLastedit");
                }
            }
        }

        public string ContentLastedit
        {
            get { return toTimeStamp(content_lastedit); }
        }

        /// <summary>
        /// The server's content edit time at the last sync.
        /// </summary>
        public DateTime Org_content_lastedit
        {
            get { return org_content_lastedit; }
            set { SetProperty(ref org_content_lastedit, value); }
        }

        public StepCollection Steps
        {
            get { return steps; }
            set
            {
                if (steps != null && steps.owner == this)
                {
                    steps.owner = null;
                }
                if (SetProperty(ref steps, value) && value != null)
                {
                    value.owner = this;
                }
            }
        }

        /// <summary>
        /// Every image of the manual is in the local cache; set by CheckCached.
        /// </summary>
        public bool AllCached
        {
            get { return allCached; }
            set { SetProperty(ref allCached, value); }
        }

        /// <summary>
        /// Recomputes AllCached over the cover (thumbnail and display image) and the steps'
        /// display images. With deep, the missing ones are queued for download in the background.
        /// </summary>
        public void CheckCached(bool deep = false)
        {
            bool cached = checkCached(Image, ImageKind.Thumbnail, deep);
            cached &= checkCached(Image, ImageKind.Url, deep);
            if (steps != null)
            {
                foreach (IxranexStep step in steps)
                {
                    cached &= checkCached(step.Image, ImageKind.Url, deep);
                }
            }
            AllCached = cached;
        }

        static bool checkCached(IxranexImage image, ImageKind kind, bool deep)
        {
            if (image == null || image.isCached(kind))
            {
                return true;
            }
            if (deep)
            {
                IxranexImage.addDownload(ImagePriority.Background, kind, image);
            }
            return false;
        }

        /// <summary>
        /// Takes over what the server holds: ids, content, room, category, publish state and
        /// edit times; Steps are left to the caller. With tracking on, content that differs marks
        /// the manual dirty.
        /// </summary>
        public void Copy(IxranexManual server)
        {
            Id = server.Id;
            familyId = server.familyId;
            copyContent(server);
            RoomId = server.roomId;
            if (!string.IsNullOrEmpty(server.language))
            {
                Language = server.language;
            }
            if (category == null || server.category == null || category.Id != server.category.Id)
            {
                Category = server.category;
            }
            Publish_status = server.publish_status;
            Limited_token = server.limited_token;
            Editors_size = server.editors_size;
            Is_long_text = server.is_long_text;
            max_Steps = server.max_Steps;
            Step_count = server.step_count;
            Owner_id = server.owner_id;
            type = server.type;
            Content_lastedit = server.content_lastedit;
            Org_content_lastedit = server.org_content_lastedit;
            RaisePropertyChanged("FamilyId");
        }

        /// <summary>
        /// Raises version 1.0 data to the current version with the server copy: besides the step
        /// fields, the category, which 1.0 did not have.
        /// </summary>
        public void Upgrade(IxranexManual server)
        {
            if (DtaVersion != Const.DtaVersion_1_0)
            {
                return;
            }
            category = server.category;
            base.Upgrade(server);
            RaisePropertyChanged("Category");
        }
    }
}
