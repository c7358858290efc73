using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Windows.Media.Imaging;
using Newtonsoft.Json.Linq;

namespace QuadaNor.Model
{
    /// <summary>
    /// An image in three sizes: ThumbnailImage, UrlImage (the display image, with the marks drawn
    /// in) and OriginImage (the unmarked original). Each size is kept in the disk cache under
    /// workingDir\Images (see IxranexCacheMgr) and, for a server image, downloaded from its URL on
    /// demand: synchronously by getUrlImage/getOriginImage, or in the background through
    /// addDownload, whose queue serves Heigh before Medium, Low and Background.
    /// Id above 0 is a server image, 0 is no image, below 0 an image to upload (-1 made here, -2
    /// copied from another item, -3 edited). getNoImage() is the shared "no image" object.
    /// </summary>
    public class IxranexImage : IxranexBaseModel
    {
        /// <summary>
        /// Root of the local data, set at start-up; images are cached in its Images folder and
        /// the offline data is packed from and unpacked into it.
        /// </summary>
        public static string workingDir;

        /// <summary>
        /// Raised on a download thread when a download starts or ends, with the number running.
        /// </summary>
        public static event DownloadChangedEventHandler DownloadChanged;

        /// <summary>
        /// Longer side of a thumbnail made here, in pixels.
        /// </summary>
        const int ThumbnailSize = 160;
        const int DownloadThreads = 2;

        static readonly MyBlockingQueue downloadQueue = new MyBlockingQueue();
        static readonly object workersLock = new object();
        static bool workersStarted;
        static int downloadings;
        static readonly IxranexImage noImage = new IxranexImage();

        /// <summary>
        /// Lets callers name the source kind through this class, as IxranexImage.SourceType.Url.
        /// </summary>
        public static class SourceType
        {
            public const IxranexImageSource Url = IxranexImageSource.Url;
        }

        enum ErrorState
        {
            None,
            IoError,
            DiskFull,
        }

        int id;
        string url_thumbnail;
        string url;
        string url_origin;
        // A resource or file the bitmap is read from, instead of the cache.
        string uri;
        public IxranexImageSource sourceType;

        // BitmapSources, held as object so the class loads without WPF (the model is tested under
        // Mono).
        object thumbnailImage;
        object urlImage;
        object originImage;

        ImageDataRef thumbnail_data;
        ImageDataRef url_data;
        ImageDataRef origin_data;
        ErrorState error;
        readonly object loadLock = new object();

        IxranexImage()
        {
        }

        /// <summary>
        /// Reads an image of a server reply or of the saved local data, finds its sizes in the
        /// cache and queues each size's download at the given priority (None: not queued).
        /// </summary>
        public IxranexImage(JObject jo, ImagePriority thumbPriority, ImagePriority urlPriority, ImagePriority originPriority)
        {
            id = getInt(jo, "id");
            url_thumbnail = getString(jo, "url_thumbnail");
            url = getString(jo, "url");
            url_origin = getString(jo, "url_origin");
            uri = getString(jo, "uri");
            string source = getString(jo, "sourceType");
            if (source != null)
            {
                sourceType = (IxranexImageSource)Enum.Parse(typeof(IxranexImageSource), source);
            }
            if (has(jo, "DtaVersion"))
            {
                DtaVersion = getString(jo, "DtaVersion");
            }
            thumbnail_data = findData(getString(jo, "thumbnailData") ?? getUrl(ImageKind.Thumbnail));
            url_data = findData(getString(jo, "urlData") ?? getUrl(ImageKind.Url));
            origin_data = findData(getString(jo, "originData") ?? getUrl(ImageKind.Url_origin));
            addDownload(thumbPriority, ImageKind.Thumbnail, this);
            addDownload(urlPriority, ImageKind.Url, this);
            addDownload(originPriority, ImageKind.Url_origin, this);
        }

        /// <summary>
        /// A copy sharing src's bitmaps and cache entries.
        /// </summary>
        public IxranexImage(IxranexImage src)
        {
            id = src.id;
            url_thumbnail = src.url_thumbnail;
            url = src.url;
            url_origin = src.url_origin;
            uri = src.uri;
            sourceType = src.sourceType;
            DtaVersion = src.DtaVersion;
            thumbnailImage = src.thumbnailImage;
            urlImage = src.urlImage;
            originImage = src.originImage;
            thumbnail_data = src.thumbnail_data;
            url_data = src.url_data;
            origin_data = src.origin_data;
        }

