using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using QuadaNor;
using Xunit;

namespace QuadaNor.Tests
{
    public class InfraTests
    {
        // Upload as CommService.CreateVideo builds it: the file in a ProgressStreamContent with a
        // 1 MiB buffer inside multipart form data. Progress must count up to the file length,
        // the multipart length must match what is sent, and the file must be released after.
        [Fact]
        public async Task UploadReportsProgressPerChunkAndReleasesTheFile()
        {
            string file = Path.GetTempFileName();
            var data = new byte[2 * 1024 * 1024 + 5000];
            for (int i = 0; i < data.Length; i++) data[i] = (byte)(i % 251);
            File.WriteAllBytes(file, data);
            try
            {
                var calls = new List<long[]>();
                var requestContent = new MultipartFormDataContent("==========test==========");
                var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                var fileContent = new ProgressStreamContent(fileStream, 1024 * 1024);
                fileContent.Progress = new ProgressDelegate((bytes, total, expected) => calls.Add(new[] { bytes, total, expected }));
                requestContent.Add(fileContent, "\"video[video]\"", "a.mp4");

                long? announced = requestContent.Headers.ContentLength;
                var sent = new MemoryStream();
                await requestContent.CopyToAsync(sent);

                Assert.Equal(sent.Length, announced);
                Assert.Equal(3, calls.Count);
                Assert.Equal(new long[] { 1048576, 1048576, data.Length }, calls[0]);
                Assert.Equal(new long[] { 1048576, 2097152, data.Length }, calls[1]);
                Assert.Equal(new long[] { 5000, data.Length, data.Length }, calls[2]);
                string body = Encoding.GetEncoding("iso-8859-1").GetString(sent.ToArray());
                Assert.Contains(Encoding.GetEncoding("iso-8859-1").GetString(data, 1048000, 2000), body);

                using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
