// Stand-in for the PdfiumViewer library (no registry serves it): the error PdfDocument throws, carrying
// the code PDFium's FPDF_GetLastError gives.
using System;

namespace PdfiumViewer
{
    /// <summary>
    /// Values of FPDF_GetLastError (FPDF_ERR_* in fpdfview.h).
    /// </summary>
    public enum PdfError
    {
        Success = 0,
        Unknown = 1,
        CannotOpenFile = 2,
        InvalidFormat = 3,
        WrongPassword = 4,
        UnsupportedSecurityScheme = 5,
        PageNotFound = 6
    }

    public class PdfException : Exception
    {
        public PdfError Error { get; private set; }

        public PdfException(PdfError error)
            : base("PDFium error: " + error)
        {
            Error = error;
        }
    }
}
