using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace QuadaNor
{
    /// <summary>
    /// System-wide capture keys: the capture key chosen in the settings (PrintScreen, F11 or F12)
    /// alone and with Shift, Ctrl, Alt or Alt+Shift, and Ctrl+Home / Ctrl+End. They are
    /// registered as hot keys of the given window, so they work while another program has the
    /// focus; WM_HOTKEY comes in through the window's message hook and raises
    /// PrintScreenBtnEvent with the HotKeyID (a boxed uint) as sender.
    /// </summary>
    public static class KeyHooker
    {
        public enum HotKeyID : uint
        {
            ID_PRINTSCREEN = 1,
            ID_CTRLHOME,
            ID_CTRLEND,
            ID_ESC,
            ID_SHIFTPRINTSCREEN,
            ID_CTRLPRINTSCREEN,
            ID_ALTPRINTSCREEN,
            ID_ALTSHIFTPRINTSCREEN
        }

        public static event EventHandler PrintScreenBtnEvent;

        private const int WM_HOTKEY = 0x0312;

        private const uint MOD_ALT = 0x0001;
        private const uint MOD_CONTROL = 0x0002;
        private const uint MOD_SHIFT = 0x0004;
        // A held key gives one WM_HOTKEY, not one per auto-repeat (Windows 7 and later).
        private const uint MOD_NOREPEAT = 0x4000;

        private const uint VK_END = 0x23;
        private const uint VK_HOME = 0x24;

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private static HwndSource source;
        private static IntPtr hWnd = IntPtr.Zero;

        /// <summary>
        /// Registers the keys for key (a virtual-key code: 0x2C PrintScreen, 0x7A F11, 0x7B F12).
        /// A key another program already holds is left out and traced; the others still work.
        /// ID_ESC is not registered: a system-wide Esc would take Esc away from every other
        /// program for as long as this one runs.
        /// </summary>
        public static void HookKeyboard(Window window, uint key)
        {
            UnHookKeyboard();

            hWnd = new WindowInteropHelper(window).EnsureHandle();
            source = HwndSource.FromHwnd(hWnd);
            source.AddHook(WndProc);

            register(HotKeyID.ID_PRINTSCREEN, 0, key);
            register(HotKeyID.ID_SHIFTPRINTSCREEN, MOD_SHIFT, key);
            register(HotKeyID.ID_CTRLPRINTSCREEN, MOD_CONTROL, key);
            register(HotKeyID.ID_ALTPRINTSCREEN, MOD_ALT, key);
            register(HotKeyID.ID_ALTSHIFTPRINTSCREEN, MOD_ALT | MOD_SHIFT, key);
            register(HotKeyID.ID_CTRLHOME, MOD_CONTROL, VK_HOME);
            register(HotKeyID.ID_CTRLEND, MOD_CONTROL, VK_END);
        }

        /// <summary>
        /// Gives the keys back to the system; does nothing when nothing is hooked.
        /// </summary>
        public static void UnHookKeyboard()
        {
            if (source == null)
            {
                return;
            }
            foreach (HotKeyID id in Enum.GetValues(typeof(HotKeyID)))
            {
                UnregisterHotKey(hWnd, (int)id);
            }
            source.RemoveHook(WndProc);
            source = null;
            hWnd = IntPtr.Zero;
        }

        private static void register(HotKeyID id, uint modifiers, uint key)
        {
            if (!RegisterHotKey(hWnd, (int)id, modifiers | MOD_NOREPEAT, key))
            {
                try { Trace.TraceWarning(string.Format("RegisterHotKey {0} failed, error {1}", id, Marshal.GetLastWin32Error())); } catch { }
            }
        }

        private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_HOTKEY)
            {
                // wParam is the id given to RegisterHotKey; the system's own ids are negative.
                uint id = (uint)wParam.ToInt64();
                if (Enum.IsDefined(typeof(HotKeyID), id))
                {
                    handled = true;
                    EventHandler handler = PrintScreenBtnEvent;
                    if (handler != null)
                    {
                        handler(id, EventArgs.Empty);
                    }
                }
            }
            return IntPtr.Zero;
        }
    }
}
