using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Screen = System.Windows.Forms.Screen;

namespace QuadaNor
{
    /// <summary>
    /// Screen, area and window capture as System.Drawing bitmaps, and their conversion to WPF.
    /// CaptureData freezes every screen before the area selector opens, so the selector shows
    /// (and the area is cut from) the desktop as it was when the key was pressed.
    /// </summary>
    public static class ScreenCapturing
    {
        /// <summary>
        /// One bitmap per screen, in Screen.AllScreens order, while isCaptured is true.
        /// </summary>
        public static List<Bitmap> ScreenBitmaps = new List<Bitmap>();

        public static bool isCaptured { get; private set; }

        /// <summary>
        /// The screen the area is taken from: the one under the mouse after CaptureData, the one
        /// the user drew on after SelectRectWindow4.
        /// </summary>
        public static Screen CaptureScreen { get; set; }

        public static int CaptureScreenNo { get; set; }

        private const int SRCCOPY = 0x00CC0020;
        private const int CAPTUREBLT = 0x40000000;

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindowDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int nWidth, int nHeight);

        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool BitBlt(IntPtr hdcDest, int nXDest, int nYDest, int nWidth, int nHeight, IntPtr hdcSrc, int nXSrc, int nYSrc, int dwRop);

        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Takes every screen at once. When the desktop cannot be read (a locked workstation or
        /// the secure desktop makes CopyFromScreen throw), isCaptured stays false and the callers
        /// fall back to live capture.
        /// </summary>
        public static void CaptureData()
        {
            DisposeData();
            try
            {
                Screen[] screens = Screen.AllScreens;
                foreach (Screen screen in screens)
                {
                    ScreenBitmaps.Add(GetScreenAreaAsBitmap(screen.Bounds.Left, screen.Bounds.Top, screen.Bounds.Width, screen.Bounds.Height));
                }

                CaptureScreen = Screen.FromPoint(System.Windows.Forms.Control.MousePosition);
                CaptureScreenNo = 0;
                for (int i = 0; i < screens.Length; i++)
                {
                    if (screens[i].Equals(CaptureScreen))
                    {
                        CaptureScreenNo = i;
                        break;
                    }
                }
                CaptureScreen = screens[CaptureScreenNo];
                isCaptured = true;
            }
            catch (Exception ex)
            {
                try { Trace.TraceWarning("ScreenCapturing.CaptureData " + ex.ToString()); } catch { }
                DisposeData();
            }
        }

        /// <summary>
        /// Frees the bitmaps; a bitmap a caller has already disposed is disposed again harmlessly.
        /// </summary>
        public static void DisposeData()
        {
            foreach (Bitmap bitmap in ScreenBitmaps)
            {
                bitmap.Dispose();
            }
            ScreenBitmaps.Clear();
            isCaptured = false;
        }

        /// <summary>
        /// The rectangle is in screen pixels; with several screens x and y may be negative.
        /// </summary>
        public static Bitmap GetScreenAreaAsBitmap(int x, int y, int w, int h)
        {
            Bitmap bitmap = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                // CaptureBlt takes layered (transparent) windows too, as they are seen.
                g.CopyFromScreen(x, y, 0, 0, new System.Drawing.Size(w, h), CopyPixelOperation.SourceCopy | CopyPixelOperation.CaptureBlt);
            }
            return bitmap;
        }

        public static Bitmap GetScreenCaptureAsBitmap(int screen)
        {
            Rectangle bounds = Screen.AllScreens[screen].Bounds;
            return GetScreenAreaAsBitmap(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
        }

        /// <summary>
        /// Copies the window from its own device context, so windows above it do not show; with
        /// clientArea the title bar and borders are left out.
        /// </summary>
        public static Bitmap GetWindowCaptureAsBitmap(int hwnd, bool clientArea)
        {
            IntPtr hWnd = new IntPtr(hwnd);
            Win32.Rect rect = new Win32.Rect();
            IntPtr hdcSrc;
            if (clientArea)
            {
                Win32.GetClientRect(hWnd, ref rect);
                hdcSrc = GetDC(hWnd);
            }
            else
            {
                Win32.GetWindowRect(hWnd, ref rect);
                hdcSrc = GetWindowDC(hWnd);
            }

            IntPtr hdcDest = CreateCompatibleDC(hdcSrc);
            IntPtr hBitmap = CreateCompatibleBitmap(hdcSrc, rect.Width, rect.Height);
            IntPtr hOld = SelectObject(hdcDest, hBitmap);
            BitBlt(hdcDest, 0, 0, rect.Width, rect.Height, hdcSrc, 0, 0, SRCCOPY | CAPTUREBLT);
            SelectObject(hdcDest, hOld);
            DeleteDC(hdcDest);
            ReleaseDC(hWnd, hdcSrc);

            try
            {
                return Image.FromHbitmap(hBitmap);
            }
            finally
            {
                DeleteObject(hBitmap);
            }
        }

        /// <summary>
        /// For showing a large bitmap: the pixels are copied without a GDI bitmap handle. The
        /// result is frozen, at 96 dpi.
        /// </summary>
        public static BitmapSource Convert(Bitmap bitmap)
        {
            Rectangle rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            BitmapData data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                BitmapSource source = BitmapSource.Create(bitmap.Width, bitmap.Height, Const.DPI96, Const.DPI96, PixelFormats.Bgra32, null, data.Scan0, data.Stride * bitmap.Height, data.Stride);
                source.Freeze();
                return source;
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        /// <summary>
        /// The captured image as it goes into a step, the clipboard or a file: frozen, 96 dpi,
        /// so ImageEditWindow takes it at its pixel size. The GDI handle is freed here.
        /// </summary>
        public static BitmapSource ToWPFBitmap(Bitmap bitmap)
        {
            IntPtr hBitmap = bitmap.GetHbitmap();
            try
            {
                BitmapSource source = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                source.Freeze();
                return source;
            }
            finally
            {
                DeleteObject(hBitmap);
            }
        }
    }
}
