using System.IO;
using Newtonsoft.Json.Linq;

namespace QuadaNor.Model
{
    /// <summary>
    /// An audio clip: a server audio (Id above 0) or a local recording or file not uploaded yet
    /// (Id -1).
    /// </summary>
    public class IxranexAudio : IxranexBaseModel
    {
        int id;
        string file_name;

        public IxranexAudio(JObject jo)
        {
            id = getInt(jo, "id");
            // The server's file_name is the uploaded file's bare name; only a full path is a
            // local file.
            string fn = getString(jo, "file_name");
            file_name = fn != null && Path.IsPathRooted(fn) ? fn : null;
        }

        public IxranexAudio(string file)
        {
            id = -1;
            file_name = file;
        }

        public override void ToJObject(JObject o)
        {
            o["id"] = id;
            o["file_name"] = file_name;
        }

        public int Id
        {
            get { return id; }
        }

        /// <summary>
        /// Local path of the audio file, or null.
        /// </summary>
        public string File_name
        {
            get { return file_name; }
        }

        /// <summary>
        /// MIME type of the file by its extension, for example audio/wav.
        /// </summary>
        public string GetContentType()
        {
            return System.Web.MimeMapping.GetMimeMapping(file_name);
        }
    }
}
