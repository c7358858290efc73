using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace QuadaNor.Model
{
    /// <summary>
    /// An item of the clipboard: a step that belongs to no manual. Org_lastedit is the server's
    /// lastedit seen at the last sync; a different server value means the server changed it.
    /// </summary>
    public class IxranexClip : IxranexStep
    {
        DateTime org_lastedit;

        /// <summary>
        /// A new clip without an image, to be created on the server at the next sync.
        /// </summary>
        public IxranexClip()
        {
        }

        /// <summary>
        /// A clip with the content of src, a step, clip or manual cover. Callers reset Id when
        /// the clip is new.
        /// </summary>
        public IxranexClip(IxranexStep src) : base(src)
        {
            setManual(null);
            IxranexClip clip = src as IxranexClip;
            if (clip != null)
            {
                org_lastedit = clip.org_lastedit;
            }
        }

        public IxranexClip(JToken jo, ImagePriority thumb, ImagePriority url, ImagePriority origin) : base(jo, null, false, thumb, url, origin)
        {
            org_lastedit = has(jo, "Org_lastedit") ? getTime(jo, "Org_lastedit") : lastedit;
        }

        public override void ToJObject(JObject o)
        {
            base.ToJObject(o);
            o["Org_lastedit"] = toTimeStamp(org_lastedit);
        }

        /// <summary>
        /// Parses the clip list: {"clips": [...]} or a bare array.
        /// </summary>
        public static IxranexClip[] getClipboards(string response, ImagePriority thumb, ImagePriority url, ImagePriority origin)
        {
            List<IxranexClip> result = new List<IxranexClip>();
            if (!string.IsNullOrEmpty(response))
            {
                JToken jt = parse(response);
                JArray items = jt as JArray ?? get(jt, "clips") as JArray;
                if (items != null)
                {
                    foreach (JToken item in items)
                    {
                        result.Add(new IxranexClip(item, thumb, url, origin));
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Reads the "clips" array of the local Clipboards file.
        /// </summary>
        public static ClipCollection getClipboards(JArray items, ImagePriority thumb, ImagePriority url, ImagePriority origin)
        {
            List<IxranexClip> result = new List<IxranexClip>();
            if (items != null)
            {
                foreach (JToken item in items)
                {
                    result.Add(new IxranexClip(item, thumb, url, origin));
                }
            }
            return new ClipCollection(result);
        }

        public DateTime Org_lastedit
        {
            get { return org_lastedit; }
        }

        /// <summary>
        /// Takes over the server's copy; changed content marks the clip dirty while tracking is
        /// on.
        /// </summary>
        public void Copy(IxranexClip server)
        {
            base.Copy(server);
            org_lastedit = server.org_lastedit;
        }
    }
}
