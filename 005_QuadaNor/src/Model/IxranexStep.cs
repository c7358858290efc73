using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace QuadaNor.Model
{
    /// <summary>
    /// One page of a manual: title, text, image with its marking, optional video and audio, tag,
    /// location and links. IxranexManual (the cover) and IxranexClip are steps too. Image is never
    /// null; "no image" is the shared IxranexImage.getNoImage(). Id 0 or less means the step is not
    /// on the server yet, so it counts as dirty until it gets a server Id.
    /// </summary>
    public class IxranexStep : IxranexBaseModel
    {
        int id;
        string title;
        string text;
        string marking;
        IxranexImage image;
        IxranexVideo video;
        IxranexAudio audio;
        string tag;
        string latitude;
        string longitude;
        LinkCollection links;
        LinkCollection orgLinks;
        IxranexManual manual;

        /// <summary>
        /// Times of the first and the last edit, sent as firstedit/lastedit. A tracked change sets
        /// lastedit to now.
        /// </summary>
        public DateTime firstedit;
        public DateTime lastedit;

        /// <summary>
        /// FamilyId of the manual a deleted step was removed from, so StepDeleted entries can be
        /// matched to their manual after a restart, when Manual is gone.
        /// </summary>
        public int delManualId;

        /// <summary>
        /// A new item of the current data version without an image, first edited now.
        /// </summary>
        protected IxranexStep()
        {
            image = IxranexImage.getNoImage();
            firstedit = lastedit = DateTime.UtcNow;
        }

        /// <summary>
        /// A new empty step of parent; it takes the parent's data version. The caller adds it to
        /// parent.Steps.
        /// </summary>
        public IxranexStep(IxranexManual parent) : this()
        {
            manual = parent;
            if (parent != null)
            {
                DtaVersion = parent.DtaVersion;
            }
        }

        /// <summary>
        /// A copy of the content and ids of src (a step, clip or manual cover), in the same manual.
        /// The copy shares src's image, video, audio and link objects and starts clean.
        /// </summary>
        public IxranexStep(IxranexStep src)
        {
            id = src.id;
            title = src.title;
            text = src.text;
            marking = src.marking;
            image = src.image;
            video = src.video;
            audio = src.audio;
            tag = src.tag;
            latitude = src.latitude;
            longitude = src.longitude;
            links = src.links;
            orgLinks = src.orgLinks;
            firstedit = src.firstedit;
            lastedit = src.lastedit;
            manual = src.manual;
            DtaVersion = src.DtaVersion;
        }

        /// <summary>
        /// Reads a step of a server reply or of the saved local data. withSteps is the flag of the
        /// manual read it belongs to; a step has no steps of its own, so it is not used here. The
        /// priorities queue the image's thumbnail, display and original downloads (None: none).
        /// </summary>
        public IxranexStep(JToken jo, IxranexManual manual, bool withSteps, ImagePriority thumb, ImagePriority url, ImagePriority origin)
        {
            this.manual = manual;
            read(jo, thumb, url, origin);
        }

        /// <summary>
        /// Reads the fields common to steps, clips and covers. Keys follow the server's
        /// snake_case names; keys only the local data has are named after the member.
        /// </summary>
        protected void read(JToken jo, ImagePriority thumb, ImagePriority url, ImagePriority origin)
        {
            id = getInt(jo, "id");
            title = getString(jo, "title");
            text = getString(jo, "text");
            marking = getString(jo, "marking");
            image = IxranexImage.fromJToken(get(jo, "image"), thumb, url, origin);
            JObject jVideo = get(jo, "video") as JObject;
            video = jVideo == null ? null : new IxranexVideo(jVideo);
            JObject jAudio = get(jo, "audio") as JObject;
            audio = jAudio == null ? null : new IxranexAudio(jAudio);
            tag = getString(jo, "tag");
            latitude = getString(jo, "latitude");
            longitude = getString(jo, "longitude");
            links = LinkCollection.fromJToken(get(jo, "links"));
            // The server sends the links once; they are also the links of the last sync.
            orgLinks = LinkCollection.fromJToken(has(jo, "OrgLinks") ? get(jo, "OrgLinks") : get(jo, "links"));
            firstedit = getTime(jo, "firstedit");
            lastedit = getTime(jo, "lastedit");
            if (has(jo, "DtaVersion"))
            {
                DtaVersion = getString(jo, "DtaVersion");
            }
            isDirty = getBool(jo, "isDirty");
            delManualId = getInt(jo, "delManualId");
        }

        public override void ToJObject(JObject o)
        {
            o["id"] = id;
            o["title"] = title;
            o["text"] = text;
            o["marking"] = marking;
            o["image"] = IxranexImage.toJToken(image);
            o["video"] = video == null ? null : toJObject(video);
            o["audio"] = audio == null ? null : toJObject(audio);
            o["tag"] = tag;
            o["latitude"] = latitude;
            o["longitude"] = longitude;
            o["links"] = LinkCollection.toJToken(links);
            o["OrgLinks"] = LinkCollection.toJToken(orgLinks);
            o["firstedit"] = Firstedit;
            o["lastedit"] = Lastedit;
            o["DtaVersion"] = DtaVersion;
            o["isDirty"] = isDirty;
            o["delManualId"] = delManualId;
        }

        internal static JObject toJObject(IxranexBaseModel model)
        {
            JObject o = new JObject();
            model.ToJObject(o);
            return o;
        }

        /// <summary>
        /// Parses a GetManual reply: element 0 is the manual itself (the cover), the steps follow
        /// in their order. The steps belong to manual, the local manual being filled.
        /// </summary>
        public static IxranexStep[] getSteps(string response, IxranexManual manual, bool withSteps = false, ImagePriority thumb = ImagePriority.None, ImagePriority url = ImagePriority.None, ImagePriority origin = ImagePriority.None)
        {
            JObject jo = getJObject(response);
            List<IxranexStep> result = new List<IxranexStep>();
            result.Add(new IxranexManual(jo, withSteps, thumb, url, origin));
            JArray jSteps = get(jo, "steps") as JArray;
            if (jSteps != null)
            {
                foreach (JToken jStep in jSteps)
                {
                    result.Add(new IxranexStep(jStep, manual, withSteps, thumb, url, origin));
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Not on the server yet (Id 0 or less), or changed since the last sync.
        /// </summary>
        public override bool IsDirty
        {
            get { return isDirty || id <= 0; }
        }

        public int Id
        {
            get { return id; }
            set { SetProperty(ref id, value); }
        }

        public string Title
        {
            get { return title; }
            set { SetTracked(ref title, value); }
        }

        public string Text
        {
            get { return text; }
            set { SetTracked(ref text, value); }
        }

        /// <summary>
        /// JSON of the image edit marks (ImageEditLib IxranexMarking), or null.
        /// </summary>
        public string Marking
        {
            get { return marking; }
            set { SetTracked(ref marking, value); }
        }

        /// <summary>
        /// Setting null stores the no-image object, so Image is never null.
        /// </summary>
        public IxranexImage Image
        {
            get { return image; }
            set { SetTracked(ref image, value ?? IxranexImage.getNoImage()); }
        }

        public IxranexVideo Video
        {
            get { return video; }
            set { SetTracked(ref video, value); }
        }

        public IxranexAudio Audio
        {
            get { return audio; }
            set { SetTracked(ref audio, value); }
        }

        public string Tag
        {
            get { return tag; }
            set { SetTracked(ref tag, value); }
        }

        public string Latitude
        {
            get { return latitude; }
            set { SetTracked(ref latitude, value); }
        }

        public string Longitude
        {
            get { return longitude; }
            set { SetTracked(ref longitude, value); }
        }

        /// <summary>
        /// Links to web pages (Url) and to other manuals (Target_id); may be null.
        /// </summary>
        public LinkCollection Links
        {
            get { return links; }
            set { SetTracked(ref links, value); }
        }

        /// <summary>
        /// The links as they were at the last sync; may be null.
        /// </summary>
        public LinkCollection OrgLinks
        {
            get { return orgLinks; }
            set { SetProperty(ref orgLinks, value); }
        }

        public string Firstedit
        {
            get { return toTimeStamp(firstedit); }
        }

        public string Lastedit
        {
            get { return toTimeStamp(lastedit); }
        }

        public IxranexManual Manual
        {
            get { return manual; }
        }

        /// <summary>
        /// Working copies are detached from their manual with null.
        /// </summary>
        public void setManual(IxranexManual manual)
        {
            this.manual = manual;
            RaisePropertyChanged("Manual");
        }

        /// <summary>
        /// 1-based position in the manual's steps, or 0 when the step is not in them.
        /// </summary>
        public int StepNo
        {
            get
            {
                if (manual == null || manual.Steps == null)
                {
                    return 0;
                }
                return manual.Steps.IndexOf(this) + 1;
            }
        }

        /// <summary>
        /// Raised by the manual's StepCollection when its steps change, so a shown StepNo follows.
        /// </summary>
        internal void stepNoChanged()
        {
            RaisePropertyChanged("StepNo");
        }

        protected override void OnEdited()
        {
            lastedit = DateTime.UtcNow;
            RaisePropertyChanged("Lastedit");
            if (manual != null && manual != this)
            {
                manual.touchContent();
            }
        }

        /// <summary>
        /// Takes over the content, ids and edit times of src. Changed content marks the step
        /// dirty while tracking is on.
        /// </summary>
        public void Copy(IxranexStep src)
        {
            Id = src.Id;
            DtaVersion = src.DtaVersion;
            copyContent(src);
        }

        /// <summary>
        /// Media with the same server Id are kept, so their loaded bitmaps and local files stay.
        /// Links are taken only when src has some, since links are not sent to the server.
        /// </summary>
        protected void copyContent(IxranexStep src)
        {
            Title = src.title;
            Text = src.text;
            Marking = src.marking;
            if (!sameMedia(image, src.image))
            {
                Image = src.image;
            }
            if (!sameMedia(video, src.video))
            {
                Video = src.video;
            }
            if (!sameMedia(audio, src.audio))
            {
                Audio = src.audio;
            }
            Tag = src.tag;
            Latitude = src.latitude;
            Longitude = src.longitude;
            if (src.links != null)
            {
                Links = src.links;
                OrgLinks = src.orgLinks;
            }
            firstedit = src.firstedit;
            lastedit = src.lastedit;
            RaisePropertyChanged("Firstedit");
            RaisePropertyChanged("Lastedit");
        }

        static bool sameMedia(IxranexImage a, IxranexImage b)
        {
            return a == b || (a != null && b != null && a.Id > 0 && a.Id == b.Id);
        }

        static bool sameMedia(IxranexVideo a, IxranexVideo b)
        {
            return a == b || (a != null && b != null && a.Id > 0 && a.Id == b.Id);
        }

        static bool sameMedia(IxranexAudio a, IxranexAudio b)
        {
            return a == b || (a != null && b != null && a.Id > 0 && a.Id == b.Id);
        }

        /// <summary>
        /// Raises version 1.0 data to the current version: video, audio, tag, location and links,
        /// which 1.0 did not have, are taken from the server copy. This is not a local edit, so
        /// nothing is marked dirty.
        /// </summary>
        public void Upgrade(IxranexStep server)
        {
            if (DtaVersion != Const.DtaVersion_1_0)
            {
                return;
            }
            video = server.video;
            audio = server.audio;
            tag = server.tag;
            latitude = server.latitude;
            longitude = server.longitude;
            links = server.links;
            orgLinks = server.orgLinks;
            upgradeImage(server.image);
            DtaVersion = server.DtaVersion;
            RaisePropertyChanged("Video");
            RaisePropertyChanged("Audio");
            RaisePropertyChanged("Tag");
            RaisePropertyChanged("Links");
        }

        /// <summary>
        /// The server's record of the same image raises the local one to the current version.
        /// </summary>
        protected void upgradeImage(IxranexImage serverImage)
        {
            if (image.DtaVersion == Const.DtaVersion_1_0 && serverImage != null && image.Id > 0 && image.Id == serverImage.Id)
            {
                image.DtaVersion = serverImage.DtaVersion;
            }
        }
    }
}
