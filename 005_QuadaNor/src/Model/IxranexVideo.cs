using System.IO;
using Newtonsoft.Json.Linq;

namespace QuadaNor.Model
{
    /// <summary>
    /// A video: a server video (Id above 0, played from its URLs or a downloaded copy) or a local
    /// file not uploaded yet (Id -1). An edited video keeps its unedited source in Base_video and
    /// the edit marks (freeze frames, cuts) as IxranexVideoMarkFile JSON in Mark_file. Instances
    /// are compared by reference.
    /// </summary>
    public class IxranexVideo : IxranexBaseModel
    {
        int id;
        string url_mp4_transcoded;
        string url_mp4;
        string url_quicktime;

        /// <summary>
        /// Local path of the video file, or null. For a server video it is the downloaded copy.
        /// </summary>
        public string file_name;

        /// <summary>
        /// The file was made by this program (resized or edited), so it may be deleted once
        /// nothing uses it.
        /// </summary>
        public bool isDtaGen;

        public IxranexVideo(JObject jo)
        {
            id = getInt(jo, "id");
            // The server's file_name is the uploaded file's bare name; only a full path is a
            // local file.
            string fn = getString(jo, "file_name");
            file_name = fn != null && Path.IsPathRooted(fn) ? fn : null;
            url_mp4_transcoded = getString(jo, "url_mp4_transcoded");
            url_mp4 = getString(jo, "url_mp4");
            url_quicktime = getString(jo, "url_quicktime");
            JObject jBase = get(jo, "base_video") as JObject;
            Base_video = jBase == null ? null : new IxranexVideo(jBase);
            Mark_file = getString(jo, "mark_file");
            Rotate = getInt(jo, "rotate_angle");
            Width = getInt(jo, "width");
            Height = getInt(jo, "height");
            Duration = getDouble(jo, "duration");
            Framerate = getString(jo, "framerate");
            JTokenFfprobe = get(jo, "JTokenFfprobe");
            isDtaGen = getBool(jo, "isDtaGen");
        }

        /// <summary>
        /// A video file made by this program; the caller sets isDtaGen and the edit fields.
        /// </summary>
        public IxranexVideo(string file) : this(file, null)
        {
        }

        /// <summary>
        /// A video file picked or captured by the user. The checker, when given, supplies the
        /// size, length, frame rate, rotation and ffprobe data.
        /// </summary>
        public IxranexVideo(string file, MultiMediaFileChecker checker)
        {
            id = -1;
            file_name = file;
            if (checker != null)
            {
                Width = checker.Width;
                Height = checker.Height;
                Duration = checker.Duration;
                Framerate = checker.Framerate;
                Rotate = checker.Rotate;
                JTokenFfprobe = checker.JTokenFfprobe;
            }
        }

        public override void ToJObject(JObject o)
        {
            o["id"] = id;
            o["file_name"] = file_name;
            o["url_mp4_transcoded"] = url_mp4_transcoded;
            o["url_mp4"] = url_mp4;
            o["url_quicktime"] = url_quicktime;
            o["base_video"] = Base_video == null ? null : IxranexStep.toJObject(Base_video);
            o["mark_file"] = Mark_file;
            o["rotate_angle"] = Rotate;
            o["width"] = Width;
            o["height"] = Height;
            o["duration"] = Duration;
            o["framerate"] = Framerate;
            o["JTokenFfprobe"] = JTokenFfprobe == null ? null : JTokenFfprobe.DeepClone();
            o["isDtaGen"] = isDtaGen;
        }

        public int Id
        {
            get { return id; }
        }

        public string File_name
        {
            get { return file_name; }
        }

        public string Url_mp4_transcoded
        {
            get { return url_mp4_transcoded; }
        }

        public string Url_mp4
        {
            get { return url_mp4; }
        }

        public string Url_quicktime
        {
            get { return url_quicktime; }
        }

        public IxranexVideo Base_video { get; set; }

        public string Mark_file { get; set; }

        /// <summary>
        /// Rotation in degrees, sent as video[rotate_angle].
        /// </summary>
        public int Rotate { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        /// <summary>
        /// Length in seconds.
        /// </summary>
        public double Duration { get; set; }

        public string Framerate { get; set; }

        /// <summary>
        /// The ffprobe output the size and length came from.
        /// </summary>
        public JToken JTokenFfprobe { get; set; }

        /// <summary>
        /// MIME type of the file by its extension, for example video/mp4.
        /// </summary>
        public string GetContentType()
        {
            return System.Web.MimeMapping.GetMimeMapping(file_name);
        }
    }
}
