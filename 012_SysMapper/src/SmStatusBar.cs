using System;
using System.Runtime.InteropServices;
using System.Text;
using Autodesk.Revit.UI;

namespace SysMapper
{
    /// <summary>
    /// 状态栏文字：写到 Revit 主窗口的状态栏（Win32 子窗口 msctls_statusbar32）。
    /// </summary>
    public static class SmStatusBar
    {
        extension(UIApplication app)
        {
            /// <summary>
            /// Without a main window handle, or without a status bar under it, setting does nothing
            /// and getting returns an empty string.
            /// </summary>
            public string StatusText
            {
                get
                {
                    IntPtr bar = FindStatusBar(app.MainWindowHandle);
                    if (bar == IntPtr.Zero) return "";
                    var sb = new StringBuilder(GetWindowTextLength(bar) + 1);
                    GetWindowText(bar, sb, sb.Capacity);
                    return sb.ToString();
                }
                set
                {
                    IntPtr bar = FindStatusBar(app.MainWindowHandle);
                    if (bar != IntPtr.Zero) SetWindowText(bar, value ?? "");
                }
            }
        }

        private static IntPtr FindStatusBar(IntPtr mainWindow)
            => mainWindow == IntPtr.Zero
                ? IntPtr.Zero
                : FindWindowEx(mainWindow, IntPtr.Zero, "msctls_statusbar32", null);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetWindowText(IntPtr hWnd, string text);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextLength(IntPtr hWnd);
    }
}
