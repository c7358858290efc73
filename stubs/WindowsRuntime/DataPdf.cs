// Stand-in for Windows.Data.Pdf (Windows Runtime, Windows only): PDF documents opened and pages rendered by
// PDFium through the PdfiumViewer stand-in; a page is rendered as PNG at 96 DPI (sizes in device-independent
// pixels, 1/96 inch), as on Windows, or as JPEG when the render options ask for it. Also Windows.Foundation.Size,
// which PdfPage.Size returns.
using System;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    /// <summary>Width and height, kept as 32-bit floats as the Windows Runtime keeps them.</summary>
    public struct Size
    {
        float width, height;

        public Size(double width, double height) { this.width = (float)width; this.height = (float)height; }

        public double Width { get => width; set => width = (float)value; }
        public double Height { get => height; set => height = (float)value; }
    }
}

namespace Windows.Data.Pdf
{
    public sealed class PdfDocument
    {
        /// <summary>HRESULT of ERROR_WRONG_PASSWORD: a password is missing or wrong.</summary>
        const int WrongPassword = unchecked((int)0x8007052B);
        /// <summary>HRESULT of E_FAIL: PDFium could not open the file for another reason.</summary>
        const int GenericFail = unchecked((int)0x80004005);

        readonly PdfiumViewer.PdfDocument document;

        PdfDocument(PdfiumViewer.PdfDocument document) { this.document = document; }

        public uint PageCount => (uint)document.PageCount;

        public PdfPage GetPage(uint pageIndex)
        {
            if (pageIndex >= PageCount) throw new ArgumentOutOfRangeException(nameof(pageIndex));
            return new PdfPage(document, (int)pageIndex);
        }

        public static IAsyncOperation<PdfDocument> LoadFromFileAsync(StorageFile file)
        {
            return LoadFromFileAsync(file, null);
        }

        /// <summary>
        /// Opens the file with PDFium. Its errors come out as on Windows: a COMException whose HResult is
        /// ERROR_WRONG_PASSWORD for a missing or wrong password and E_FAIL otherwise.
        /// </summary>
        public static IAsyncOperation<PdfDocument> LoadFromFileAsync(StorageFile file, string password)
        {
            return AsyncInfo.Run(() =>
            {
                try { return new PdfDocument(PdfiumViewer.PdfDocument.Load(file.Path, password)); }
                catch (PdfiumViewer.PdfException e)
                {
                    if (e.Error == PdfiumViewer.PdfError.WrongPassword) throw new COMException("The specified network password is not correct.", WrongPassword);
                    throw new COMException("Unspecified error (" + e.Message + ")", GenericFail);
                }
            });
        }
    }

    /// <summary>How a page is rendered; only the encoder is taken.</summary>
    public sealed class PdfPageRenderOptions
    {
        public Guid BitmapEncoderId { get; set; }
    }

    public sealed class PdfPage : IDisposable
    {
        readonly PdfiumViewer.PdfDocument document;

        internal PdfPage(PdfiumViewer.PdfDocument document, int index)
        {
            this.document = document;
            Index = (uint)index;
        }

        public uint Index { get; }

        /// <summary>The page size in device-independent pixels (PDF points x 96 / 72).</summary>
        public Size Size
        {
            get
            {
                var points = document.PageSizes[(int)Index];
                return new Size(points.Width * 96.0 / 72.0, points.Height * 96.0 / 72.0);
            }
        }

        /// <summary>Writes the page, on white at 96 DPI, as a PNG image at the stream's current position.</summary>
        public IAsyncAction RenderToStreamAsync(IRandomAccessStream outputStream)
        {
            return RenderToStreamAsync(outputStream, new PdfPageRenderOptions());
        }

        /// <summary>Renders as JPEG when the options name the JPEG encoder, and as PNG otherwise.</summary>
        public IAsyncAction RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options)
        {
            var target = ((RandomAccessStreamOverStream)outputStream).Stream;
            var format = options.BitmapEncoderId == BitmapEncoder.JpegEncoderId ? ImageFormat.Jpeg : ImageFormat.Png;
            return AsyncInfo.Run(() =>
            {
                using (var image = document.Render((int)Index, 96F, 96F, false))
                {
                    image.Save(target, format);
                }
            });
        }

        /// <summary>The page holds no resources of its own: PDFium loads and closes it for each rendering.</summary>
        public void Dispose() { }
    }
}
