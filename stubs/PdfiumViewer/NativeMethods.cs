// Stand-in for the PdfiumViewer library (no registry serves it): the PDFium calls behind PdfDocument.
// libpdfium.so of package bblanchon.PDFium.Linux is copied beside the program (see PdfiumViewer.csproj).
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PdfiumViewer
{
    internal static class NativeMethods
    {
        public const int FPDF_ANNOT = 0x01;
        public const int FPDF_PRINTING = 0x800;
        public const int FPDFBitmap_BGRA = 4;

        /// <summary>
        /// PDFium is not thread-safe: every call goes through this lock.
        /// </summary>
        public static readonly object Lock = new object();

        static NativeMethods()
        {
            FPDF_InitLibrary();
        }

        /// <summary>
        /// PDFium takes paths and passwords as zero-terminated UTF-8.
        /// </summary>
        public static byte[] Utf8z(string s)
        {
            return s == null ? null : Encoding.UTF8.GetBytes(s + "\0");
        }

        [DllImport("pdfium")]
        static extern void FPDF_InitLibrary();

        [DllImport("pdfium")]
        public static extern IntPtr FPDF_LoadDocument(byte[] file_path, byte[] password);

        [DllImport("pdfium")]
        public static extern void FPDF_CloseDocument(IntPtr document);

        // unsigned long in C: only the low 32 bits carry the code.
        [DllImport("pdfium")]
        public static extern uint FPDF_GetLastError();

        [DllImport("pdfium")]
        public static extern int FPDF_GetPageCount(IntPtr document);

        [DllImport("pdfium")]
        public static extern int FPDF_GetPageSizeByIndex(IntPtr document, int page_index, out double width, out double height);

        [DllImport("pdfium")]
        public static extern IntPtr FPDF_LoadPage(IntPtr document, int page_index);

        [DllImport("pdfium")]
        public static extern void FPDF_ClosePage(IntPtr page);

        [DllImport("pdfium")]
        public static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr first_scan, int stride);

        // color is an unsigned long (FPDF_DWORD), 64 bits on Linux.
        [DllImport("pdfium")]
        public static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, ulong color);

        [DllImport("pdfium")]
        public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int start_x, int start_y, int size_x, int size_y, int rotate, int flags);

        [DllImport("pdfium")]
        public static extern void FPDFBitmap_Destroy(IntPtr bitmap);
    }
}
