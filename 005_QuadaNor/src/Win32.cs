using System;
using System.Runtime.InteropServices;

namespace QuadaNor
{
    /// <summary>
    /// Window and disk helpers from user32 and dwmapi used by window capture and by the file error
    /// messages.
    /// </summary>
    public static class Win32
    {
        /// <summary>
        /// The Win32 RECT. right and bottom are exclusive, so a window from x=100 to right=300
        /// is 200 pixels wide.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Rect
        {
            public int left;
            public int top;
            public int right;
            public int bottom;

            public int Width
            {
                get { return right - left; }
            }

            public int Height
            {
                get { return bottom - top; }
            }
        }

        private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ClientToScreen(IntPtr hWnd, ref System.Drawing.Point lpPoint);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetClientRect(IntPtr hWnd, ref Rect lpRect);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowRect(IntPtr hWnd, ref Rect lpRect);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindow(IntPtr hWnd);

        /// <summary>
        /// Returns the BOOL as int: 0 means the call failed.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out Rect pvAttribute, int cbAttribute);

        [DllImport("dwmapi.dll")]
        private static extern int DwmIsCompositionEnabled([MarshalAs(UnmanagedType.Bool)] out bool pfEnabled);

        /// <summary>
        /// With desktop composition, GetWindowRect includes the invisible resize borders of
        /// Windows 8 and later; the extended frame bounds are the window as it is seen.
        /// </summary>
        public static bool GetExtendedFrameBounds(IntPtr hWnd, out Rect rect)
        {
            return DwmGetWindowAttribute(hWnd, DWMWA_EXTENDED_FRAME_BOUNDS, out rect, Marshal.SizeOf(typeof(Rect))) == 0;
        }

        /// <summary>
        /// dwmapi.dll exists from Windows Vista on; before that, or when composition is off,
        /// this gives false.
        /// </summary>
        public static bool isDWMEnabled()
        {
            if (Environment.OSVersion.Version.Major < 6)
            {
                return false;
            }
            bool enabled;
            try
            {
                if (DwmIsCompositionEnabled(out enabled) != 0)
                {
                    return false;
                }
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            return enabled;
        }

        /// <summary>
        /// The low 16 bits of the HRESULT carry the Win32 error code; 39 (ERROR_HANDLE_DISK_FULL)
        /// and 112 (ERROR_DISK_FULL) mean the disk is full.
        /// </summary>
        public static bool IsDiskFull(Exception ex)
        {
            int errorCode = Marshal.GetHRForException(ex) & ((1 << 16) - 1);
            return errorCode == 39 || errorCode == 112;
        }
    }
}
