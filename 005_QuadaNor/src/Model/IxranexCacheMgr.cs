using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace QuadaNor.Model
{
    /// <summary>
    /// Registry of the cached image files: each key (a server URL, or the sha256 of a bitmap made
    /// here) maps to its IxranexImageData. It is saved with the local data as
    /// {"DtaVersion", "urls": [{"key", "sha256"}], "sha256s": [sha256]} and restored before the
    /// models are read, so their images are found on disk again. Initialized and Running gate the
    /// periodic cache check.
    /// </summary>
    public static class IxranexCacheMgr
    {
        static readonly Dictionary<string, IxranexImageData> cache = new Dictionary<string, IxranexImageData>();
        static bool running = true;

        public static bool Initialized { get; set; }

        public static bool Running
        {
            get { return running; }
            set { running = value; }
        }

        internal static IxranexImageData Get(string key)
        {
            if (key == null)
            {
                return null;
            }
            lock (cache)
            {
                IxranexImageData data;
                return cache.TryGetValue(key, out data) ? data : null;
            }
        }

        internal static void Register(string key, IxranexImageData data)
        {
            lock (cache)
            {
                cache[key] = data;
            }
        }

        /// <summary>
        /// Forgets every entry, for example on sign-out. The files stay.
        /// </summary>
        public static void reset()
        {
            lock (cache)
            {
                cache.Clear();
            }
        }

        public static void ToJObject(JObject jo)
        {
            JArray urls = new JArray();
            JArray sha256s = new JArray();
            lock (cache)
            {
                foreach (KeyValuePair<string, IxranexImageData> kv in cache)
                {
                    if (kv.Key != kv.Value.sha256)
                    {
                        JObject entry = new JObject();
                        entry["key"] = kv.Key;
                        entry["sha256"] = kv.Value.sha256;
                        urls.Add(entry);
                    }
                    else
                    {
                        sha256s.Add(kv.Value.sha256);
                    }
                }
            }
            jo["DtaVersion"] = Const.DtaVersion;
            jo["urls"] = urls;
            jo["sha256s"] = sha256s;
        }

        /// <summary>
        /// Replaces the registry with the saved one.
        /// </summary>
        public static void FromJObject(JObject jo)
        {
            Dictionary<string, IxranexImageData> entries = FromJObjectTest(jo);
            lock (cache)
            {
                cache.Clear();
                foreach (KeyValuePair<string, IxranexImageData> kv in entries)
                {
                    cache[kv.Key] = kv.Value;
                }
            }
        }

        /// <summary>
        /// Reads a saved registry without touching the live one. Keys with the same sha256 share
        /// one IxranexImageData; entries whose file is gone are left out.
        /// </summary>
        public static Dictionary<string, IxranexImageData> FromJObjectTest(JToken jt)
        {
            Dictionary<string, IxranexImageData> result = new Dictionary<string, IxranexImageData>();
            Dictionary<string, IxranexImageData> bySha256 = new Dictionary<string, IxranexImageData>();
            JArray urls = jt == null ? null : jt["urls"] as JArray;
            if (urls != null)
            {
                foreach (JToken entry in urls)
                {
                    add(result, bySha256, (string)entry["key"], (string)entry["sha256"]);
                }
            }
            JArray sha256s = jt == null ? null : jt["sha256s"] as JArray;
            if (sha256s != null)
            {
                foreach (JToken sha256 in sha256s)
                {
                    add(result, bySha256, (string)sha256, (string)sha256);
                }
            }
            return result;
        }

        static void add(Dictionary<string, IxranexImageData> result, Dictionary<string, IxranexImageData> bySha256, string key, string sha256)
        {
            if (key == null || sha256 == null)
            {
                return;
            }
            IxranexImageData data;
            if (!bySha256.TryGetValue(sha256, out data))
            {
                data = new IxranexImageData(sha256);
                if (!data.Exists)
                {
                    return;
                }
                bySha256[sha256] = data;
            }
            result[key] = data;
        }
    }
}
