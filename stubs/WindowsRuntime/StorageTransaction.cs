// Stand-in for the transacted write of Windows.Storage (Windows Runtime, Windows only): writes go to a work file
// beside the target, and CommitAsync puts it in the target's place.
using System.IO;
using Windows.Foundation;

namespace Windows.Storage
{
    public partial class StorageFile
    {
        public IAsyncOperation<StorageStreamTransaction> OpenTransactedWriteAsync()
        {
            return AsyncInfo.Run(() => new StorageStreamTransaction(Path));
        }
    }

    /// <summary>The stream of a transaction; here it names the work file that the media classes write.</summary>
    public sealed class TransactedWriteStream
    {
        internal string WorkPath { get; }

        internal TransactedWriteStream(string workPath) { WorkPath = workPath; }
    }

    public sealed class StorageStreamTransaction
    {
        readonly string target;

        public TransactedWriteStream Stream { get; }

        internal StorageStreamTransaction(string target)
        {
            this.target = target;
            Stream = new TransactedWriteStream(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(target), "." + System.IO.Path.GetFileName(target) + ".transaction"));
        }

        /// <summary>Replaces the target with what was written.</summary>
        public IAsyncAction CommitAsync()
        {
            return AsyncInfo.Run(() =>
            {
                if (!File.Exists(Stream.WorkPath)) throw new IOException("Nothing was written to the transaction.");
                File.Delete(target);
                File.Move(Stream.WorkPath, target);
            });
        }
    }
}
