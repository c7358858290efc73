using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuadaNor.Model
{
    /// <summary>
    /// One cached bitmap file, workingDir\Images\{sha256}, named after the hash of its content so
    /// the same picture is stored once. bitmapSource is the decoded bitmap, frozen so any thread
    /// may use it; RegenerateImage decodes the file again under lockObj. err marks a failed decode
    /// or write.
    /// </summary>
    public class IxranexImageData
    {
        public readonly string sha256;
        public readonly object lockObj = new object();
        public bool err;

        // A BitmapSource, held as object so the class loads without WPF (the model is tested under
        // Mono).
        object bitmap;

        public IxranexImageData(string sha256)
        {
            this.sha256 = sha256;
        }

        public BitmapSource bitmapSource
        {
            get { return (BitmapSource)bitmap; }
        }

        internal void setBitmap(BitmapSource bitmapSource)
        {
            bitmap = bitmapSource;
        }

        internal string FilePath
        {
            get { return Path.Combine(IxranexImage.workingDir, "Images", sha256); }
        }

        internal bool Exists
        {
            get { return IxranexImage.workingDir != null && File.Exists(FilePath); }
        }

        /// <summary>
        /// Decodes the file again, replacing bitmapSource; a missing or broken file sets err.
        /// </summary>
        public void RegenerateImage()
        {
            try
            {
                bitmap = decode(File.ReadAllBytes(FilePath));
                err = false;
            }
            catch (Exception ex)
            {
                bitmap = null;
                err = true;
                try { Trace.TraceWarning("RegenerateImage " + sha256 + "\n" + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Writes data to the cache under its hash, unless that file is there already. A failed
        /// write is returned in writeError and sets err; the data is then not on disk.
        /// </summary>
        internal static IxranexImageData Store(byte[] data, out Exception writeError)
        {
            IxranexImageData imageData = new IxranexImageData(hash(data));
            writeError = null;
            string tmp = null;
            try
            {
                string path = imageData.FilePath;
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Written under a temporary name first, so a half-written file never carries
                    // a valid hash name.
                    tmp = path + "." + Guid.NewGuid().ToString("N");
                    File.WriteAllBytes(tmp, data);
                    if (!File.Exists(path))
                    {
                        File.Move(tmp, path);
                        tmp = null;
                    }
                }
            }
            catch (Exception ex)
            {
                writeError = ex;
                imageData.err = true;
            }
            finally
            {
                if (tmp != null)
                {
                    try { File.Delete(tmp); } catch { }
                }
            }
            return imageData;
        }

        internal static string hash(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(data))
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Decodes image file data (JPEG, PNG, ...) into a frozen bitmap.
        /// </summary>
        internal static BitmapSource decode(byte[] data)
        {
            BitmapImage bitmapImage = new BitmapImage();
            using (MemoryStream ms = new MemoryStream(data))
            {
                bitmapImage.BeginInit();
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = ms;
                bitmapImage.EndInit();
            }
            bitmapImage.Freeze();
            return bitmapImage;
        }

        /// <summary>
        /// PNG data of a bitmap. A bitmap that is not frozen is encoded on its own thread.
        /// </summary>
        internal static byte[] encode(BitmapSource bitmapSource)
        {
            if (!bitmapSource.IsFrozen && !bitmapSource.CheckAccess())
            {
                return bitmapSource.Dispatcher.Invoke(() => encode(bitmapSource));
            }
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
            using (MemoryStream ms = new MemoryStream())
            {
                encoder.Save(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// A frozen bitmap whose longer side is at most size pixels.
        /// </summary>
        internal static BitmapSource scale(BitmapSource bitmapSource, int size)
        {
            double factor = Math.Min(1.0, (double)size / Math.Max(bitmapSource.PixelWidth, bitmapSource.PixelHeight));
            BitmapSource result = bitmapSource;
            if (factor < 1.0)
            {
                result = new TransformedBitmap(bitmapSource, new ScaleTransform(factor, factor));
            }
            return frozen(result);
        }

        /// <summary>
        /// The bitmap itself when frozen, else a frozen copy when it can be made.
        /// </summary>
        internal static BitmapSource frozen(BitmapSource bitmapSource)
        {
            if (bitmapSource == null || bitmapSource.IsFrozen || !bitmapSource.CanFreeze)
            {
                return bitmapSource;
            }
            return (BitmapSource)bitmapSource.GetAsFrozen();
        }
    }

    /// <summary>
    /// An image's hold on a cached bitmap: the cache key (the server URL of a downloaded bitmap,
    /// or the sha256 of one made here) and the data it stands for.
    /// </summary>
    public class ImageDataRef
    {
        public ImageDataRef(string key, IxranexImageData data)
        {
            Key = key;
            Data = data;
        }

        public string Key { get; private set; }

        public IxranexImageData Data { get; private set; }
    }
}
