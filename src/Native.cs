using System;
using System.Runtime.InteropServices;

namespace L2Launcher {
    /*
     * The few Win32 calls of the borderless window. Where the DLL or the entry point does
     * not exist (older Windows, Mono) each helper does nothing and throws nothing.
     */
    static class Native {
        const int WM_NCLBUTTONDOWN = 0xA1;
        const int HTCAPTION = 2;
        const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        const int DWMWCP_ROUND = 2;

        [DllImport("user32.dll")]
        static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "HideCaret")]
        static extern bool HideCaretWin32(IntPtr hWnd);

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        static extern int SetWindowTheme(IntPtr hwnd, string appName, string idList);

        /// <summary>Starts moving the window as if its title bar had been pressed.</summary>
        public static void DragWindow(IntPtr handle) {
            Try(() => { ReleaseCapture(); SendMessage(handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero); });
        }

        /// <summary>Rounded corners (Windows 11).</summary>
        public static void RoundCorners(IntPtr handle) {
            int round = DWMWCP_ROUND;
            Try(() => DwmSetWindowAttribute(handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref round, sizeof(int)));
        }

        /// <summary>Dark scrollbars of the Explorer dark theme.</summary>
        public static void DarkScrollbars(IntPtr handle) {
            Try(() => SetWindowTheme(handle, "DarkMode_Explorer", null));
        }

        public static void HideCaret(IntPtr handle) {
            Try(() => HideCaretWin32(handle));
        }

        static void Try(Action call) {
            try { call(); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
    }
}
