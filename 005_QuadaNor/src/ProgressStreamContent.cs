using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace QuadaNor
{
    /// <summary>
    /// Stream content for uploads that calls Progress after each chunk written to the request.
    /// The stream is closed once it has been sent, which releases the uploaded file.
    /// </summary>
    public class ProgressStreamContent : HttpContent
    {
        private readonly Stream content;
        private readonly int bufferSize;
        // Taken at construction: the Content-Length header is computed again after the stream
        // has been sent and closed.
        private readonly long length;

        public ProgressDelegate Progress { get; set; }

        public ProgressStreamContent(Stream content, int bufferSize)
        {
            this.content = content;
            this.bufferSize = bufferSize;
            this.length = content.CanSeek ? content.Length - content.Position : -1;
        }

        /// <summary>
        /// For a 5,000,000-byte file and a 1 MiB buffer Progress gets (1048576, 1048576,
        /// 5000000), (1048576, 2097152, 5000000) ... and last (805696, 5000000, 5000000).
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            var buffer = new byte[bufferSize];
            long uploaded = 0;
            using (content)
            {
                while (true)
                {
                    int read = await content.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    if (read <= 0)
                    {
                        break;
                    }
                    await stream.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                    uploaded += read;

                    ProgressDelegate progress = Progress;
                    if (progress != null)
                    {
                        progress(read, uploaded, length);
                    }
                }
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = this.length;
            return length >= 0;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                content.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
