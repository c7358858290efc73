// Stand-in for Windows.Graphics.Imaging (Windows Runtime, Windows only): decoding an image from a stream,
// scaling its pixels and encoding them as JPEG, all through System.Drawing (libgdiplus under Mono).
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Unknown = 0, Rgba8 = 30, Bgra8 = 87 }
    public enum BitmapAlphaMode { Premultiplied = 0, Straight = 1, Ignore = 2 }
    public enum BitmapInterpolationMode { NearestNeighbor = 0, Linear = 1, Cubic = 2, Fant = 3 }
    public enum ExifOrientationMode { IgnoreExifOrientation = 0, RespectExifOrientation = 1 }
    public enum ColorManagementMode { DoNotColorManage = 0, ColorManageToSRgb = 1 }

    public sealed class BitmapTransform
    {
        /// <summary>Target size in pixels; 0 keeps the source's size.</summary>
        public uint ScaledWidth { get; set; }
        public uint ScaledHeight { get; set; }
        public BitmapInterpolationMode InterpolationMode { get; set; }
    }

    public sealed class PixelDataProvider
    {
        byte[] pixels;

        internal PixelDataProvider(byte[] pixels) { this.pixels = pixels; }

        /// <summary>Hands over the pixel bytes; the provider holds none afterwards.</summary>
        public byte[] DetachPixelData()
        {
            var detached = pixels;
            pixels = null;
            return detached;
        }
    }

    public sealed class BitmapDecoder
    {
        readonly Bitmap bitmap;

        BitmapDecoder(Bitmap bitmap) { this.bitmap = bitmap; }

        public uint PixelWidth => (uint)bitmap.Width;
        public uint PixelHeight => (uint)bitmap.Height;
        public double DpiX => bitmap.HorizontalResolution;
        public double DpiY => bitmap.VerticalResolution;
        /// <summary>Every image is decoded to 32-bit BGRA.</summary>
        public BitmapPixelFormat BitmapPixelFormat => BitmapPixelFormat.Bgra8;
        public BitmapAlphaMode BitmapAlphaMode => Image.IsAlphaPixelFormat(bitmap.PixelFormat) ? BitmapAlphaMode.Straight : BitmapAlphaMode.Ignore;

        /// <summary>Decodes the image the stream holds, read from its start; the stream's position is left as it was.</summary>
        public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
        {
            var source = ((RandomAccessStreamOverStream)stream).Stream;
            return AsyncInfo.Run(() =>
            {
                var copy = new MemoryStream();
                long position = source.Position;
                source.Position = 0;
                source.CopyTo(copy);
                source.Position = position;
                // GDI+ reads the stream as long as the image lives; the decoder keeps its own copy.
                return new BitmapDecoder(new Bitmap(copy));
            });
        }

        /// <summary>
        /// The pixels, scaled as the transform says, in the given format, row after row without padding.
        /// The orientation and colour arguments have nothing to act on here: the rendered pages this decoder
        /// reads carry no EXIF orientation and are already sRGB.
        /// </summary>
        public IAsyncOperation<PixelDataProvider> GetPixelDataAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode, BitmapTransform transform,
            ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode)
        {
            if (pixelFormat != BitmapPixelFormat.Bgra8 && pixelFormat != BitmapPixelFormat.Rgba8) throw new ArgumentException("Only Bgra8 and Rgba8 are supported.", nameof(pixelFormat));
            return AsyncInfo.Run(() =>
            {
                int width = transform.ScaledWidth == 0 ? bitmap.Width : (int)transform.ScaledWidth;
                int height = transform.ScaledHeight == 0 ? bitmap.Height : (int)transform.ScaledHeight;
                var format = alphaMode == BitmapAlphaMode.Premultiplied ? PixelFormat.Format32bppPArgb : PixelFormat.Format32bppArgb;
                var pixels = new byte[width * height * 4];
                using (var scaled = new Bitmap(width, height, format))
                {
                    using (var g = System.Drawing.Graphics.FromImage(scaled))
                    {
                        g.CompositingMode = CompositingMode.SourceCopy;
                        g.InterpolationMode = interpolation(transform.InterpolationMode);
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        g.DrawImage(bitmap, new Rectangle(0, 0, width, height));
                    }
                    var data = scaled.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, format);
                    try
                    {
                        for (int y = 0; y < height; y++) Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * width * 4, width * 4);
                    }
                    finally { scaled.UnlockBits(data); }
                }
                // GDI+ keeps B, G, R, A in memory.
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    if (pixelFormat == BitmapPixelFormat.Rgba8) { byte b = pixels[i]; pixels[i] = pixels[i + 2]; pixels[i + 2] = b; }
                    if (alphaMode == BitmapAlphaMode.Ignore) pixels[i + 3] = 255;
                }
                return new PixelDataProvider(pixels);
            });
        }

        static InterpolationMode interpolation(BitmapInterpolationMode mode)
        {
            switch (mode)
            {
                case BitmapInterpolationMode.NearestNeighbor: return InterpolationMode.NearestNeighbor;
                case BitmapInterpolationMode.Linear: return InterpolationMode.HighQualityBilinear;
                default: return InterpolationMode.HighQualityBicubic;
            }
        }
    }

    public sealed class BitmapEncoder
    {
        /// <summary>The identifier of the JPEG encoder (the Windows Imaging Component's CLSID_WICJpegEncoder).</summary>
        public static Guid JpegEncoderId { get; } = new Guid("1a34f5c1-4a5a-46dc-b644-1f4567e7a676");
        /// <summary>HRESULT of WINCODEC_ERR_UNSUPPORTEDOPERATION.</summary>
        const int UnsupportedOperation = unchecked((int)0x88982F81);

        readonly Stream target;
        BitmapPixelFormat pixelFormat;
        uint width, height;
        double dpiX, dpiY;
        byte[] pixels;

        BitmapEncoder(Stream target) { this.target = target; }

        /// <summary>When set, FlushAsync fails with WINCODEC_ERR_UNSUPPORTEDOPERATION: this encoder makes no thumbnails.</summary>
        public bool IsThumbnailGenerated { get; set; }

        public static IAsyncOperation<BitmapEncoder> CreateAsync(Guid encoderId, IRandomAccessStream stream)
        {
            if (encoderId != JpegEncoderId) throw new ArgumentException("Only the JPEG encoder is supported.", nameof(encoderId));
            var target = ((RandomAccessStreamOverStream)stream).Stream;
            return AsyncInfo.Run(() => new BitmapEncoder(target));
        }

        public void SetPixelData(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode, uint width, uint height, double dpiX, double dpiY, byte[] pixels)
        {
            if (pixelFormat != BitmapPixelFormat.Bgra8 && pixelFormat != BitmapPixelFormat.Rgba8) throw new ArgumentException("Only Bgra8 and Rgba8 are supported.", nameof(pixelFormat));
            if (pixels.Length < width * height * 4) throw new ArgumentException("Fewer pixel bytes than width x height x 4.", nameof(pixels));
            this.pixelFormat = pixelFormat;
            this.width = width;
            this.height = height;
            this.dpiX = dpiX;
            this.dpiY = dpiY;
            this.pixels = pixels;
        }

        /// <summary>
        /// Writes the pixels as JPEG (quality 0.9, the Windows default) at the stream's current position.
        /// JPEG keeps no alpha: the alpha bytes are dropped.
        /// </summary>
        public IAsyncAction FlushAsync()
        {
            return AsyncInfo.Run(() =>
            {
                if (IsThumbnailGenerated) throw new COMException("The operation is unsupported: no thumbnail can be made.", UnsupportedOperation);
                using (var bitmap = new Bitmap((int)width, (int)height, PixelFormat.Format24bppRgb))
                {
                    bitmap.SetResolution((float)dpiX, (float)dpiY);
                    var data = bitmap.LockBits(new Rectangle(0, 0, (int)width, (int)height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                    try
                    {
                        var row = new byte[width * 3];
                        bool rgba = pixelFormat == BitmapPixelFormat.Rgba8;
                        for (int y = 0; y < height; y++)
                        {
                            for (int x = 0, s = (int)(y * width * 4); x < width; x++, s += 4)
                            {
                                // GDI+ keeps B, G, R in memory.
                                row[x * 3] = pixels[rgba ? s + 2 : s];
                                row[x * 3 + 1] = pixels[s + 1];
                                row[x * 3 + 2] = pixels[rgba ? s : s + 2];
                            }
                            Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
                        }
                    }
                    finally { bitmap.UnlockBits(data); }
                    var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    using (var parameters = new EncoderParameters(1))
                    {
                        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                        bitmap.Save(target, codec, parameters);
                    }
                }
            });
        }
    }
}
