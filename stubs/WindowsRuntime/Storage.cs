// Stand-in for Windows.Storage (Windows Runtime, Windows only): files and folders by path on the local file system.
// The classes are partial: the stream members live beside the stream types (Streams.cs, StorageTransaction.cs).
using System;
using System.IO;
using Windows.Foundation;

namespace Windows.Storage
{
    public enum CreationCollisionOption { GenerateUniqueName = 0, ReplaceExisting = 1, FailIfExists = 2, OpenIfExists = 3 }
    public enum FileAccessMode { Read = 0, ReadWrite = 1 }

    public partial class StorageFile
    {
        public string Path { get; }
        public string Name => System.IO.Path.GetFileName(Path);

        StorageFile(string path) { Path = path; }

        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            return AsyncInfo.Run(() =>
            {
                if (!System.IO.Path.IsPathRooted(path)) throw new ArgumentException("The path is not absolute.", nameof(path));
                if (!File.Exists(path)) throw new FileNotFoundException("The system cannot find the file specified.", path);
                return new StorageFile(System.IO.Path.GetFullPath(path));
            });
        }

        internal static StorageFile Create(string path, CreationCollisionOption option)
        {
            if (File.Exists(path))
            {
                switch (option)
                {
                    case CreationCollisionOption.FailIfExists: throw new IOException("Cannot create a file when that file already exists.");
                    case CreationCollisionOption.OpenIfExists: return new StorageFile(path);
                    case CreationCollisionOption.GenerateUniqueName:
                        string dir = System.IO.Path.GetDirectoryName(path), stem = System.IO.Path.GetFileNameWithoutExtension(path), ext = System.IO.Path.GetExtension(path);
                        for (int n = 2; File.Exists(path); n++) path = System.IO.Path.Combine(dir, string.Format("{0} ({1}){2}", stem, n, ext));
                        break;
                }
            }
            File.WriteAllBytes(path, new byte[0]);
            return new StorageFile(path);
        }
    }

    public partial class StorageFolder
    {
        public string Path { get; }

        StorageFolder(string path) { Path = path; }

        public static IAsyncOperation<StorageFolder> GetFolderFromPathAsync(string path)
        {
            return AsyncInfo.Run(() =>
            {
                if (!System.IO.Path.IsPathRooted(path)) throw new ArgumentException("The path is not absolute.", nameof(path));
                if (!Directory.Exists(path)) throw new FileNotFoundException("The system cannot find the path specified.", path);
                return new StorageFolder(System.IO.Path.GetFullPath(path));
            });
        }

        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            return AsyncInfo.Run(() => StorageFile.Create(System.IO.Path.Combine(Path, desiredName), options));
        }
    }
}
