using System;
using System.Runtime.InteropServices;

namespace L2Launcher {
    /*
     * As poucas chamadas Win32 da janela sem borda. Onde a DLL ou a função não existe
     * (Windows antigo, Mono) cada uma não faz nada e não lança nada.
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

        /// <summary>Começa a mover a janela como se a barra de título tivesse sido clicada.</summary>
        public static void DragWindow(IntPtr handle) {
            Try(() => { ReleaseCapture(); SendMessage(handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero); });
        }

        /// <summary>Cantos arredondados (Windows 11).</summary>
        public static void RoundCorners(IntPtr handle) {
            int round = DWMWCP_ROUND;
            Try(() => DwmSetWindowAttribute(handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref round, sizeof(int)));
        }

        /// <summary>Barras de rolagem escuras do tema escuro do Explorer.</summary>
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
