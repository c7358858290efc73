using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuadaNorLib;
using WindowsFormsScreen = System.Windows.Forms.Screen;

namespace QuadaNor.Dialog
{
    /// <summary>
    /// Asks what to capture: an area, one of up to four screens or a window, and for a video also
    /// the same target as last time. ShowDialog returns true once a choice is made; CaptureType and,
    /// for a window, Selected_hWnd tell which.
    /// </summary>
    public partial class CaptureDialog : GoogleAnalyticsWindow
    {
        /// <summary>
        /// One entry of the window list.
        /// </summary>
        private class WindowItem
        {
            public IntPtr Handle { get; set; }
            public string Title { get; set; }
        }

        public CaptureType CaptureType { get; private set; }

        /// <summary>
        /// The window chosen in the list; IntPtr.Zero unless CaptureType is Window.
        /// </summary>
        public IntPtr Selected_hWnd { get; private set; }

        /// <summary>
        /// Capture of a still image.
        /// </summary>
        public CaptureDialog()
        {
            InitializeComponent();
            ScreenName = "Capture";
            CaptureType = CaptureType.None;
            Selected_hWnd = IntPtr.Zero;
            enableScreenButtons();
            lstWindows.ItemsSource = listWindows();
        }

        /// <summary>
        /// Capture of a video. Once a video was recorded, "same as last time" is offered too, named
        /// after the last choice, and has the focus. The window options of a still capture do not
        /// apply to a recording and are hidden.
        /// </summary>
        public CaptureDialog(bool isVideoCaptured, CaptureType last) : this()
        {
            ScreenName = "VideoCapture";
            txtTitle.Text = "Video capture";
            chkClientAreaOnly.Visibility = Visibility.Collapsed;
            chkUseGetWindowDC.Visibility = Visibility.Collapsed;
            if (isVideoCaptured)
            {
                string lastName = null;
                switch (last)
                {
                    case CaptureType.Area: lastName = (string)btnArea.Content; break;
                    case CaptureType.Screen1: lastName = (string)btnScreen1.Content; break;
                    case CaptureType.Screen2: lastName = (string)btnScreen2.Content; break;
                    case CaptureType.Screen3: lastName = (string)btnScreen3.Content; break;
                    case CaptureType.Screen4: lastName = (string)btnScreen4.Content; break;
                    case CaptureType.Window: lastName = "Window"; break;
                }
                if (lastName != null)
                {
                    btnLastSetting.Content = string.Format("Same as last time ({0})", lastName);
                }
                btnLastSetting.Visibility = Visibility.Visible;
                FocusManager.SetFocusedElement(this, btnLastSetting);
            }
        }

        /// <summary>
        /// A screen button is shown for each screen Windows reports, at most four.
        /// </summary>
        private void enableScreenButtons()
        {
            Button[] buttons = { btnScreen1, btnScreen2, btnScreen3, btnScreen4 };
            int count = WindowsFormsScreen.AllScreens.Length;
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i].Visibility = i < count ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The top-level windows a user can see and capture, front to back: visible, not
        /// minimized, with a title, not tool windows and not hidden by the desktop window manager
        /// (cloaked). This program's own windows (main window, capture overlays, this dialog) are
        /// left out.
        /// </summary>
        private List<WindowItem> listWindows()
        {
            var items = new List<WindowItem>();
            uint ownProcess = (uint)Process.GetCurrentProcess().Id;
            EnumWindows((hWnd, lParam) =>
            {
                if (!IsWindowVisible(hWnd) || IsIconic(hWnd)) return true;
                uint pid;
                GetWindowThreadProcessId(hWnd, out pid);
                if (pid == ownProcess) return true;
                long exStyle = GetWindowLongPtr(hWnd, GWL_EXSTYLE).ToInt64();
                if ((exStyle & WS_EX_TOOLWINDOW) != 0) return true;
                if (isCloaked(hWnd)) return true;
                int length = GetWindowTextLength(hWnd);
                if (length == 0) return true;
                var title = new StringBuilder(length + 1);
                GetWindowText(hWnd, title, title.Capacity);
                items.Add(new WindowItem { Handle = hWnd, Title = title.ToString() });
                return true;
            }, IntPtr.Zero);
            return items;
        }

        /// <summary>
        /// Windows 8 and later keep suspended store apps and windows of other virtual desktops
        /// "visible" but cloaked; they cannot be captured. Without the desktop window manager
        /// (Windows 7 with it switched off) nothing is cloaked.
        /// </summary>
        private static bool isCloaked(IntPtr hWnd)
        {
            int cloaked;
            try
            {
                if (DwmGetWindowAttribute(hWnd, DWMWA_CLOAKED, out cloaked, sizeof(int)) != 0) return false;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
            return cloaked != 0;
        }

        private void lstWindows_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            btnWindow.IsEnabled = lstWindows.SelectedItem != null;
        }

        private void lstWindows_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (lstWindows.SelectedItem != null)
            {
                select(CaptureType.Window);
            }
        }

        private void Capture_Click(object sender, RoutedEventArgs e)
        {
            var tag = (string)((Button)sender).Tag;
            select((CaptureType)Enum.Parse(typeof(CaptureType), tag));
        }

        /// <summary>
        /// Ends the dialog with the choice. A window that was closed since the list was made is
        /// dropped from the list, and the dialog stays open.
        /// </summary>
        private void select(CaptureType type)
        {
            if (type == CaptureType.Window)
            {
                var item = lstWindows.SelectedItem as WindowItem;
                if (item == null) return;
                if (!IsWindow(item.Handle))
                {
                    lstWindows.ItemsSource = listWindows();
                    return;
                }
                Selected_hWnd = item.Handle;
            }
            CaptureType = type;
            GaSendEvent(ScreenName, "OK", type.ToString());
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // The × button has IsCancel, so WPF closes the dialog with DialogResult false after
            // this; Esc also comes here.
            CaptureType = CaptureType.None;
            GaSendEvent(ScreenName, "Cancel");
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private const int GWL_EXSTYLE = -20;
        private const long WS_EX_TOOLWINDOW = 0x00000080L;
        private const int DWMWA_CLOAKED = 14;

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern IntPtr GetWindowLong32(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

        /// <summary>
        /// GetWindowLongPtr exists only in 64-bit user32; a 32-bit process calls GetWindowLong.
        /// </summary>
        private static IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex)
        {
            return IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, nIndex) : GetWindowLong32(hWnd, nIndex);
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out int pvAttribute, int cbAttribute);
    }
}
