/*
 * Modeless WPF window that gives two ways to name or find a grid crossing in Revit's active view.
 * Picking installs a global low-level mouse hook: a left click inside the view's screen rectangle
 * is swallowed, mapped from pixels to model coordinates through the view's zoom corners, and
 * queued to ProcessClick, which shows the nearest grid pair from GridLocate.FindNearestGrids.
 * While picking stays on, DoPick re-arms the hook after each click. Locating parses two grid names
 * from the text box, lets the user choose among same-named grids in combo boxes, then recentres
 * the view on their crossing and closes. A keyboard hook that lives as long as the window turns
 * Escape into stop-picking or close.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace GridIntersectionPlugin
{
    public partial class ResultWindow : Window
    {
        /// <summary>
        /// Two imports bind the same SetWindowsHookExW entry point with different delegate types,
        /// so the mouse and keyboard callbacks each marshal with their own signature.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW")]
        private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW")]
        private static extern IntPtr SetWindowsHookEx_Kbd(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(int x, int y);
        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hwnd, out RECT lpRect);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        // 键盘钩子
        private IntPtr _kbdHookId = IntPtr.Zero;
        /// <summary>
        /// Keeps the keyboard callback delegate alive while it is installed. Unmanaged code holds
        /// only a function pointer, so without this handle the garbage collector could reclaim the
        /// delegate while the hook still calls it.
        /// </summary>
        private GCHandle _kbdHookGc;
        private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

        private const uint GA_ROOT = 2;
        private const int WH_MOUSE_LL = 14;
        private const int WH_KEYBOARD_LL = 13;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_KEYDOWN = 0x0100;
        private const int VK_ESCAPE = 0x1B;

        /// <summary>
        /// Plays the same role as _kbdHookGc for the mouse callback; StopMouseHook frees it.
        /// </summary>
        private GCHandle _hookGc;
        private IntPtr _hookId = IntPtr.Zero;
        /// <summary>
        /// DoPick captures this rectangle and _corners each time it arms the hook; HookCallback
        /// reads them to map a click.
        /// </summary>
        private Rect _viewScreenRect;
        private System.Collections.Generic.IList<XYZ> _corners;
        private IntPtr _wpfHwnd;
        private UIDocument _uidoc;
        private View _activeView;
        private UIApplication _uiApp;
        /// <summary>
        /// _isPicking is the user's on/off choice. _inPick is set when DoPick starts arming and
        /// cleared once a click is handled, picking stops, or no view is found; it keeps DoPick
        /// from stacking a second hook.
        /// </summary>
        private bool _isPicking;
        private bool _inPick;

        // 轴网定位用
        private System.Collections.Generic.List<Grid> _locateGrids1;
        private System.Collections.Generic.List<Grid> _locateGrids2;

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int x, y; }
        [StructLayout(LayoutKind.Sequential)]
        private struct MSLLHOOKSTRUCT
        {
            /// <summary>
            /// Mirrors the Win32 MSLLHOOKSTRUCT layout; only pt, the cursor position in screen
            /// pixels, is read.
            /// </summary>
            public POINT pt; public uint mouseData, flags, time;
            public IntPtr dwExtraInfo;
        }
        private delegate IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam);

        public ResultWindow(UIApplication uiApp)
        {
            InitializeComponent();
            _uiApp = uiApp;

            var helper = new WindowInteropHelper(this);
            // Owning the window by Revit's main window keeps it above Revit and minimises it along
            // with Revit.
            helper.Owner = uiApp.MainWindowHandle;

            if (GetWindowRect(uiApp.MainWindowHandle, out var rect))
            {
                Left = rect.Left + 10;
                Top = rect.Top + 100;
            }
            else
            {
                Left = 10; Top = 100;
            }

            // 启动时自动开始拾取（第一行）
            _isPicking = true;
            BtnPick.Content = "停止拾取";

            // The handle exists only once the window has loaded, and HookCallback needs it to let
            // clicks on this window through. DoPick is queued at Background priority so it runs
            // after pending layout and render work.
            Loaded += (s, e) =>
            {
                _wpfHwnd = new WindowInteropHelper(this).Handle;
                SetKeyboardHook();
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(DoPick));
            };

            // Both hooks are system-wide, so they are removed here before the window goes away;
            // otherwise they would keep calling into this object.
            Closing += (s, e) => { StopMouseHook(); UnsetKeyboardHook(); _isPicking = false; };
        }

        #region 拾取

        private void BtnPick_Click(object sender, RoutedEventArgs e)
        {
            // Stopping drops any armed hook and clears _inPick so a later start can arm again;
            // starting arms at once through DoPick.
            if (_isPicking)
            {
                _isPicking = false;
                BtnPick.Content = "点击拾取位置";
                StopMouseHook();
                _inPick = false;
            }
            else
            {
                _isPicking = true;
                BtnPick.Content = "停止拾取";
                DoPick();
            }
        }

        private void DoPick()
        {
            // Returns early while a hook is already armed or picking is off, so repeated queued
            // calls do nothing extra.
            if (_inPick || !_isPicking) return;
            _inPick = true;

            // The active document and view are re-read on each arm, so picking follows the user
            // switching views between clicks.
            _uidoc = _uiApp.ActiveUIDocument;
            _activeView = _uidoc.ActiveView;

            var uiViews = _uidoc.GetOpenUIViews();
            var uiView = uiViews.FirstOrDefault(v => v.ViewId == _activeView.Id);
            // Without an open UIView for the active view there is no screen or zoom data. No hook
            // is armed, and _inPick is cleared so a later DoPick can try again.
            if (uiView == null) { _inPick = false; return; }

            // The window rectangle is in screen pixels, the same space as the hook's pt, so
            // HookCallback compares them directly.
            var rect = uiView.GetWindowRectangle();
            _viewScreenRect = new Rect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
            // HookCallback uses the X/Y extents of these model-space corners and the Z of the
            // first one.
            _corners = uiView.GetZoomCorners();

            StartHook();
        }

        private void StartHook()
        {
            // A local delegate becomes collectable once this method returns; the GCHandle keeps it
            // alive until StopMouseHook frees it.
            LowLevelMouseProc callback = HookCallback;
            _hookGc = GCHandle.Alloc(callback);
            // A zero module handle with thread 0 installs a global low-level hook, which Windows
            // calls on this thread's message loop for every mouse event. A failure is thrown as a
            // Win32Exception to the caller.
            _hookId = SetWindowsHookEx(WH_MOUSE_LL, callback, IntPtr.Zero, 0);
            if (_hookId == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        private void StopMouseHook()
        {
            if (_hookId != IntPtr.Zero) { UnhookWindowsHookEx(_hookId); _hookId = IntPtr.Zero; }
            // Both checks make repeat calls no-ops, which matters because this runs from the click
            // path, the button, Escape and Closing.
            if (_hookGc.IsAllocated) _hookGc.Free();
        }

        private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // Only left-button presses are examined; every other event passes straight to the next
            // hook.
            if (nCode >= 0 && (int)wParam == WM_LBUTTONDOWN)
            {
                var ms = (MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(MSLLHOOKSTRUCT));
                int sx = ms.pt.x, sy = ms.pt.y;

                var hw = WindowFromPoint(sx, sy);
                // Clicks on this window, found by walking up to the root window, pass through so
                // its buttons and text box keep working during picking.
                if (hw != IntPtr.Zero && GetAncestor(hw, GA_ROOT) == _wpfHwnd)
                    return CallNextHookEx(_hookId, nCode, wParam, lParam);

                // Clicks outside the view rectangle, such as on Revit's ribbon, also pass through
                // untouched.
                if (sx >= _viewScreenRect.Left && sx <= _viewScreenRect.Right &&
                    sy >= _viewScreenRect.Top && sy <= _viewScreenRect.Bottom)
                {
                    // Unhooking at once limits each arm to one captured click; ProcessClick
                    // re-arms later through DoPick.
                    StopMouseHook();
                    // Screen Y grows downward while model Y grows upward, hence the 1 minus.
                    // Example: a view rectangle at left 100, top 200, 800 by 600, clicked at
                    // (500,350), gives xR 0.5 and yR 0.75. With corners spanning X 0..40 and Y
                    // 0..30, the point becomes (20, 22.5).
                    double xR = (sx - _viewScreenRect.Left) / _viewScreenRect.Width;
                    double yR = 1.0 - (sy - _viewScreenRect.Top) / _viewScreenRect.Height;
                    double xMin = _corners.Min(c => c.X), xMax = _corners.Max(c => c.X);
                    double yMin = _corners.Min(c => c.Y), yMax = _corners.Max(c => c.Y);
                    double zElev = _corners[0].Z;
                    var point = new XYZ(xMin + xR * (xMax - xMin), yMin + yR * (yMax - yMin), zElev);
                    // The Revit query is deferred to the dispatcher so the hook callback returns
                    // quickly. Windows may skip a low-level hook that answers too slowly.
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => ProcessClick(point)));
                    // A nonzero return swallows the click, so Revit never receives it.
                    return (IntPtr)1;
                }
            }
            return CallNextHookEx(_hookId, nCode, wParam, lParam);
        }

        private void ProcessClick(XYZ point)
        {
            // The timing covers only the search, not the UI update. It is shown together with the
            // nearby and total counts from the filter.
            var sw = Stopwatch.StartNew();
            var (g1, g2) = GridLocate.FindNearestGrids(_uidoc.Document, point, out int total, out int nearby);
            long calcMs = sw.ElapsedMilliseconds;

            if (g1 == null || g2 == null)
            {
                // Emptying both result texts makes the copy buttons do nothing until a pair is
                // found.
                TxtWithSuffix.Text = "";
                TxtWithoutSuffix.Text = "";
                TxtDiagnostics.Text = $"未找到交点 | 算: {calcMs}ms | 附近: {nearby}/{total}";
            }
            else
            {
                TxtWithSuffix.Text = $"{g1.Name}轴 交 {g2.Name}轴";
                TxtWithoutSuffix.Text = $"{g1.Name} 交 {g2.Name}";
                TxtDiagnostics.Text = $"点击: ({point.X:F2}, {point.Y:F2}) | 算: {calcMs}ms | 附近: {nearby}/{total}";
            }

            // _inPick must be cleared before DoPick is queued, or DoPick would return early and
            // picking would silently stop.
            _inPick = false;
            if (_isPicking)
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(DoPick));
            else
                BtnPick.Content = "点击拾取位置";
        }

        // 轴网定位键盘事件
        private void TxtGridInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) DoLocate();
        }

        #endregion

        #region 轴网定位

        private void BtnLocate_Click(object sender, RoutedEventArgs e) => DoLocate();

        private void CmbGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // A combo still hidden is being filled by DoLocate, not chosen in by the user.
            if (((System.Windows.Controls.ComboBox)sender).Visibility != System.Windows.Visibility.Visible) return;
            // Panning waits until every shown combo has a selection.
            bool hasVisible1 = CmbGrid1.Visibility == System.Windows.Visibility.Visible;
            bool hasVisible2 = CmbGrid2.Visibility == System.Windows.Visibility.Visible;

            if (!hasVisible1 && !hasVisible2) return;
            if (hasVisible1 && CmbGrid1.SelectedIndex < 0) return;
            if (hasVisible2 && CmbGrid2.SelectedIndex < 0) return;

            PanToIntersection();
        }

        private void DoLocate()
        {
            // Each attempt first hides the previous error and collapses and empties both combos.
            HideLocateError();
            HideComboBoxes();

            string input = TxtGridInput.Text.Trim();
            if (string.IsNullOrEmpty(input)) return;

            // Splits on runs of the connector words, commas and whitespace, then trims hyphens
            // from token ends. For example, 1, A gives tokens 1 and A, while A-1 stays a single
            // token and drops into the hyphen handling below.
            var tokens = System.Text.RegularExpressions.Regex
                .Split(input, @"(?:轴|相交|交|和|与|,|\s)+")
                .Select(s => s.Trim('-')) // 去除连字符如 1-2 的轴号
                .Where(s => !string.IsNullOrEmpty(s))
                .ToArray();

            // 如果用戶输入包含连字符但正则难以拆分（比如没有任何空格和花括号），
            // 尝试嗅探原生连字符拆分（例如 "A-1" 或 "1-P"）
            if (tokens.Length < 2)
            {
                bool found = false;
                // 模糊匹配寻找轴名：从第一个字符开始截取，如果能匹配报完整的轴则拆分
                for (int i = 1; i < input.Length; i++)
                {
                    if (input[i] == '-')
                    {
                        string left = input.Substring(0, i);
                        string right = input.Substring(i + 1);
                        var g1Found = GridLocate.FindGridsByName(_uiApp.ActiveUIDocument.Document, left);
                        var g2Found = GridLocate.FindGridsByName(_uiApp.ActiveUIDocument.Document, right);
                        if (g1Found.Count > 0 && g2Found.Count > 0)
                        {
                            tokens = new[] { left, right };
                            found = true;
                            break;
                        }
                    }
                }
                
                // 如果还是不行，可能连字符组合里有超出截取的情况，使用普通拆分作为降级
                if (!found)
                {
                    // This split does not check names, so A-1 becomes A and 1 even when those
                    // grids do not exist; the lookup below reports that.
                    tokens = System.Text.RegularExpressions.Regex
                        .Split(input, @"\-+")
                        .Where(s => !string.IsNullOrEmpty(s))
                        .ToArray();
                }
            }

            if (tokens.Length < 2)
            {
                ShowLocateError("请输入两个轴号，如 1轴交A轴 / 1交A / 1,A");
                return;
            }

            // 取首尾两个 token 作为两轴（忽略中间分隔词）
            string name1 = tokens[0];
            string name2 = tokens[tokens.Length - 1];

            var uidoc = _uiApp.ActiveUIDocument;
            var grids1 = GridLocate.FindGridsByName(uidoc.Document, name1);
            var grids2 = GridLocate.FindGridsByName(uidoc.Document, name2);

            bool not1 = grids1.Count == 0, not2 = grids2.Count == 0;
            if (not1 && not2)
            {
                ShowLocateError($"未找到「{name1}」轴和「{name2}」轴");
                return;
            }
            if (not1) { ShowLocateError($"未找到「{name1}」轴"); return; }
            if (not2) { ShowLocateError($"未找到「{name2}」轴"); return; }

            // Stored for PanToIntersection, which may run later from a combo change.
            _locateGrids1 = grids1;
            _locateGrids2 = grids2;

            bool mulG1 = grids1.Count > 1, mulG2 = grids2.Count > 1;
            // A name matching several grids gets a combo, and panning then waits for the user to
            // change a selection.
            if (mulG1) PopulateComboBox(CmbGrid1, grids1, name1);
            if (mulG2) PopulateComboBox(CmbGrid2, grids2, name2);

            // 只有唯一匹配时，直接缩放到交点
            if (!mulG1 && !mulG2)
                PanToIntersection();
        }

        private void PopulateComboBox(System.Windows.Controls.ComboBox cmb, System.Collections.Generic.List<Grid> grids, string name)
        {
            cmb.Items.Clear();
            for (int i = 0; i < grids.Count; i++)
                cmb.Items.Add($"{grids[i].Name} (第{i + 1}个重名轴)");
            // The index is set while the combo is still hidden, so the SelectionChanged it raises
            // is ignored and filling never pans on its own.
            cmb.SelectedIndex = 0;
            cmb.Visibility = System.Windows.Visibility.Visible;
        }

        private void HideComboBoxes()
        {
            // Collapsing before clearing means any SelectionChanged raised by the clear is ignored
            // by the handler.
            CmbGrid1.Visibility = System.Windows.Visibility.Collapsed;
            CmbGrid2.Visibility = System.Windows.Visibility.Collapsed;
            CmbGrid1.Items.Clear();
            CmbGrid2.Items.Clear();
        }

        private void ShowLocateError(string msg)
        {
            TxtLocateStatus.Text = msg;
            TxtLocateStatus.Visibility = System.Windows.Visibility.Visible;
        }

        private void HideLocateError()
        {
            TxtLocateStatus.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void PanToIntersection()
        {
            // A collapsed combo means the name matched one grid, so index 0 is the only choice.
            var g1 = _locateGrids1[CmbGrid1.Visibility == System.Windows.Visibility.Visible ? CmbGrid1.SelectedIndex : 0];
            var g2 = _locateGrids2[CmbGrid2.Visibility == System.Windows.Visibility.Visible ? CmbGrid2.SelectedIndex : 0];

            var uidoc = _uiApp.ActiveUIDocument;
            var activeView = uidoc.ActiveView;

            // A plan view uses its level's elevation, and every other view uses 0. Placing both
            // curves at one shared Z lets grids of different heights intersect.
            double zElev = 0;
            if (activeView is ViewPlan vp && vp.GenLevel != null)
                zElev = vp.GenLevel.Elevation;

            var c1 = GridLocate.FlattenCurve(g1.Curve, zElev);
            var c2 = GridLocate.FlattenCurve(g2.Curve, zElev);
            c1.Intersect(c2, out var results);

            // Parallel grids produce no intersection result and are reported as an error here.
            if (results == null || results.Size == 0)
            {
                ShowLocateError("两轴网平行或不在同一平面，无交点");
                return;
            }

            var ip = results[0].XYZPoint;

            // 获取视图窗口信息计算当前缩放倍数
            var uiViews = uidoc.GetOpenUIViews();
            var uiView = uiViews.FirstOrDefault(v => v.ViewId == activeView.Id);
            // With no open UIView the method stops without a message and leaves the window open.
            if (uiView == null) return;

            var corners = uiView.GetZoomCorners();
            double cornerWidth = corners.Max(c => c.X) - corners.Min(c => c.X);
            double cornerHeight = corners.Max(c => c.Y) - corners.Min(c => c.Y);
            double zElevCorner = corners[0].Z;

            // The zoom keeps the current visible width and height and only moves the centre. For
            // example, a 120 by 80 view around a crossing at (50,30) becomes the box from
            // (-10,-10) to (110,70).
            double halfW = cornerWidth / 2.0;
            double halfH = cornerHeight / 2.0;

            // 创建以目标点为中心、窗口大小为新包围盒的缩放（实现交点居中）
            var p1 = new XYZ(ip.X - halfW, ip.Y - halfH, zElevCorner);
            var p2 = new XYZ(ip.X + halfW, ip.Y + halfH, zElevCorner);

            uiView.ZoomAndCenterRectangle(p1, p2);
            // 缩放操作投入Revit事件队列，需要延后关闭窗口避免先关闭导致视图重绘失效
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // The IsVisible check skips Close if the window was already closed in the
                // meantime.
                if (IsVisible) Close();
            }));

        }

        #endregion

        private void CopyWithSuffix_Click(object sender, RoutedEventArgs e)
        {
            // Empty text means no pair was found, so nothing is copied and the window stays open.
            if (string.IsNullOrEmpty(TxtWithSuffix.Text)) return;
            Clipboard.SetText(TxtWithSuffix.Text);
            Close();
        }

        private void CopyWithoutSuffix_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(TxtWithoutSuffix.Text)) return;
            Clipboard.SetText(TxtWithoutSuffix.Text);
            Close();
        }

        #region 键盘钩子 (ESC)

        /// <summary>
        /// The hook stays installed for the window's lifetime so Escape is seen even while Revit
        /// has keyboard focus. The result is not checked, so a failed install leaves _kbdHookId at
        /// zero.
        /// </summary>
        private void SetKeyboardHook()
        {
            LowLevelKeyboardProc callback = KeyboardHookCallback;
            _kbdHookGc = GCHandle.Alloc(callback);
            _kbdHookId = SetWindowsHookEx_Kbd(WH_KEYBOARD_LL, callback, IntPtr.Zero, 0);
        }

        private void UnsetKeyboardHook()
        {
            if (_kbdHookId != IntPtr.Zero) { UnhookWindowsHookEx(_kbdHookId); _kbdHookId = IntPtr.Zero; }
            if (_kbdHookGc.IsAllocated) _kbdHookGc.Free();
        }

        private IntPtr KeyboardHookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0 && (int)wParam == WM_KEYDOWN)
            {
                // The first field of the low-level keyboard struct is the virtual-key code, so it
                // is read directly as an Int32 instead of marshalling the whole struct.
                int vkCode = System.Runtime.InteropServices.Marshal.ReadInt32(lParam);
                if (vkCode == VK_ESCAPE)
                {
                    // Both flags must be set; with picking on but no hook armed, Escape closes the
                    // window instead. The work is queued so this callback returns before its own
                    // hook is removed.
                    if (_isPicking && _inPick)
                    {
                        // 正在拾取中：停止拾取
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            StopMouseHook();
                            _isPicking = false;
                            _inPick = false;
                            BtnPick.Content = "点击拾取位置";
                        }));
                    }
                    else
                    {
                        // 非拾取状态：关闭窗口
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => Close()));
                    }
                }
            }
            // Escape is never swallowed, so Revit still receives it as well.
            return CallNextHookEx(_kbdHookId, nCode, wParam, lParam);
        }

        #endregion
    }
}
