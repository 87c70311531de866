/*
 * Shows a floating Revit panel for finding grid intersections. While picking is on, it covers the
 * active view's drawing area with a nearly invisible overlay window. A left click on the overlay
 * is turned into model X/Y through the view's zoom corners and passed to
 * GridLocate.FindNearestGrids, and the two grid names found are shown for copying. Other mouse
 * input is reposted to the view's window so panning and zooming keep working. A global low-level
 * keyboard hook makes ESC stop picking or close the panel, and a text box takes two grid names and
 * centers the view on their intersection. Most methods share the view handle `_viewHwnd` and its
 * screen rectangle `_viewL/_viewT/_viewW/_viewH`, which RefreshViewRect refreshes.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.DB;
using System.Text.RegularExpressions;

namespace GridIntersectionPlugin.Windows
{
    public partial class ResultWindow : Window
    {
        // ================================================================
        //  P/Invoke 定义
        // ================================================================

        [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW")]
        static extern IntPtr SetWindowsHookEx(int idHook,
            LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx")]
        static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll", EntryPoint = "CallNextHookEx")]
        static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode,
            IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
        static extern bool GetCursorPos(out POINT lpPoint);

        [DllImport("user32.dll", EntryPoint = "ClientToScreen")]
        static extern bool ClientToScreen(IntPtr hwnd, ref POINT lpPoint);

        [DllImport("user32.dll", EntryPoint = "ScreenToClient")]
        static extern bool ScreenToClient(IntPtr hwnd, ref POINT lpPoint);

        [DllImport("user32.dll", EntryPoint = "WindowFromPoint")]
        static extern IntPtr WindowFromPoint(POINT pt);

        [DllImport("user32.dll", EntryPoint = "GetAncestor")]
        static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);

        /// <summary>
        /// Used with GetAncestor to test whether a window found under a point belongs to Revit's
        /// main window.
        /// </summary>
        const uint GA_ROOT = 2u;

        [DllImport("user32.dll", EntryPoint = "GetClientRect")]
        static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        static extern bool GetWindowRect(IntPtr hwnd, out RECT lpRect);

        [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
        static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
            int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
        static extern uint GetDpiForWindow(IntPtr hwnd);

        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
        static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

        [DllImport("Shcore.dll", EntryPoint = "GetDpiForMonitor")]
        static extern int GetDpiForMonitor(IntPtr hMonitor, int type,
            ref uint dpiX, ref uint dpiY);

        /// <summary>
        /// Extended styles added to the overlay: NOACTIVATE stops a click on it from taking focus
        /// away from Revit, and TOOLWINDOW keeps it out of the taskbar and Alt-Tab.
        /// </summary>
        const int GWL_EXSTYLE = -20;
        const int WS_EX_NOACTIVATE = 0x08000000;
        const int WS_EX_TOOLWINDOW = 0x00000080;
        /// <summary>
        /// Mouse messages that OverlayWndProc passes on to the view window; the left button is not
        /// listed, so WPF still gets it on the overlay.
        /// </summary>
        const int WM_MOUSEMOVE = 0x0200;
        const int WM_RBUTTONDOWN = 0x0204;
        const int WM_RBUTTONUP = 0x0205;
        const int WM_MBUTTONDOWN = 0x0207;
        const int WM_MBUTTONUP = 0x0208;
        const int WM_MOUSEWHEEL = 0x020A;
        const int WM_MOUSEHWHEEL = 0x020E;
        const int WH_KEYBOARD_LL = 13;
        const int WM_KEYDOWN = 0x0100;
        const int VK_ESCAPE = 0x1B;

        const uint SWP_NOSIZE = 0x0001;
        const uint SWP_NOMOVE = 0x0002;
        const uint SWP_NOZORDER = 0x0004;
        const uint SWP_NOACTIVATE = 0x0010;

        /// <summary>
        /// NEAREST makes MonitorFromWindow return a monitor even when the window is off-screen;
        /// EFFECTIVE asks GetDpiForMonitor for the scaled DPI the user chose.
        /// </summary>
        const uint MONITOR_DEFAULTTONEAREST = 2u;
        const int MDT_EFFECTIVE_DPI = 0;

        // ================================================================
        //  状态
        // ================================================================

        Autodesk.Revit.UI.UIApplication _uiApp;
        /// <summary>
        /// True while clicks should be turned into picks; OverlayPicked and the ESC hook both read
        /// it, and ESC stops picking when it is true and closes the panel when it is false.
        /// </summary>
        bool _isPicking;

        /// <summary>
        /// The overlay window and its handle are set and cleared together; the overlay's Closed
        /// handler and HideOverlay both reset them.
        /// </summary>
        Window _overlay;
        IntPtr _overlayHwnd;
        /// <summary>
        /// `_viewHwnd` is the Revit child window under the active view, or zero if none was found.
        /// Zero disables forwarding, and the view rectangle it leaves in place is used as is.
        /// </summary>
        IntPtr _viewHwnd;
        IntPtr _wpfHwnd;
        /// <summary>
        /// Screen-pixel client rectangle of `_viewHwnd`. A width or height of zero or less means
        /// "unknown", and every user of these fields returns early in that case.
        /// </summary>
        double _viewL, _viewT, _viewW, _viewH;

        // 系统级低级键盘钩子：捕获 ESC 全局生效
        IntPtr _kbdHookId = IntPtr.Zero;
        /// <summary>
        /// Pins the hook delegate so the garbage collector does not free it while Windows still
        /// holds its function pointer; freed only in StopKeyboardHook.
        /// </summary>
        GCHandle _kbdHookGc;
        delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>系统缩放 (100%=96, 125%=120, 150%=144)</summary>
        double _sysDpi = 96;   // UIApplication 进程缩放，影响 API 坐标
        /// <summary>
        /// Example: with Revit at 120 DPI, `_sysScale` = 120 / 96 = 1.25.
        /// </summary>
        double _sysScale = 1.0; // _sysDpi / 96，用于补偿坐标差异

        /// <summary>Revit 主显示器 DPI（WPF 坐标基准）</summary>
        double _revitMonDpi = 96;

        // ================================================================
        //  构造
        // ================================================================

        public ResultWindow(Autodesk.Revit.UI.UIApplication uiApp)
        {
            // Must run first: the rest of the constructor touches BtnPick, which exists only after
            // the XAML is loaded.
            InitializeComponent();
            _uiApp = uiApp;

            // 系统缩放（100%=96, 125%=120, 150%=144）
            uint uiDpi = GetDpiForWindow(uiApp.MainWindowHandle);
            // GetDpiForWindow returns 0 when it fails, and then the 96 default is kept so the
            // later divisions stay valid.
            if (uiDpi > 0) _sysDpi = uiDpi;
            _sysScale = _sysDpi / 96.0;

            // Revit 主显示器实际 DPI（WPF 渲染基准）
            IntPtr revitMon = MonitorFromWindow(uiApp.MainWindowHandle, MONITOR_DEFAULTTONEAREST);
            if (revitMon != IntPtr.Zero)
            {
                uint dpiX = 0, dpiY = 0;
                // GetDpiForMonitor returns 0 (S_OK) on success; any failure keeps the 96 default.
                if (GetDpiForMonitor(revitMon, MDT_EFFECTIVE_DPI, ref dpiX, ref dpiY) == 0 && dpiX > 0)
                    _revitMonDpi = dpiX;
            }

            var wih = new WindowInteropHelper(this);
            // Owning the panel by Revit's main window keeps it above Revit and lets it minimize
            // with Revit.
            wih.Owner = uiApp.MainWindowHandle;
            Left = 10;
            Top = 100;

            // The order matters: RefreshViewRect needs the handle from CaptureViewHwnd, and
            // PositionPanel needs the rectangle. `_wpfHwnd` is still zero here, so the
            // self-exclusion check in CaptureViewHwnd cannot apply yet.
            CaptureViewHwnd();
            RefreshViewRect();
            PositionPanel();

            // Picking starts on; the overlay itself is created only in Loaded, through StartPick.
            _isPicking = true;
            BtnPick.Content = "停止拾取";

            Loaded += (s, e) =>
            {
                // The panel's own handle exists only once it is loaded. CaptureViewHwnd uses it to
                // skip the panel, and ShowOverlay uses it for z-order, which is why StartPick
                // waits until here.
                _wpfHwnd = new WindowInteropHelper(this).Handle;
                StartKeyboardHook();
                StartPick();
                if (_viewW <= 0) PositionPanel();
            };
            Closing += (s, e) =>
            {
                // The hook is removed first so ESC cannot reach a closing window; the overlay is
                // closed explicitly because it is a separate top-level window owned by Revit, not
                // by this panel.
                StopKeyboardHook();
                HideOverlay();
                _isPicking = false;
            };
        }

        // ================================================================
        //  低级键盘钩子：捕获 ESC
        // ================================================================

        private void StartKeyboardHook()
        {
            // Thread id 0 with WH_KEYBOARD_LL installs a desktop-wide hook, so ESC is seen even
            // while Revit's view has focus. The delegate is pinned before being handed to Windows.
            var proc = new LowLevelKeyboardProc(KeyboardHookCallback);
            _kbdHookGc = GCHandle.Alloc(proc);
            _kbdHookId = SetWindowsHookEx(WH_KEYBOARD_LL, proc, IntPtr.Zero, 0);
        }

        private void StopKeyboardHook()
        {
            // Can be called more than once; both the hook id and the GCHandle are checked before
            // they are released.
            if (_kbdHookId != IntPtr.Zero)
            {
                UnhookWindowsHookEx(_kbdHookId);
                _kbdHookId = IntPtr.Zero;
            }
            if (_kbdHookGc.IsAllocated) _kbdHookGc.Free();
        }

        private IntPtr KeyboardHookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // Hook rules require that a negative nCode is passed on untouched. lParam points to a
            // KBDLLHOOKSTRUCT, whose first 32-bit field is the virtual-key code read below.
            if (nCode >= 0 && (int)wParam == WM_KEYDOWN)
            {
                int vk = System.Runtime.InteropServices.Marshal.ReadInt32(lParam);
                if (vk == VK_ESCAPE)
                {
                    if (_isPicking)
                    {
                        // BeginInvoke posts the work to the dispatcher, so the hook returns at
                        // once; Windows drops slow low-level hooks.
                        Dispatcher.BeginInvoke(new Action(StopPick));
                    }
                    else
                    {
                        Dispatcher.BeginInvoke(new Action(() => Close()));
                    }
                }
            }
            // ESC is never swallowed: every key goes on to the next hook, so Revit also receives
            // it.
            return CallNextHookEx(_kbdHookId, nCode, wParam, lParam);
        }

        // ================================================================
        //  拾取控制
        // ================================================================

        private void BtnPick_Click(object sender, RoutedEventArgs e)
        {
            // The same button toggles between starting and stopping a pick.
            if (_isPicking) StopPick(); else StartPick();
        }

        private void StartPick()
        {
            _isPicking = true;
            BtnPick.Content = "停止拾取";
            // Clears Revit's selection when picking starts; any failure is ignored so picking
            // still starts.
            try { _uiApp.ActiveUIDocument?.Selection.SetElementIds(new List<ElementId>()); } catch { }
            // 拾取开始时重搜视图窗体（窗口切换后可能变化）
            CaptureViewHwnd();
            ShowOverlay();
            // Runs after ShowOverlay so the overlay's real rectangle can be included in the
            // diagnostics.
            DumpStartDiagnostics();
        }

        private void StopPick()
        {
            _isPicking = false;
            BtnPick.Content = "点击拾取位置";
            // Stopping closes the overlay rather than hiding it, so the next StartPick builds a
            // new one.
            HideOverlay();
        }

        private void PositionPanel()
        {
            // Does nothing until a view rectangle is known.
            if (_viewW <= 0 || _viewH <= 0) return;
            // Turns the view's physical-pixel origin into this window's WPF units. Example: both
            // DPIs 120 gives scale = 1 × 0.8 = 0.8, so a view left edge at 500 px becomes 400.
            double scale = (_revitMonDpi / _sysDpi) * (96.0 / _sysDpi);
            double tx = _viewL * scale;
            double ty = _viewT * scale;
            // ActualWidth is 0 before layout, so Width is used, and 280 is used if that is unset
            // too.
            double actualW = ActualWidth > 0 ? ActualWidth : Width;
            if (actualW <= 0) actualW = 280;

            // 检查浮窗是否会覆盖 Revit 主窗口（如属性面板）
            double revitLeft = tx;
            RECT rect;
            // Revit's left edge is scaled the same way, so it can be compared with tx.
            if (GetWindowRect(_uiApp.MainWindowHandle, out rect))
                revitLeft = rect.Left * scale;

            // 绘图区左侧空间够 → 放在绘图区左侧；否则贴绘图区左上角
            if (tx - revitLeft >= actualW + 4)
            {
                Left = tx - actualW;  // 右边缘贴紧绘图区
                Top = ty;
            }
            else
            {
                Left = tx;
                Top = ty;
            }
        }

        // ================================================================
        //  视图窗体
        // ================================================================

        private void CaptureViewHwnd()
        {
            // Cleared first, so a failed search leaves zero instead of a stale handle.
            _viewHwnd = IntPtr.Zero;
            IntPtr revit = _uiApp.MainWindowHandle;
            if (revit == IntPtr.Zero) return;

            var pts = new List<POINT>();

            var uidoc = _uiApp.ActiveUIDocument;
            var uiView = uidoc?.GetOpenUIViews().FirstOrDefault(v => v.ViewId == uidoc.ActiveView.Id);
            if (uiView != null)
            {
                // Two candidate points are tried: the Revit-reported view center as given, and the
                // same center scaled by `_sysScale`. This covers the rectangle being in either
                // logical or physical pixels. Example at 125%: (800,450) and (1000,562).
                var wrect = uiView.GetWindowRectangle();
                pts.Add(new POINT { x = (wrect.Left + wrect.Right) / 2, y = (wrect.Top + wrect.Bottom) / 2 });
                pts.Add(new POINT { x = (int)(((wrect.Left + wrect.Right) / 2) * _sysScale), y = (int)(((wrect.Top + wrect.Bottom) / 2) * _sysScale) });
            }

            RECT revitRect;
            // Last resort: the center of Revit's main window.
            if (GetWindowRect(revit, out revitRect))
                pts.Add(new POINT { x = (revitRect.Left + revitRect.Right) / 2, y = (revitRect.Top + revitRect.Bottom) / 2 });

            // The first point whose window is not this panel and whose root is Revit's main window
            // wins, so the order of the candidates sets the priority.
            foreach (var pt in pts)
            {
                IntPtr hwnd = WindowFromPoint(pt);
                if (hwnd == IntPtr.Zero || hwnd == _wpfHwnd) continue;
                if (GetAncestor(hwnd, GA_ROOT) != revit) continue;
                _viewHwnd = hwnd;
                return;
            }
        }

        private void RefreshViewRect()
        {
            if (_viewHwnd == IntPtr.Zero) return;
            RECT cr;
            // GetClientRect always reports a (0,0) origin, so Right and Bottom are the width and
            // height. ClientToScreen gives the screen position of that origin. On any failure the
            // previous values are kept.
            if (!GetClientRect(_viewHwnd, out cr)) return;
            var tl = new POINT { x = 0, y = 0 };
            if (!ClientToScreen(_viewHwnd, ref tl)) return;
            _viewL = tl.x; _viewT = tl.y; _viewW = cr.Right; _viewH = cr.Bottom;
        }

        // ================================================================
        //  覆盖层
        // ================================================================

        private void ShowOverlay()
        {
            // The else branch is only reached when ShowOverlay runs while an overlay is still
            // open, because HideOverlay destroys it.
            if (_overlay == null)
            {
                _overlay = new Window
                {
                    WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    ShowActivated = false,
                    ShowInTaskbar = false,
                    Focusable = false,
                };
                new WindowInteropHelper(_overlay).Owner = _uiApp.MainWindowHandle;
                // Left clicks are handled through WPF on the overlay; the other mouse messages are
                // taken earlier, in OverlayWndProc.
                _overlay.MouseLeftButtonDown += (s, e) => OverlayPicked();
                // Resets the fields whichever way the overlay is closed.
                _overlay.Closed += (s, e) => { _overlay = null; _overlayHwnd = IntPtr.Zero; };

                // Alpha 1 rather than fully transparent: fully transparent pixels in a WPF
                // transparent window let mouse input through, while this stays clickable and looks
                // invisible.
                var bgBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(1, 0, 0, 0));
                _overlay.Content = new System.Windows.Controls.Border
                {
                    BorderBrush = Brushes.Red,
                    BorderThickness = new Thickness(2),
                    Background = bgBrush
                };

                _overlay.Show();
                // The handle exists only after Show, so the style change and message hook have to
                // come after it.
                _overlayHwnd = new WindowInteropHelper(_overlay).Handle;

                int exStyle = GetWindowLong(_overlayHwnd, GWL_EXSTYLE);
                SetWindowLong(_overlayHwnd, GWL_EXSTYLE,
                    exStyle | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
                var overlaySource = HwndSource.FromHwnd(_overlayHwnd);
                // Adds OverlayWndProc to the overlay's message chain so mouse messages can be
                // forwarded.
                overlaySource?.AddHook(OverlayWndProc);
            }
            else
            {
                _overlay.Show();
            }

            // Positions the overlay, then places it directly below the panel in z-order so the
            // panel's buttons stay clickable above it.
            PositionOverlay();
            if (_wpfHwnd != IntPtr.Zero && _overlayHwnd != IntPtr.Zero)
                SetWindowPos(_overlayHwnd, _wpfHwnd, 0, 0, 0, 0,
                    SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
        }

        private void HideOverlay()
        {
            // Can be called more than once; the fields are cleared even when no overlay exists.
            if (_overlay != null) _overlay.Close();
            _overlay = null;
            _overlayHwnd = IntPtr.Zero;
        }

        private void PositionOverlay()
        {
            if (_overlayHwnd == IntPtr.Zero) return;
            // Gets a fresh rectangle, then sizes the overlay with SetWindowPos in physical pixels,
            // which bypasses WPF's DIP scaling so the overlay matches the view exactly.
            RefreshViewRect();
            if (_viewW <= 0 || _viewH <= 0) return;
            SetWindowPos(_overlayHwnd, IntPtr.Zero,
                (int)Math.Round(_viewL), (int)Math.Round(_viewT),
                (int)Math.Round(_viewW), (int)Math.Round(_viewH),
                SWP_NOACTIVATE | SWP_NOZORDER);
        }

        private void DumpStartDiagnostics()
        {
            // Builds one status line: both DPIs, the view handle and class name, the measured
            // drawing area, the Revit-reported view rectangle and its width ratio, and the
            // overlay's actual rectangle.
            var sb = new StringBuilder();
            sb.Append(string.Format("DPI {0:F0}/{1:F0}", _sysDpi, _revitMonDpi));
            sb.Append(string.Format(" | 视口HWND=0x{0:X}", _viewHwnd.ToInt64()));
            if (_viewHwnd != IntPtr.Zero)
            {
                var cls = new StringBuilder(256);
                GetClassName(_viewHwnd, cls, 256);
                sb.Append(string.Format("({0})", cls));
            }
            sb.Append(string.Format(" | 绘图区: ({0:F0},{1:F0}) {2:F0}x{3:F0}",
                _viewL, _viewT, _viewW, _viewH));

            // 获取 Revit 报告的视图窗口坐标及与绘图区宽度的比值
            var uidoc = _uiApp.ActiveUIDocument;
            if (uidoc != null)
            {
                var uiView = uidoc.GetOpenUIViews().FirstOrDefault(v => v.ViewId == uidoc.ActiveView.Id);
                if (uiView != null)
                {
                    var rect = uiView.GetWindowRectangle();
                    double revitW = rect.Right - rect.Left;
                    // Example: a measured width of 1250 against a reported 1000 gives ratio 1.25,
                    // which shows the API rectangle is in unscaled units. A reported width of 0
                    // gives 0.
                    double ratio = revitW > 0 ? _viewW / revitW : 0;
                    sb.Append(string.Format(" | GWR: ({0},{1})-({2},{3}) 比值{4:F2}",
                        rect.Left, rect.Top, rect.Right, rect.Bottom, ratio));
                }
            }

            RECT overlayRect;
            if (_overlayHwnd != IntPtr.Zero && GetWindowRect(_overlayHwnd, out overlayRect))
                sb.Append(string.Format(" | 覆盖层实际: ({0},{1}) {2}x{3}",
                    overlayRect.Left, overlayRect.Top, overlayRect.Right - overlayRect.Left, overlayRect.Bottom - overlayRect.Top));
            TxtDiagnostics.Text = sb.ToString();
        }

        // ================================================================
        //  点击处理
        // ================================================================

        private void OverlayPicked()
        {
            // The overlay can still get a click after picking has been turned off; those clicks
            // are ignored.
            if (!_isPicking) return;

            POINT mouse;
            if (!GetCursorPos(out mouse)) return;
            int smx = mouse.x;
            int smy = mouse.y;
            // The rectangle is re-read so a view that moved since the overlay was placed still
            // maps correctly.
            RefreshViewRect();
            if (_viewW <= 0 || _viewH <= 0) return;

            // Fractions across the drawing area; Y is flipped because screen Y grows downward
            // while model Y grows upward. Example: view at (100,200), 1000×500, click at
            // (600,450): pctX = 0.5, pctY = 1 − 0.5 = 0.5.
            double pctX = (smx - _viewL) / _viewW;
            double pctY = 1.0 - (smy - _viewT) / _viewH;

            var uidoc = _uiApp.ActiveUIDocument;
            if (uidoc == null) return;
            var uiView = uidoc.GetOpenUIViews().FirstOrDefault(v => v.ViewId == uidoc.ActiveView.Id);
            if (uiView == null) return;

            // The zoom corners give the model-space bounds of what is visible. The fractions are
            // mapped linearly onto them, and Z comes from the first corner. Example: X from 0 to
            // 100 with pctX 0.5 gives X = 50.
            var corners = uiView.GetZoomCorners();
            double minX = corners.Min(c => c.X), maxX = corners.Max(c => c.X);
            double minY = corners.Min(c => c.Y), maxY = corners.Max(c => c.Y);
            double cz = corners[0].Z;

            var point = new XYZ(minX + pctX * (maxX - minX),
                                minY + pctY * (maxY - minY),
                                cz);
            ProcessClick(point);
            // Resizes the overlay after the result is shown, in case the view window changed.
            PositionOverlay();
        }

        // ================================================================
        //  覆盖层 WndProc：消息转发
        // ================================================================

        private IntPtr OverlayWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Move, right-button and middle-button messages carry coordinates relative to the
            // overlay, so they are converted. Wheel messages already carry screen coordinates and
            // are passed on unchanged. Setting handled stops WPF from processing them too.
            switch (msg)
            {
                case WM_MOUSEMOVE:
                case WM_RBUTTONDOWN: case WM_RBUTTONUP:
                case WM_MBUTTONDOWN: case WM_MBUTTONUP:
                    ForwardToView(msg, wParam, lParam, true);
                    handled = true;
                    break;
                case WM_MOUSEWHEEL: case WM_MOUSEHWHEEL:
                    ForwardToView(msg, wParam, lParam, false);
                    handled = true;
                    break;
            }
            return IntPtr.Zero;
        }

        private void ForwardToView(int msg, IntPtr wParam, IntPtr lParam, bool clientCoords)
        {
            try
            {
                if (_viewHwnd == IntPtr.Zero || _overlayHwnd == IntPtr.Zero) return;
                // The low word is x and the high word is y; the cast through short keeps negative
                // values, which occur on monitors left of or above the primary one.
                int lp = unchecked((int)lParam.ToInt64());
                int x = (short)(lp & 0xFFFF);
                int y = (short)((lp >> 16) & 0xFFFF);
                if (clientCoords)
                {
                    var pt = new POINT { x = x, y = y };
                    // Overlay client point → screen → view client point, so the view gets
                    // coordinates in its own space.
                    ClientToScreen(_overlayHwnd, ref pt);
                    ScreenToClient(_viewHwnd, ref pt);
                    x = pt.x; y = pt.y;
                }
                // Repacks x and y into lParam and posts asynchronously; any exception is swallowed
                // so it does not escape the window procedure.
                PostMessage(_viewHwnd, msg, wParam,
                    (IntPtr)(((y & 0xFFFF) << 16) | (x & 0xFFFF)));
            }
            catch { }
        }

        // ================================================================
        //  核心计算 + UI 更新
        // ================================================================

        private void ProcessClick(XYZ point)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Returns the two grids chosen for the click along with total and nearby counts, which
            // are shown only in the diagnostics line.
            var (g1, g2) = GridLocate.FindNearestGrids(_uiApp.ActiveUIDocument.Document, point, out int total, out int nearby);
            long calcMs = sw.ElapsedMilliseconds;

            // On a miss both result texts are cleared, and the copy handlers do nothing for empty
            // text.
            if (g1 == null || g2 == null)
            {
                TxtWithSuffix.Text = "";
                TxtWithoutSuffix.Text = "";
                TxtDiagnostics.Text = string.Format("未找到交点 | 算: {0}ms | 附近: {1}/{2}", calcMs, nearby, total)
                    + string.Format(" | DPI {0:F0}/{1:F0}", _sysDpi, _revitMonDpi);
            }
            else
            {
                // Two formats: names with the axis suffix and names without it.
                TxtWithSuffix.Text = g1.Name + "轴 交 " + g2.Name + "轴";
                TxtWithoutSuffix.Text = g1.Name + " 交 " + g2.Name;
                TxtDiagnostics.Text = string.Format(
                    "点击: ({0:F2}, {1:F2}) | 算: {2}ms | 附近: {3}/{4}",
                    point.X, point.Y, calcMs, nearby, total)
                    + string.Format(" | DPI {0:F0}/{1:F0}", _sysDpi, _revitMonDpi);
            }
        }

        private void TxtGridInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter in the input box runs the same lookup as the button.
            if (e.Key == System.Windows.Input.Key.Return) DoLocate();
        }

        private void BtnLocate_Click(object sender, RoutedEventArgs e) { DoLocate(); }

        private void DoLocate()
        {
            // Clears any earlier message before a new attempt.
            HideLocateError();

            string input = TxtGridInput.Text.Trim();
            if (string.IsNullOrEmpty(input)) return;

            // 解析轴号：按「轴」「相交」「交」「和」「与」、逗号和空白拆分，提取轴号片段
            string[] parts = System.Text.RegularExpressions.Regex.Split(input, @"(?:轴|相交|交|和|与|,|\s)+")
                .Select(s => s.Trim('-'))  // 去掉前后的破折号
                .Where(s => !string.IsNullOrEmpty(s)).ToArray();

            // 如果只有一个分组（如 "1-A"），尝试用 - 分割
            if (parts.Length < 2)
            {
                // 逐个尝试连字符位置，看两侧是否均为有效轴号
                bool found = false;
                // Reached when no separator word split the input, e.g. "1-A". Each hyphen is tried
                // from the left, and the first split where both sides name existing grids is used,
                // so hyphenated names work: "1-1-A" tries "1"|"1-A" first, then "1-1"|"A".
                // Starting at 1 means a leading hyphen is never a split point.
                for (int i = 1; i < input.Length; i++)
                {
                    if (input[i] == '-')
                    {
                        string p1 = input.Substring(0, i);
                        string p2 = input.Substring(i + 1);
                        // 检查两侧是否都能找到对应轴网
                        var g1c = GridLocate.FindGridsByName(_uiApp.ActiveUIDocument.Document, p1);
                        var g2c = GridLocate.FindGridsByName(_uiApp.ActiveUIDocument.Document, p2);
                        if (g1c.Count > 0 && g2c.Count > 0)
                        {
                            parts = new[] { p1, p2 };
                            found = true;
                            break;
                        }
                    }
                }
                // When no split matches existing grids, the input is split on every run of
                // hyphens, and the existence checks below report what is missing.
                if (!found)
                {
                    // 回退按连字符分
                    parts = System.Text.RegularExpressions.Regex.Split(input, @"\-+")
                        .Where(s => !string.IsNullOrEmpty(s)).ToArray();
                }
            }

            // Fewer than two names cannot form an intersection.
            if (parts.Length < 2)
            {
                ShowLocateError("请输入两个轴号，如 1轴交A轴 / 1交A / 1,A");
                return;
            }

            // Only the first and last names are used, so in "1交2交A" the middle "2" is ignored.
            string gridRef1 = parts[0];
            string gridRef2 = parts[parts.Length - 1];

            var uidoc = _uiApp.ActiveUIDocument;
            var c1 = GridLocate.FindGridsByName(uidoc.Document, gridRef1);
            var c2 = GridLocate.FindGridsByName(uidoc.Document, gridRef2);
            // When a name matches several grids, the first is used and a warning is raised below.
            var grid1 = c1.Count > 0 ? c1[0] : null;
            var grid2 = c2.Count > 0 ? c2[0] : null;

            // 检查轴网是否存在
            if (c1.Count == 0 && c2.Count == 0)
            {
                ShowLocateError("未找到「" + gridRef1 + "」轴和「" + gridRef2 + "」轴");
                return;
            }
            if (c1.Count == 0)
            {
                ShowLocateError("未找到「" + gridRef1 + "」轴");
                return;
            }
            if (c2.Count == 0)
            {
                ShowLocateError("未找到「" + gridRef2 + "」轴");
                return;
            }

            // 重名检测
            var warnings = new System.Collections.Generic.List<string>();
            // Example text for a duplicate: 「1」有2个.
            if (c1.Count > 1) warnings.Add($"「{gridRef1}」有{c1.Count}个");
            if (c2.Count > 1) warnings.Add($"「{gridRef2}」有{c2.Count}个");

            bool hasDupes = warnings.Count > 0;
            // With duplicates the panel is kept open (autoClose false) so the warning can be read.
            // The warning is shown only if the pan succeeded, because a failed pan has already
            // shown its own error.
            bool ok = PanToIntersection(grid1, grid2, !hasDupes);
            if (ok && hasDupes)
                ShowLocateError(string.Join("、", warnings) + "重名轴，已自动取第1个");
        }

        private void ShowLocateError(string msg)
        {
            TxtLocateStatus.Text = msg;
            // The status text stays visible until the next DoLocate call hides it.
            TxtLocateStatus.Visibility = System.Windows.Visibility.Visible;
        }

        private void HideLocateError()
        {
            TxtLocateStatus.Visibility = System.Windows.Visibility.Collapsed;
        }

        private bool PanToIntersection(Autodesk.Revit.DB.Grid grid1, Autodesk.Revit.DB.Grid grid2, bool autoClose)
        {
            var uidoc = _uiApp.ActiveUIDocument;
            var activeView = uidoc.ActiveView;

            // Both grid curves are flattened to the plan's level elevation so grids at different
            // heights can still intersect; non-plan views, or plans without a level, use 0.
            double viewElev = 0;
            if (activeView is ViewPlan plan && plan.GenLevel != null)
                viewElev = plan.GenLevel.Elevation;

            var curve1 = GridLocate.FlattenCurve(grid1.Curve, viewElev);
            var curve2 = GridLocate.FlattenCurve(grid2.Curve, viewElev);

            // Intersect fills results with the crossing points, and only the first is used.
            curve1.Intersect(curve2, out IntersectionResultArray results);
            // The error is shown here and false is returned, so DoLocate adds no duplicate warning
            // on top of it.
            if (results == null || results.Size == 0) { ShowLocateError("两轴网平行或不在同一平面，无交点"); return false; }

            var intersection = results[0].XYZPoint;

            // 保持当前视图比例，以交点为中心进行中心缩放
            var uiView = uidoc.GetOpenUIViews()
                .FirstOrDefault(v => v.ViewId == activeView.Id);
            if (uiView == null) return false;

            // Keeps the current visible width and height and moves the rectangle so it is centered
            // on the intersection. Example: a 200×100 view and intersection (500,300) give
            // (400,250)-(600,350).
            var corners = uiView.GetZoomCorners();
            double w = corners.Max(c => c.X) - corners.Min(c => c.X);
            double h = corners.Max(c => c.Y) - corners.Min(c => c.Y);
            double z = corners[0].Z;

            var newMin = new XYZ(intersection.X - w / 2, intersection.Y - h / 2, z);
            var newMax = new XYZ(intersection.X + w / 2, intersection.Y + h / 2, z);

            uiView.ZoomAndCenterRectangle(newMin, newMax);
            // 延迟关闭窗口，确保 Revit 完成视图切换和刷新
            if (autoClose)
                Dispatcher.BeginInvoke(new Action(() => { if (IsVisible) Close(); }), System.Windows.Threading.DispatcherPriority.Background);
            return true;
        }

        private void CopyWithSuffix_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(TxtWithSuffix.Text)) return;
            // Copying also closes the panel; empty text does neither.
            System.Windows.Clipboard.SetText(TxtWithSuffix.Text);
            Close();
        }

        private void CopyWithoutSuffix_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(TxtWithoutSuffix.Text)) return;
            System.Windows.Clipboard.SetText(TxtWithoutSuffix.Text);
            Close();
        }

        // ================================================================
        //  结构体定义
        // ================================================================

        struct POINT { public int x, y; }
        /// <summary>
        /// Field order and int types match the Win32 POINT and RECT layouts, which the P/Invoke
        /// calls rely on.
        /// </summary>
        struct RECT { public int Left, Top, Right, Bottom; }
    }
}