        /// <summary>
        /// An image made here (capture, file, paste), to be uploaded: Id -1. The bitmap is the
        /// display image and the original; it and its thumbnail are written to the cache at once,
        /// and IsError/IsDiskFullError tell whether that failed.
        /// </summary>
        public IxranexImage(BitmapSource bitmap)
        {
            id = -1;
            sourceType = IxranexImageSource.Bitmap;
            BitmapSource image = IxranexImageData.frozen(bitmap);
            urlImage = image;
            originImage = image;
            url_data = getBitmapImageData(image, null, true);
            origin_data = url_data;
            GenerateThumbnail();
        }

        /// <summary>
        /// An image at uri: a server URL for Url, else a resource or file, read at once.
        /// </summary>
        public IxranexImage(string uri, IxranexImageSource source)
        {
            sourceType = source;
            if (source == IxranexImageSource.Url)
            {
                url = uri;
            }
            else
            {
                this.uri = uri;
                if (source != IxranexImageSource.Resource)
                {
                    id = -1;
                }
                loadUri();
            }
        }

        public override void ToJObject(JObject o)
        {
            o["id"] = id;
            o["url_thumbnail"] = url_thumbnail;
            o["url"] = url;
            o["url_origin"] = url_origin;
            o["uri"] = uri;
            o["sourceType"] = sourceType.ToString();
            o["DtaVersion"] = DtaVersion;
            o["thumbnailData"] = thumbnail_data == null ? null : thumbnail_data.Key;
            o["urlData"] = url_data == null ? null : url_data.Key;
            o["originData"] = origin_data == null ? null : origin_data.Key;
        }

        /// <summary>
        /// The "image" value of a step: null stands for no image.
        /// </summary>
        internal static JToken toJToken(IxranexImage image)
        {
            if (image == null || image == noImage)
            {
                return JValue.CreateNull();
            }
            return IxranexStep.toJObject(image);
        }

        internal static IxranexImage fromJToken(JToken jt, ImagePriority thumbPriority, ImagePriority urlPriority, ImagePriority originPriority)
        {
            JObject jo = jt as JObject;
            if (jo == null)
            {
                return noImage;
            }
            return new IxranexImage(jo, thumbPriority, urlPriority, originPriority);
        }

        public static IxranexImage getNoImage()
        {
            return noImage;
        }

        /// <summary>
        /// True when there is no bitmap.
        /// </summary>
        public static bool IsNullImage(BitmapSource bitmap)
        {
            return bitmap == null;
        }

        public int Id
        {
            get { return id; }
            set { SetProperty(ref id, value); }
        }

        /// <summary>
        /// Server URL of the display image; null once the bitmap was replaced here.
        /// </summary>
        public string Url
        {
            get { return url; }
            set { SetProperty(ref url, value); }
        }

        /// <summary>
        /// Server URL of the original; null once the bitmap was replaced here.
        /// </summary>
        public string Url_origin
        {
            get { return url_origin; }
            set { SetProperty(ref url_origin, value); }
        }

        public BitmapSource ThumbnailImage
        {
            get { return (BitmapSource)thumbnailImage; }
            set
            {
                if (!ReferenceEquals(thumbnailImage, value))
                {
                    thumbnailImage = value;
                    RaisePropertyChanged("ThumbnailImage");
                }
            }
        }

        public BitmapSource UrlImage
        {
            get { return (BitmapSource)urlImage; }
            set
            {
                if (!ReferenceEquals(urlImage, value))
                {
                    urlImage = value;
                    RaisePropertyChanged("UrlImage");
                }
            }
        }

        public BitmapSource OriginImage
        {
            get { return (BitmapSource)originImage; }
            set
            {
                if (!ReferenceEquals(originImage, value))
                {
                    originImage = value;
                    RaisePropertyChanged("OriginImage");
                }
            }
        }

        public ImageDataRef thumbnailData
        {
            get { return thumbnail_data; }
        }

        /// <summary>
        /// The cached display image. Storing a new one for an image made here also makes a new
        /// thumbnail from UrlImage.
        /// </summary>
        public ImageDataRef urlData
        {
            get { return url_data; }
            set
            {
                url_data = value;
                if (value != null && sourceType == IxranexImageSource.Bitmap)
                {
                    GenerateThumbnail();
                }
            }
        }

        public ImageDataRef originData
        {
            get { return origin_data; }
            set { origin_data = value; }
        }

        /// <summary>
        /// Writing to the cache failed.
        /// </summary>
        public bool IsError()
        {
            return error != ErrorState.None;
        }

        /// <summary>
        /// Writing to the cache failed because the disk is full.
        /// </summary>
        public bool IsDiskFullError()
        {
            return error == ErrorState.DiskFull;
        }

        void setError(Exception ex)
        {
            // ERROR_HANDLE_DISK_FULL (39) and ERROR_DISK_FULL (112) in the low word of the HRESULT.
            int code = ex.HResult & 0xFFFF;
            error = (code == 39 || code == 112) ? ErrorState.DiskFull : ErrorState.IoError;
        }

