using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace QuadaNor
{
    /// <summary>
    /// The running copy's end of the named pipe (App.CreateHost): a second launch calls Activate
    /// with its command line, and the main window comes to the front. The arguments have no
    /// further use once the second copy has started (its only option, /Reset, ends that copy
    /// before it gets here), so they are only traced.
    /// </summary>
    public class ActivationService : IActivateWindow
    {
        private const int SW_RESTORE = 9;

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public void Activate(string[] args)
        {
            try { Trace.TraceInformation("Activate " + string.Join(" ", args ?? new string[0])); } catch { }

            // WCF calls in on a pool thread unless the host was opened on the UI thread; the
            // window is only touched on its dispatcher.
            Application.Current.Dispatcher.Invoke(() => {
                Window window = Application.Current.MainWindow;
                if (window == null)
                {
                    return;
                }
                if (window.WindowState == WindowState.Minimized)
                {
                    // SW_RESTORE brings the window back to the size it had before it was
                    // minimized, maximized included; WindowState follows.
                    ShowWindow(new WindowInteropHelper(window).Handle, SW_RESTORE);
                }
                window.Activate();
                // Windows lets a background process raise its window only this way; Topmost
                // on and off again puts it above the others without keeping it there.
                window.Topmost = true;
                window.Topmost = false;
                window.Focus();
            });
        }
    }
}
