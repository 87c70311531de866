using System;
using System.Runtime.InteropServices;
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
            /// Without a main window handle, or without a status bar under it, setting does nothing.
            /// </summary>
            public string StatusText
            {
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
    }
}
