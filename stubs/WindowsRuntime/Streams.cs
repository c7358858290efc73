// Stand-in for Windows.Storage.Streams (Windows Runtime, Windows only): random-access streams over a
// System.IO stream (memory or file), byte buffers, and StorageFile.OpenAsync that opens a file as such a stream.
using System;
using System.IO;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public enum InputStreamOptions { None = 0, Partial = 1, ReadAhead = 2 }

    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    /// <summary>A fixed-capacity byte buffer; Length is how many of its bytes hold data.</summary>
    public sealed class Buffer : IBuffer
    {
        internal readonly byte[] Bytes;
        uint length;

        public Buffer(uint capacity) { Bytes = new byte[capacity]; }

        public uint Capacity => (uint)Bytes.Length;
        public uint Length
        {
            get => length;
            set
            {
                if (value > Capacity) throw new ArgumentException("The length is larger than the capacity.", nameof(value));
                length = value;
            }
        }
    }

    public interface IRandomAccessStream : IDisposable
    {
        ulong Size { get; }
        void Seek(ulong position);
        IAsyncOperationWithProgress<IBuffer, uint> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options);
        IAsyncOperationWithProgress<uint, uint> WriteAsync(IBuffer buffer);
    }

    /// <summary>
    /// The stand-in's common body of the random-access streams: reads and writes at the current position
    /// of the System.IO stream it holds, which the other stand-in classes (PDF rendering, bitmap coding) use directly.
    /// </summary>
    public abstract class RandomAccessStreamOverStream : IRandomAccessStream
    {
        internal Stream Stream { get; }

        protected RandomAccessStreamOverStream(Stream stream) { Stream = stream; }

        public ulong Size => (ulong)Stream.Length;

        public void Seek(ulong position) { Stream.Position = (long)position; }

        /// <summary>
        /// Reads up to count bytes into the buffer and sets its Length. With Partial it returns after the
        /// first read that gives bytes; otherwise it reads until count bytes or the end of the stream.
        /// </summary>
        public IAsyncOperationWithProgress<IBuffer, uint> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options)
        {
            var target = (Buffer)buffer;
            if (count > target.Capacity) throw new ArgumentOutOfRangeException(nameof(count));
            return AsyncInfo.Run<IBuffer, uint>(progress =>
            {
                int done = 0, n;
                while (done < count && (n = Stream.Read(target.Bytes, done, (int)count - done)) > 0)
                {
                    done += n;
                    progress((uint)done);
                    if (options == InputStreamOptions.Partial) break;
                }
                target.Length = (uint)done;
                return target;
            });
        }

        public IAsyncOperationWithProgress<uint, uint> WriteAsync(IBuffer buffer)
        {
            var source = (Buffer)buffer;
            return AsyncInfo.Run<uint, uint>(progress =>
            {
                Stream.Write(source.Bytes, 0, (int)source.Length);
                progress(source.Length);
                return source.Length;
            });
        }

        public void Dispose() { Stream.Dispose(); }
    }

    public sealed class InMemoryRandomAccessStream : RandomAccessStreamOverStream
    {
        public InMemoryRandomAccessStream() : base(new MemoryStream()) { }
    }

    public sealed class FileRandomAccessStream : RandomAccessStreamOverStream
    {
        internal FileRandomAccessStream(FileStream stream) : base(stream) { }
    }
}

namespace Windows.Storage
{
    public partial class StorageFile
    {
        public IAsyncOperation<IRandomAccessStream> OpenAsync(FileAccessMode accessMode)
        {
            return AsyncInfo.Run<IRandomAccessStream>(() => new FileRandomAccessStream(accessMode == FileAccessMode.Read
                ? new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)
                : new FileStream(Path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)));
        }
    }
}