        /// <summary>
        /// Encodes bitmap, stores it in the cache when save is set and returns the hold on it. key
        /// is the cache key; null keys the data by its sha256. A failed write sets IsError.
        /// </summary>
        public ImageDataRef getBitmapImageData(BitmapSource bitmap, string key, bool save)
        {
            byte[] data = IxranexImageData.encode(bitmap);
            IxranexImageData imageData;
            if (save)
            {
                Exception writeError;
                imageData = IxranexImageData.Store(data, out writeError);
                if (writeError != null)
                {
                    setError(writeError);
                }
            }
            else
            {
                imageData = new IxranexImageData(IxranexImageData.hash(data));
            }
            imageData.setBitmap(IxranexImageData.frozen(bitmap));
            string cacheKey = key ?? imageData.sha256;
            if (imageData.Exists)
            {
                IxranexCacheMgr.Register(cacheKey, imageData);
            }
            return new ImageDataRef(cacheKey, imageData);
        }

        /// <summary>
        /// Makes ThumbnailImage from UrlImage (loading that first if needed) and caches it.
        /// </summary>
        public void GenerateThumbnail()
        {
            BitmapSource source = UrlImage;
            if (source == null)
            {
                getUrlImage();
                source = UrlImage;
            }
            if (source == null)
            {
                return;
            }
            BitmapSource thumbnail = IxranexImageData.scale(source, ThumbnailSize);
            ThumbnailImage = thumbnail;
            thumbnail_data = getBitmapImageData(thumbnail, null, true);
        }

        /// <summary>
        /// Loads UrlImage now, from the cache or by downloading it.
        /// </summary>
        public void getUrlImage()
        {
            load(ImageKind.Url, true);
        }

        /// <summary>
        /// Loads OriginImage now, from the cache or by downloading it.
        /// </summary>
        public void getOriginImage()
        {
            load(ImageKind.Url_origin, true);
        }

        /// <summary>
        /// True when OriginImage is available without a download (it is loaded from the cache
        /// if needed).
        /// </summary>
        public bool hitTestOriginImage()
        {
            return load(ImageKind.Url_origin, false);
        }

        /// <summary>
        /// Brings a bitmap back into memory from the cache before it is shown; one not in the
        /// cache is queued for download at high priority.
        /// </summary>
        public void swapin(ImageKind kind)
        {
            if (!load(kind, false))
            {
                addDownload(ImagePriority.Heigh, kind, this);
            }
        }

        /// <summary>
        /// Queues a background load of one size of image. Nothing is queued for None, for no
        /// image, for resource or file images, or when that size is loaded already.
        /// </summary>
        public static void addDownload(ImagePriority priority, ImageKind kind, IxranexImage image)
        {
            if (priority == ImagePriority.None || image == null || image == noImage || image.uri != null)
            {
                return;
            }
            if (image.getBitmap(kind) != null)
            {
                return;
            }
            startWorkers();
            downloadQueue.Enqueue(priority, new ImageDownloadToken(kind, priority, image));
        }

        /// <summary>
        /// The size is in the cache on disk, or needs no cache (no image, resource or file).
        /// </summary>
        internal bool isCached(ImageKind kind)
        {
            if (this == noImage || uri != null)
            {
                return true;
            }
            ImageDataRef dataRef = getDataRef(kind) ?? findData(getUrl(kind));
            return dataRef != null && dataRef.Data.Exists;
        }

        static void startWorkers()
        {
            lock (workersLock)
            {
                if (workersStarted)
                {
                    return;
                }
                for (int i = 0; i < DownloadThreads; i++)
                {
                    Thread thread = new Thread(downloadWorker);
                    thread.IsBackground = true;
                    thread.Name = "IxranexImage download " + i;
                    thread.Start();
                }
                workersStarted = true;
            }
        }

