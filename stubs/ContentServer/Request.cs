// Stand-in for the product's content server, which can't be had here: one received request, with
// its query, its form fields (url-encoded or multipart) and its uploaded files.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace ContentServer
{
    public class UploadedFile
    {
        public string FileName;
        public string ContentType;
        public byte[] Data;
    }

    public class Request
    {
        public string Method;
        // The path below /api/v1 without ".json" and trailing "/", split on "/": "/steps/9.json/" gives { "steps", "9" }.
        public string[] Segments;
        public string RawPath;
        public NameValueCollection Query;
        public NameValueCollection Form = new NameValueCollection();
        public Dictionary<string, UploadedFile> Files = new Dictionary<string, UploadedFile>();
        public string SessionId;
        // "http://host[:port]" as the client addressed this server, for the media URLs in replies.
        public string BaseUrl;

        static readonly Regex DispositionParam = new Regex("(?:^|;)\\s*(?<k>[\\w*]+)\\s*=\\s*(?:\"(?<v>[^\"]*)\"|(?<v>[^;]*))");

        public Request(HttpListenerRequest request)
        {
            Method = request.HttpMethod.ToUpperInvariant();
            RawPath = request.Url.AbsolutePath;
            string path = RawPath.TrimEnd('/');
            if (path.StartsWith(Server.ApiRoot))
            {
                path = path.Substring(Server.ApiRoot.Length);
            }
            if (path.EndsWith(".json"))
            {
                path = path.Substring(0, path.Length - ".json".Length);
            }
            Segments = path.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            Query = HttpUtility.ParseQueryString(request.Url.Query, Encoding.UTF8);
            string host = request.Headers["Host"];
            BaseUrl = "http://" + (string.IsNullOrEmpty(host) ? request.Url.Authority : host);

            // The session cookie is read from the header itself, so its value comes back exactly as it was set.
            string cookies = request.Headers["Cookie"];
            if (cookies != null)
            {
                foreach (string part in cookies.Split(';'))
                {
                    int eq = part.IndexOf('=');
                    if (eq > 0 && part.Substring(0, eq).Trim() == Server.SessionCookie)
                    {
                        SessionId = part.Substring(eq + 1).Trim();
                    }
                }
            }

            byte[] body;
            using (var ms = new MemoryStream())
            {
                request.InputStream.CopyTo(ms);
                body = ms.ToArray();
            }
            string contentType = request.ContentType ?? "";
            if (contentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            {
                Form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body), Encoding.UTF8);
            }
            else if (contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
            {
                ParseMultipart(body, contentType);
            }
        }

        /// <summary>
        /// A form field, or the query parameter of that name when the form has none (DELETE and GET
        /// requests carry the token in the query).
        /// </summary>
        public string Param(string name)
        {
            return Form[name] ?? Query[name];
        }

        void ParseMultipart(byte[] body, string contentType)
        {
            Match m = Regex.Match(contentType, "boundary=(?:\"(?<b>[^\"]+)\"|(?<b>[^;\\s]+))", RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                return;
            }
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + m.Groups["b"].Value);
            int pos = IndexOf(body, delimiter, 0);
            while (pos >= 0)
            {
                int start = pos + delimiter.Length;
                // "--" after a delimiter closes the body.
                if (start + 1 < body.Length && body[start] == '-' && body[start + 1] == '-')
                {
                    break;
                }
                start += 2; // CRLF after the delimiter
                int next = IndexOf(body, delimiter, start);
                if (next < 0)
                {
                    break;
                }
                int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                if (headerEnd < 0 || headerEnd > next)
                {
                    break;
                }
                string headers = Encoding.UTF8.GetString(body, start, headerEnd - start);
                int dataStart = headerEnd + 4;
                int dataEnd = next - 2; // CRLF before the next delimiter
                byte[] data = new byte[Math.Max(0, dataEnd - dataStart)];
                Array.Copy(body, dataStart, data, 0, data.Length);
                AddPart(headers, data);
                pos = next;
            }
        }

        void AddPart(string headers, byte[] data)
        {
            string name = null;
            string fileName = null;
            string partType = null;
            foreach (string line in headers.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon < 0)
                {
                    continue;
                }
                string key = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                if (key.Equals("Content-Disposition", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (Match p in DispositionParam.Matches(value))
                    {
                        string k = p.Groups["k"].Value.ToLowerInvariant();
                        if (k == "name")
                        {
                            name = p.Groups["v"].Value.Trim();
                        }
                        else if (k == "filename")
                        {
                            fileName = p.Groups["v"].Value.Trim();
                        }
                    }
                }
                else if (key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    partType = value;
                }
            }
            if (name == null)
            {
                return;
            }
            if (fileName != null)
            {
                Files[name] = new UploadedFile { FileName = Path.GetFileName(fileName), ContentType = partType ?? "application/octet-stream", Data = data };
            }
            else
            {
                Form[name] = Encoding.UTF8.GetString(data);
            }
        }

        static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            for (int i = start; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
