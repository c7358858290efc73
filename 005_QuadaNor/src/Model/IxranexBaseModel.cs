using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuadaNor.ViewModel;

namespace QuadaNor.Model
{
    /// <summary>
    /// Common base of the models: JSON and time helpers, the data version and dirty tracking.
    /// A tracked property marks the object dirty only when its value really changes while tracking
    /// is on; StopDirtyTraking/StartDirtyTracking bracket writes that are not local edits, such as
    /// values taken from the server. Parse constructors fill fields directly, so a freshly read
    /// object is never dirty except through its saved "isDirty" flag.
    /// </summary>
    public abstract class IxranexBaseModel : ObservableObject, IDirty
    {
        /// <summary>
        /// Timestamps are written in UTC with seven fraction digits, so a DateTime survives the
        /// text form unchanged, for example "2015-04-01T12:34:56.1234567Z".
        /// </summary>
        const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";

        protected bool isDirty;
        protected bool dirtyTracking = true;

        protected IxranexBaseModel()
        {
            DtaVersion = Const.DtaVersion;
        }

        /// <summary>
        /// Version of the data layout the object was made with. Objects read from the server or
        /// made here are of the current version; saved local data keeps its own.
        /// </summary>
        public string DtaVersion { get; set; }

        public virtual bool IsDirty
        {
            get { return isDirty; }
        }

        public virtual void SetDirty()
        {
            isDirty = true;
        }

        public virtual void ClearDirty()
        {
            isDirty = false;
        }

        public void StopDirtyTraking()
        {
            dirtyTracking = false;
        }

        public void StartDirtyTracking()
        {
            dirtyTracking = true;
        }

        /// <summary>
        /// Fills o with the object's fields, in the form its JToken constructor reads back.
        /// </summary>
        public abstract void ToJObject(JObject o);

        /// <summary>
        /// Sets a tracked property. A real change raises PropertyChanged and, while tracking is
        /// on, marks the object dirty and calls OnEdited.
        /// </summary>
        protected bool SetTracked<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (!SetProperty(ref storage, value, propertyName))
            {
                return false;
            }
            if (dirtyTracking)
            {
                isDirty = true;
                OnEdited();
            }
            return true;
        }

        /// <summary>
        /// Called after a tracked property changed while tracking was on.
        /// </summary>
        protected virtual void OnEdited()
        {
        }

        /// <summary>
        /// Parses a server response body or saved file. Callers index the result directly.
        /// </summary>
        public static JObject getJObject(string response)
        {
            using (JsonTextReader reader = textReader(response))
            {
                return JObject.Load(reader);
            }
        }

        /// <summary>
        /// Parses an object or an array.
        /// </summary>
        protected static JToken parse(string response)
        {
            using (JsonTextReader reader = textReader(response))
            {
                return JToken.ReadFrom(reader);
            }
        }

        /// <summary>
        /// Strings are kept as they are, so a title that looks like a date is not turned into one.
        /// </summary>
        static JsonTextReader textReader(string response)
        {
            JsonTextReader reader = new JsonTextReader(new StringReader(response));
            reader.DateParseHandling = DateParseHandling.None;
            return reader;
        }

        /// <summary>
        /// The current time in the same text form as the firstedit/lastedit stamps.
        /// </summary>
        public static string getTimeStamp()
        {
            return toTimeStamp(DateTime.UtcNow);
        }

        /// <summary>
        /// An unset time (DateTime.MinValue) gives null, which is sent as an empty form value.
        /// </summary>
        protected static string toTimeStamp(DateTime time)
        {
            if (time == default(DateTime))
            {
                return null;
            }
            return toUtc(time).ToString(TimeFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A time without a kind is taken as UTC, as all stamps here are.
        /// </summary>
        static DateTime toUtc(DateTime time)
        {
            if (time.Kind == DateTimeKind.Unspecified)
            {
                return DateTime.SpecifyKind(time, DateTimeKind.Utc);
            }
            return time.ToUniversalTime();
        }

        static bool isNull(JToken token)
        {
            return token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined;
        }

        protected static JToken get(JToken jo, string key)
        {
            JObject o = jo as JObject;
            if (o == null)
            {
                return null;
            }
            JToken token = o[key];
            return isNull(token) ? null : token;
        }

        protected static bool has(JToken jo, string key)
        {
            JObject o = jo as JObject;
            return o != null && o.Property(key) != null;
        }

        protected static string getString(JToken jo, string key)
        {
            JToken token = get(jo, key);
            if (token == null)
            {
                return null;
            }
            if (token.Type == JTokenType.Date)
            {
                return toTimeStamp((DateTime)token);
            }
            return (string)token;
        }

        protected static int getInt(JToken jo, string key, int defaultValue = 0)
        {
            int? value = getIntN(jo, key);
            return value.HasValue ? value.Value : defaultValue;
        }

        protected static int? getIntN(JToken jo, string key)
        {
            JToken token = get(jo, key);
            if (token == null)
            {
                return null;
            }
            if (token.Type == JTokenType.String)
            {
                int value;
                if (int.TryParse((string)token, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    return value;
                }
                return null;
            }
            return (int)token;
        }

        protected static double getDouble(JToken jo, string key)
        {
            JToken token = get(jo, key);
            if (token == null)
            {
                return 0.0;
            }
            if (token.Type == JTokenType.String)
            {
                double value;
                double.TryParse((string)token, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                return value;
            }
            return (double)token;
        }

        protected static bool getBool(JToken jo, string key)
        {
            JToken token = get(jo, key);
            if (token == null)
            {
                return false;
            }
            if (token.Type == JTokenType.String)
            {
                string s = (string)token;
                return s == "true" || s == "1";
            }
            if (token.Type == JTokenType.Integer)
            {
                return (int)token != 0;
            }
            return (bool)token;
        }

        /// <summary>
        /// Reads a stamp given as text or, when the JSON parser already turned it into a date, as
        /// a date. Missing or unreadable stamps give DateTime.MinValue.
        /// </summary>
        protected static DateTime getTime(JToken jo, string key)
        {
            JToken token = get(jo, key);
            if (token == null)
            {
                return default(DateTime);
            }
            if (token.Type == JTokenType.Date)
            {
                return toUtc((DateTime)token);
            }
            DateTime value;
            if (DateTime.TryParse((string)token, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value))
            {
                return value;
            }
            return default(DateTime);
        }
    }
}