        static void downloadWorker()
        {
            while (true)
            {
                ImageDownloadToken token = downloadQueue.Dequeue();
                try
                {
                    foreach (ImageKind kind in new ImageKind[] { ImageKind.Thumbnail, ImageKind.Url, ImageKind.Url_origin })
                    {
                        if ((token.kind & kind) != 0)
                        {
                            token.image.load(kind, true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    try { Trace.TraceError("image download\n" + ex.ToString()); } catch { }
                }
            }
        }

        /// <summary>
        /// Makes the bitmap of one size available: already loaded, decoded from the cache, or,
        /// with download, fetched from its URL and cached under that URL. Returns whether the
        /// bitmap is there.
        /// </summary>
        bool load(ImageKind kind, bool download)
        {
            lock (loadLock)
            {
                if (getBitmap(kind) != null)
                {
                    return true;
                }
                if (this == noImage)
                {
                    return false;
                }
                if (uri != null)
                {
                    loadUri();
                    return getBitmap(kind) != null;
                }
                ImageDataRef dataRef = getDataRef(kind);
                if (dataRef == null)
                {
                    dataRef = findData(getUrl(kind));
                    setDataRef(kind, dataRef);
                }
                if (dataRef != null)
                {
                    IxranexImageData data = dataRef.Data;
                    lock (data.lockObj)
                    {
                        if (data.bitmapSource == null && data.Exists)
                        {
                            data.RegenerateImage();
                        }
                        if (data.bitmapSource != null)
                        {
                            setBitmap(kind, data.bitmapSource);
                            return true;
                        }
                    }
                }
                string address = getUrl(kind);
                if (!download || address == null)
                {
                    return false;
                }
                byte[] bytes = downloadData(address);
                if (bytes == null)
                {
                    return false;
                }
                Exception writeError;
                IxranexImageData stored = IxranexImageData.Store(bytes, out writeError);
                if (writeError != null)
                {
                    setError(writeError);
                }
                BitmapSource bitmap;
                try
                {
                    bitmap = IxranexImageData.decode(bytes);
                }
                catch (Exception ex)
                {
                    stored.err = true;
                    try { Trace.TraceWarning("image decode " + address + "\n" + ex.Message); } catch { }
                    return false;
                }
                stored.setBitmap(bitmap);
                // Only data on disk can be found again by its URL.
                if (writeError == null)
                {
                    IxranexCacheMgr.Register(address, stored);
                }
                setDataRef(kind, new ImageDataRef(address, stored));
                setBitmap(kind, bitmap);
                return true;
            }
        }

        void loadUri()
        {
            try
            {
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.UriSource = new Uri(uri, UriKind.RelativeOrAbsolute);
                bitmapImage.EndInit();
                bitmapImage.Freeze();
                ThumbnailImage = bitmapImage;
                UrlImage = bitmapImage;
                OriginImage = bitmapImage;
            }
            catch (Exception ex)
            {
                try { Trace.TraceWarning("image " + uri + "\n" + ex.Message); } catch { }
            }
        }

        static byte[] downloadData(string address)
        {
            raiseDownloadChanged(Interlocked.Increment(ref downloadings));
            try
            {
                using (WebClient client = new WebClient())
                {
                    return client.DownloadData(address);
                }
            }
            catch (Exception ex)
            {
                try { Trace.TraceWarning("image download " + address + "\n" + ex.Message); } catch { }
                return null;
            }
            finally
            {
                raiseDownloadChanged(Interlocked.Decrement(ref downloadings));
            }
        }

        static void raiseDownloadChanged(int numOfDownloadings)
        {
            DownloadChangedEventHandler handler = DownloadChanged;
            if (handler != null)
            {
                handler(null, new DownloadChangedEventArgs(numOfDownloadings));
            }
        }

        static ImageDataRef findData(string key)
        {
            IxranexImageData data = IxranexCacheMgr.Get(key);
            return data == null ? null : new ImageDataRef(key, data);
        }

        /// <summary>
        /// Without a thumbnail or original URL of its own, the display image stands in.
        /// </summary>
        string getUrl(ImageKind kind)
        {
            switch (kind)
            {
                case ImageKind.Thumbnail:
                    return url_thumbnail ?? url;
                case ImageKind.Url_origin:
                    return url_origin ?? url;
                default:
                    return url;
            }
        }

        object getBitmap(ImageKind kind)
        {
            switch (kind)
            {
                case ImageKind.Thumbnail:
                    return thumbnailImage;
                case ImageKind.Url_origin:
                    return originImage;
                default:
                    return urlImage;
            }
        }

        void setBitmap(ImageKind kind, BitmapSource bitmap)
        {
            switch (kind)
            {
                case ImageKind.Thumbnail:
                    ThumbnailImage = bitmap;
                    break;
                case ImageKind.Url_origin:
                    OriginImage = bitmap;
                    break;
                default:
                    UrlImage = bitmap;
                    break;
            }
        }

        ImageDataRef getDataRef(ImageKind kind)
        {
            switch (kind)
            {
                case ImageKind.Thumbnail:
                    return thumbnail_data;
                case ImageKind.Url_origin:
                    return origin_data;
                default:
                    return url_data;
            }
        }

        void setDataRef(ImageKind kind, ImageDataRef dataRef)
        {
            switch (kind)
            {
                case ImageKind.Thumbnail:
                    thumbnail_data = dataRef;
                    break;
                case ImageKind.Url_origin:
                    origin_data = dataRef;
                    break;
                default:
                    url_data = dataRef;
                    break;
            }
        }
    }
}
