// Stand-in for the PdfiumViewer library (no registry serves it): PdfDocument with the members 003 calls,
// reading and rendering the PDF with PDFium and handing the page over as a System.Drawing bitmap
// (libgdiplus under Mono).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;

namespace PdfiumViewer
{
    public class PdfDocument
    {
        IntPtr document;

        /// <summary>
        /// Page sizes in points (1/72 inch), read once when the document is loaded.
        /// </summary>
        public IList<SizeF> PageSizes { get; private set; }

        public int PageCount
        {
            get { return PageSizes.Count; }
        }

        PdfDocument(IntPtr document)
        {
            this.document = document;
            var sizes = new List<SizeF>();
            int count = NativeMethods.FPDF_GetPageCount(document);
            for (int i = 0; i < count; i++)
            {
                double width, height;
                if (NativeMethods.FPDF_GetPageSizeByIndex(document, i, out width, out height) == 0)
                {
                    throw new PdfException(PdfError.PageNotFound);
                }
                sizes.Add(new SizeF((float)width, (float)height));
            }
            PageSizes = new ReadOnlyCollection<SizeF>(sizes);
        }

        public static PdfDocument Load(string path)
        {
            return Load(path, null);
        }

        /// <summary>
        /// Throws PdfException with the PDFium error when the file can't be opened; a missing or wrong
        /// password gives PdfError.WrongPassword.
        /// </summary>
        public static PdfDocument Load(string path, string password)
        {
            lock (NativeMethods.Lock)
            {
                IntPtr document = NativeMethods.FPDF_LoadDocument(NativeMethods.Utf8z(path), NativeMethods.Utf8z(password));
                if (document == IntPtr.Zero)
                {
                    throw new PdfException((PdfError)NativeMethods.FPDF_GetLastError());
                }
                return new PdfDocument(document);
            }
        }

        /// <summary>
        /// Renders the page (zero-based) on white at the given resolution: a page of w x h points gives
        /// w * dpiX / 72 x h * dpiY / 72 pixels.
        /// </summary>
        public Image Render(int page, float dpiX, float dpiY, bool forPrinting)
        {
            SizeF size = PageSizes[page];
            int width = (int)(size.Width * dpiX / 72);
            int height = (int)(size.Height * dpiY / 72);
            var image = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            image.SetResolution(dpiX, dpiY);
            lock (NativeMethods.Lock)
            {
                IntPtr pdfPage = NativeMethods.FPDF_LoadPage(document, page);
                if (pdfPage == IntPtr.Zero)
                {
                    image.Dispose();
                    throw new PdfException(PdfError.PageNotFound);
                }
                // PDFium draws straight into the bitmap's pixels (BGRA in memory, as GDI+ keeps them).
                BitmapData data = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, image.PixelFormat);
                try
                {
                    IntPtr bitmap = NativeMethods.FPDFBitmap_CreateEx(width, height, NativeMethods.FPDFBitmap_BGRA, data.Scan0, data.Stride);
                    NativeMethods.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
                    int flags = NativeMethods.FPDF_ANNOT | (forPrinting ? NativeMethods.FPDF_PRINTING : 0);
                    NativeMethods.FPDF_RenderPageBitmap(bitmap, pdfPage, 0, 0, width, height, 0, flags);
                    NativeMethods.FPDFBitmap_Destroy(bitmap);
                }
                finally
                {
                    image.UnlockBits(data);
                    NativeMethods.FPDF_ClosePage(pdfPage);
                }
            }
            return image;
        }
    }
}
