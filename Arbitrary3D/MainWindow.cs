/*
 * Lets the user click two or three points in Revit's active plan view and passes them to a handler
 * that builds a section box view. Starting a pick records the view's screen rectangle and zoom
 * corners, then installs a global low-level mouse hook. Left clicks inside that rectangle are
 * swallowed, mapped to model coordinates, and queued to the UI thread, where the
 * Idle/WaitP1/WaitP2/WaitP3 state machine stores them. A third click, or a right click while
 * waiting for it, calls Execute, which raises the handler's external event. A keyboard hook
 * installed on load turns Escape into cancel or close, and AppConfig persists the parameters and
 * the bound view name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Arbitrary3D
{
    // ==================== 自定义 WPF 界面 ====================
    public partial class MainWindow : Window
    {
        private UIApplication _uiApp;
        /// <summary>
        /// Zero means no hook is installed; the Stop methods check this before unhooking and reset
        /// it to zero afterwards.
        /// </summary>
        private IntPtr _mouseHookId = IntPtr.Zero;
        private IntPtr _kbdHookId = IntPtr.Zero;
        /// <summary>
        /// Holds the delegate given to native code so it cannot be collected while the hook is
        /// installed; it is freed only in the matching Stop method.
        /// </summary>
        private GCHandle _mouseHookGc;
        private GCHandle _kbdHookGc;
        /// <summary>
        /// Filled in OnLoaded once the native window exists; MouseCallback compares click targets
        /// with it so clicks on this window are let through.
        /// </summary>
        private IntPtr _wpfHwnd;
        /// <summary>
        /// Screen-pixel rectangle of the plan view. It is only assigned in StartMouseHook, so it
        /// reflects the view as it was when picking began.
        /// </summary>
        private Rect _viewScreenRect;
        /// <summary>
        /// Model-space corners paired with _viewScreenRect; ScreenToModel interpolates between
        /// their extremes.
        /// </summary>
        private IList<XYZ> _corners;
        private UIDocument _uidoc;
        private View _activeView;
        /// <summary>
        /// Set while ProcessPick handles a click; Window_Closing cancels any close attempt while it
        /// is true.
        /// </summary>
        private bool _inPick;

        /// <summary>
        /// Sequential layout so it can be filled by GetCursorPos.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int x;
            public int y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MSLLHOOKSTRUCT
        {
            public POINT pt;
            public uint mouseData;
            public uint flags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        private const uint GA_ROOT = 2;      // 顶级父窗口
        private const uint GA_ROOTOWNER = 3; // 完全祖先

        /// <summary>
        /// Returns the handle of the window under a screen point, which MouseCallback walks up with
        /// GetAncestor.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(int x, int y);

        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Used both to place this window at Revit's corner and to hit-test clicks against this
        /// window's own bounds.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hwnd, out RECT lpRect);

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        // ==================== 拾取状态 ====================
        private enum PickState { Idle, WaitP1, WaitP2, WaitP3 }
        /// <summary>
        /// Moves Idle → WaitP1 in StartPicking, then WaitP2 and WaitP3 in ProcessPick, and back to
        /// Idle in Execute or Reset.
        /// </summary>
        private PickState _state = PickState.Idle;
        /// <summary>
        /// Picked points in Revit internal feet; both are null outside an active pick.
        /// </summary>
        private XYZ _p1, _p2;

        // ==================== 参数 ====================
        private double TopHeightMm    => ParseDouble(TxtTopHeight.Text, 4000.0);
        /// <summary>
        /// These properties reparse the text boxes on every read; text that double.TryParse rejects
        /// under the current culture yields the fallback, 4000 mm for the top and 0 mm for the
        /// bottom.
        /// </summary>
        private double BottomOffsetMm => ParseDouble(TxtBottomOffset.Text, 0.0);
        /// <summary>
        /// Unparsable text gives 2000, and so does any value whose magnitude is under 1, such as 0
        /// or 0.5; a value like -1500 passes through unchanged.
        /// </summary>
        private double DefaultWidthMm { get { var v = ParseDouble(TxtDefaultWidth.Text, 2000.0); return Math.Abs(v) < 1.0 ? 2000.0 : v; } }

        // ==================== Handler ====================
        private bool _picking;
        /// <summary>
        /// Receives a fresh Request and Callback in each Execute before its external event is
        /// raised.
        /// </summary>
        private SectionBoxHandler _handler;
        /// <summary>
        /// Null until OnLoaded runs, so SaveConfig does nothing for change events raised before
        /// then.
        /// </summary>
        private AppConfig _config;

        /// <summary>
        /// Set in the constructor and cleared in Window_Closing, giving other code a way to reach
        /// the open window.
        /// </summary>
        public static MainWindow Instance { get; private set; }
        /// <summary>
        /// Static, so it outlives a single window; Populate3DViews preselects it only when the name
        /// is still among the document's 3D views.
        /// </summary>
        private static string _lastBoundViewName;

        public MainWindow(UIApplication uiApp)
        {
            InitializeComponent();
            _uiApp = uiApp;
            _handler = new SectionBoxHandler();
            // Setting Owner to Revit's native main window keeps this window in front of Revit and
            // minimizes it along with Revit.
            new WindowInteropHelper(this) { Owner = uiApp.MainWindowHandle };
            RECT rect;
            // Places the window at Revit's top-left screen corner, or at 0,0 when the rectangle
            // cannot be read.
            if (GetWindowRect(uiApp.MainWindowHandle, out rect))
            {
                Left = rect.Left;
                Top = rect.Top;
            }
            else
            {
                Left = 0;
                Top = 0;
            }
            // Setup waits for Loaded because the window handle and the named controls are needed
            // there.
            Loaded += OnLoaded;
            Instance = this;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Logger.Separator();
            Logger.Log("v1.4 窗口加载");

            // Must be read before any mouse hook runs, since MouseCallback relies on it to
            // recognise this window.
            _wpfHwnd = new WindowInteropHelper(this).Handle;
            Logger.Log($"WPF Handle = 0x{_wpfHwnd.ToInt64():X}");

            StartKeyboardHook();  // ESC 钩子启动

            // The combo box must be filled before the config lookup below, which searches its
            // items.
            Populate3DViews();

            // 加载配置
            _config = AppConfig.Load();
            TxtTopHeight.Text = _config.TopHeightMm;
            TxtBottomOffset.Text = _config.BottomOffsetMm;
            TxtDefaultWidth.Text = _config.DefaultWidthMm;
            // The placeholder entry means no bound view. A saved name is selected only if it is
            // still listed; otherwise Populate3DViews' default selection stays.
            if (!string.IsNullOrEmpty(_config.BoundViewName) && _config.BoundViewName != "无")
            {
                for (int i = 0; i < CmbBindView.Items.Count; i++)
                {
                    if (CmbBindView.Items[i] as string == _config.BoundViewName) { CmbBindView.SelectedIndex = i; break; }
                }
            }
            else
            {
                // 自动匹配当前活动的3D视图
                var activeView = _uiApp.ActiveUIDocument?.ActiveView;
                // With no saved view, an open non-template 3D view is preferred by matching its
                // name.
                if (activeView is View3D && !activeView.IsTemplate)
                {
                    for (int i = 0; i < CmbBindView.Items.Count; i++)
                    {
                        if (CmbBindView.Items[i] as string == activeView.Name) { CmbBindView.SelectedIndex = i; break; }
                    }
                }
            }
            Logger.Log($"配置加载: Top={_config.TopHeightMm} Bottom={_config.BottomOffsetMm} Width={_config.DefaultWidthMm} View={CmbBindView.SelectedItem}");

            Logger.Log("初始化完成 — 自动开始拾取");

            // Background priority defers picking until pending higher-priority dispatcher work,
            // such as layout and rendering, has run.
            Dispatcher.BeginInvoke(new Action(StartPicking), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void SaveConfig()
        {
            if (_config == null) return;
            _config.TopHeightMm = TxtTopHeight.Text;
            _config.BottomOffsetMm = TxtBottomOffset.Text;
            _config.DefaultWidthMm = TxtDefaultWidth.Text;
            var viewName = CmbBindView.SelectedItem as string;
            // An empty selection leaves the stored name alone, but the placeholder entry is saved
            // as is.
            if (!string.IsNullOrEmpty(viewName)) _config.BoundViewName = viewName;
            _config.Save();
            Logger.Log("配置已保存");
        }

        private void ParamChanged(object sender, System.EventArgs e) => SaveConfig();

        internal void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is refused while a click is being handled. Otherwise both hooks are removed
            // so no callback reaches a closed window.
            if (_inPick) { e.Cancel = true; return; }
            StopAllHooks();
            Instance = null;
        }

        // ==================== ESC 键盘钩子 ====================
        [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW")]
        private static extern IntPtr SetWindowsHookEx_Kbd(int idHook, LowLevelKeyboardProc lpfn,
            IntPtr hMod, uint dwThreadId);

        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYDOWN = 0x0100;
        private const int VK_ESCAPE = 0x1B;

        private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// A null module and thread id 0 install a system-wide low-level hook, and the GCHandle
        /// keeps the delegate reachable for as long as the hook lives.
        /// </summary>
        private void StartKeyboardHook()
        {
            var proc = new LowLevelKeyboardProc(KbdCallback);
            _kbdHookGc = GCHandle.Alloc(proc);
            _kbdHookId = SetWindowsHookEx_Kbd(WH_KEYBOARD_LL, proc, IntPtr.Zero, 0);
        }

        private void StopKeyboardHook()
        {
            if (_kbdHookId != IntPtr.Zero) { UnhookWindowsHookEx(_kbdHookId); _kbdHookId = IntPtr.Zero; }
            if (_kbdHookGc.IsAllocated) _kbdHookGc.Free();
        }

        /// <summary>
        /// Fires for every key press system-wide. The first 32-bit field of lParam is the
        /// virtual-key code, and every event, Escape included, is passed on to the next hook.
        /// </summary>
        private IntPtr KbdCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0 && (int)wParam == WM_KEYDOWN)
            {
                if (Marshal.ReadInt32(lParam) == VK_ESCAPE)
                {
                    // Deferred so the hook returns quickly. Escape cancels an active pick;
                    // otherwise it closes the window.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (_picking) { Reset(); SetStatus("已取消"); }
                        else Close();
                    }), System.Windows.Threading.DispatcherPriority.Normal);
                }
            }
            return CallNextHookEx(_kbdHookId, nCode, wParam, lParam);
        }

        private void Populate3DViews()
        {
            // Index 0 is always the placeholder, followed by the non-template 3D view names in
            // sorted order.
            CmbBindView.Items.Clear();
            CmbBindView.Items.Add("无");
            var doc = _uiApp.ActiveUIDocument?.Document;
            // With no open document only the placeholder is listed, and nothing is selected.
            if (doc == null) return;
            var views3d = new FilteredElementCollector(doc).OfClass(typeof(View3D))
                .Cast<View3D>().Where(v => !v.IsTemplate)
                .Select(v => v.Name).OrderBy(n => n).ToList();
            foreach (var v in views3d) CmbBindView.Items.Add(v);

            // Falls back to index 1, the first sorted view, or to the placeholder when the
            // document has no 3D views.
            if (!string.IsNullOrEmpty(_lastBoundViewName) && views3d.Contains(_lastBoundViewName))
                CmbBindView.SelectedItem = _lastBoundViewName;
            else
                CmbBindView.SelectedIndex = views3d.Count > 0 ? 1 : 0;
        }

        // ==================== 绑定3D视图CB 键入搜索 ====================
        private void CmbBindView_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Type-ahead search that opens the list and selects the first item containing the
            // typed text, ignoring case; typing "lev" selects "Level 1 3D" ahead of any later
            // match, and the placeholder can match too.
            var text = CmbBindView.Text;
            if (string.IsNullOrEmpty(text)) return;
            CmbBindView.IsDropDownOpen = true;
            for (int i = 0; i < CmbBindView.Items.Count; i++)
            {
                var item = CmbBindView.Items[i] as string;
                if (item?.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                { CmbBindView.SelectedIndex = i; break; }
            }
        }

        // ==================== 开始/停止 ====================
        private void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            // The same button starts picking or, while picking, cancels it.
            if (_picking) { Reset(); }
            else StartPicking();
        }

        private void StartPicking()
        {
            Logger.Log("=== 开始拾取 ===");

            var uidoc = _uiApp.ActiveUIDocument;
            var view = uidoc.ActiveView;
            Logger.Log($"视图: {view?.GetType().Name} \"{view?.Name}\"");

            // Only plan views are accepted; any other view leaves the state Idle with a status
            // message.
            if (!(view is ViewPlan))
            {
                Logger.Log("ERROR: 不是平面视图");
                SetStatus("请在平面视图中使用此插件"); return;
            }
            _uidoc = uidoc;
            _activeView = view;
            // State and flags are set before StartMouseHook, because the hook callback reads
            // _state as soon as it is installed.
            _state = PickState.WaitP1;
            _picking = true;
            _p1 = _p2 = null;
            Logger.Log($"标高: {((ViewPlan)view).GenLevel?.Elevation ?? 0}");

            StartMouseHook();
            BtnStart.Content = "停止拾取";
            SetStatus("请在平面视图点击第一点（斜边起点）");
        }

        private void Reset()
        {
            Logger.Log("Reset");
            // Only the mouse hook is removed; the keyboard hook stays so Escape still works
            // afterwards.
            StopMouseHook();
            _picking = false;
            _inPick = false;
            _state = PickState.Idle;
            _p1 = _p2 = null;
            BtnStart.Content = "开始拾取";
        }

        // ==================== 鼠标钩子 ====================
        [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW")]
        private static extern IntPtr SetWindowsHookEx_Mouse(int idHook, LowLevelMouseProc lpfn,
            IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        private delegate IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam);

        private const int WH_MOUSE_LL = 14;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_RBUTTONDOWN = 0x0204;
        private const int WM_RBUTTONUP   = 0x0205;

        // ==================== Revit ZoomCorners 像素映射 ====================
        private void StartMouseHook()
        {
            // Snapshots the view geometry once, logs it for diagnosis, then installs the global
            // mouse hook; any exception resets the pick.
            try
            {
                // 1. 获取视图窗口矩形（屏幕像素）
                var uiView = _uidoc.GetOpenUIViews()
                    .FirstOrDefault(v => v.ViewId == _activeView.Id);
                // Only the open UIView showing the active plan view is used; without one there is
                // nothing to map clicks to.
                if (uiView == null) { Logger.Log("ERROR: no UIView"); Reset(); return; }

                // The screen-pixel bounds become a WPF Rect of origin and size; L=100, T=200,
                // R=1100, B=900 gives 1000×700.
                var revitRect = uiView.GetWindowRectangle();
                _viewScreenRect = new Rect(
                    revitRect.Left, revitRect.Top,
                    revitRect.Right - revitRect.Left,
                    revitRect.Bottom - revitRect.Top);

                // 2. 获取模型坐标映射
                _corners = uiView.GetZoomCorners();

                Logger.Log($"视口屏幕: L={revitRect.Left} T={revitRect.Top} R={revitRect.Right} B={revitRect.Bottom}  ({_viewScreenRect.Width}x{_viewScreenRect.Height}px)");
                Logger.Log($"ZoomCorners 数量: {_corners.Count}");
                for (int ci = 0; ci < _corners.Count; ci++)
                    Logger.Log($"ZoomCorners[{ci}]: ({_corners[ci].X:F4}, {_corners[ci].Y:F4}, {_corners[ci].Z:F4}) ft");
                // 计算模型范围
                double minX = 0, maxX = 0, minY = 0, maxY = 0;
                // These extents feed only the log lines; 304.8 converts Revit feet to millimetres.
                if (_corners.Count > 0)
                {
                    minX = _corners.Min(c => c.X); maxX = _corners.Max(c => c.X);
                    minY = _corners.Min(c => c.Y); maxY = _corners.Max(c => c.Y);
                    Logger.Log($"模型范围XY: X=[{minX:F4}..{maxX:F4}] Y=[{minY:F4}..{maxY:F4}] ft  ({(maxX-minX)*304.8:F0}x{(maxY-minY)*304.8:F0} mm)");
                }

                // 对比视图裁剪框
                bool hasCrop = _activeView.CropBoxActive;
                Logger.Log($"视图裁剪: {hasCrop}");
                // The crop box is read only to log how it compares with the zoom-corner extents.
                if (hasCrop)
                {
                    var cb = _activeView.CropBox;
                    double cbMinX = cb.Min.X * 304.8, cbMinY = cb.Min.Y * 304.8;
                    double cbMaxX = cb.Max.X * 304.8, cbMaxY = cb.Max.Y * 304.8;
                    Logger.Log($"CropBox(ft): Min=({cb.Min.X:F4},{cb.Min.Y:F4},{cb.Min.Z:F4}) Max=({cb.Max.X:F4},{cb.Max.Y:F4},{cb.Max.Z:F4})");
                    Logger.Log($"CropBox(mm): Min=({cbMinX:F1},{cbMinY:F1}) Max=({cbMaxX:F1},{cbMaxY:F1}) 尺寸=({cbMaxX-cbMinX:F0}x{cbMaxY-cbMinY:F0})mm");
                    if (_corners.Count > 0)
                    {
                        Logger.Log($"差异: ZoomCorners宽={(maxX-minX)*304.8:F0}mm vs CropBox宽={cbMaxX-cbMinX:F0}mm");
                        Logger.Log($"差异: ZoomCorners高={(maxY-minY)*304.8:F0}mm vs CropBox高={cbMaxY-cbMinY:F0}mm");
                    }
                }

                // Same pinned-delegate, system-wide pattern as the keyboard hook.
                var proc = new LowLevelMouseProc(MouseCallback);
                _mouseHookGc = GCHandle.Alloc(proc);
                _mouseHookId = SetWindowsHookEx_Mouse(WH_MOUSE_LL, proc, IntPtr.Zero, 0);
                Logger.Log($"钩子ID: 0x{_mouseHookId.ToInt64():X}");
            }
            catch (Exception ex)
            {
                Logger.Log($"StartMouseHook EXCEPTION: {ex.GetType().Name}: {ex.Message}");
                Logger.Log($"  Stack: {ex.StackTrace}");
                Reset();
            }
        }

        private void StopMouseHook()
        {
            if (_mouseHookId != IntPtr.Zero) { UnhookWindowsHookEx(_mouseHookId); _mouseHookId = IntPtr.Zero; }
            if (_mouseHookGc.IsAllocated) _mouseHookGc.Free();
        }

        private void StopAllHooks()
        {
            StopMouseHook();
            StopKeyboardHook();
        }

        // ==================== 鼠标钩子拦截（WindowFromPoint）
        private IntPtr MouseCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // A negative nCode must go straight to the next hook without processing.
            if (nCode >= 0)
            {
                int msg = wParam.ToInt32();
                // While waiting for the third point, a right click inside the viewport is
                // swallowed on both press and release so Revit sees neither. Only the press
                // triggers completion; everywhere else right clicks pass through.
                if (msg == WM_RBUTTONDOWN || msg == WM_RBUTTONUP)
                {  // 等待第三点时，视口内右键拦截
                    if (_state == PickState.WaitP3)
                    {
                        POINT rpt;
                        // Position comes from the current cursor rather than from the hook's
                        // lParam record.
                        GetCursorPos(out rpt);
                        int r_sx = rpt.x, r_sy = rpt.y;
                        if (r_sx >= _viewScreenRect.Left && r_sx <= _viewScreenRect.Right &&
                            r_sy >= _viewScreenRect.Top && r_sy <= _viewScreenRect.Bottom)
                        {
                            if (msg == WM_RBUTTONDOWN)
                            {
                                Logger.Log("右键-下 (视口内, WaitP3) → 触发完成");
                                Dispatcher.BeginInvoke(new Action(RClickComplete), System.Windows.Threading.DispatcherPriority.Normal);
                            }
                            return new IntPtr(1); // UP 和 DOWN 都拦截
                        }
                    }
                    return CallNextHookEx(_mouseHookId, nCode, wParam, lParam);
                }
                // Decides first whether the click lands on this window, via its root parent, its
                // root owner, or, failing both, its screen bounds, so the window's own controls
                // keep working.
                if (msg == WM_LBUTTONDOWN)
                {
                    POINT lpt;
                    GetCursorPos(out lpt);
                    int sx = lpt.x, sy = lpt.y;

                    // WindowFromPoint + GetAncestor
                    IntPtr target = WindowFromPoint(sx, sy);
                    IntPtr rootAnc  = target != IntPtr.Zero ? GetAncestor(target, GA_ROOT) : IntPtr.Zero;
                    IntPtr ownerAnc = target != IntPtr.Zero ? GetAncestor(target, GA_ROOTOWNER) : IntPtr.Zero;
                    bool isOwnWnd = rootAnc == _wpfHwnd || ownerAnc == _wpfHwnd;
                    if (!isOwnWnd)
                    {
                        RECT wr;
                        if (GetWindowRect(_wpfHwnd, out wr))
                            isOwnWnd = sx >= wr.Left && sx <= wr.Right && sy >= wr.Top && sy <= wr.Bottom;
                    }
                    Logger.Log($"左键DOWN 屏幕({sx},{sy}) target=0x{target.ToInt64():X} GA_ROOT=0x{rootAnc.ToInt64():X} GA_ROOTOWNER=0x{ownerAnc.ToInt64():X} _wpfHwnd=0x{_wpfHwnd.ToInt64():X} 自己窗口={isOwnWnd}");

                    if (isOwnWnd)
                    {
                        Logger.Log("→ 放过（自己窗口）");
                        return CallNextHookEx(_mouseHookId, nCode, wParam, lParam);
                    }
                    // Bounds are inclusive on all four edges.
                    bool inView = sx >= _viewScreenRect.Left && sx <= _viewScreenRect.Right &&
                                  sy >= _viewScreenRect.Top && sy <= _viewScreenRect.Bottom;
                    Logger.Log($"在视口内={inView} (视口L={_viewScreenRect.Left} T={_viewScreenRect.Top} R={_viewScreenRect.Right} B={_viewScreenRect.Bottom})");
                    if (inView)
                    {
                        var pt = ScreenToModel(sx, sy);
                        double mmx = pt.X * 304.8;
                        double mmy = pt.Y * 304.8;
                        // 坐标变换日志
                        double fx = (sx - _viewScreenRect.Left) / _viewScreenRect.Width;
                        // Equals ScreenToModel's 1 − (sy − Top)/Height, because Bottom = Top +
                        // Height.
                        double fy = (_viewScreenRect.Bottom - sy) / _viewScreenRect.Height;
                        Logger.Log($"screen→model: fx={fx:F4} fy={fy:F4}");
                        Logger.Log($"→ 模型({pt.X:F4},{pt.Y:F4},{pt.Z:F4}) ft = ({mmx:F1},{mmy:F1}) mm");
                        // The point is queued to the UI thread, and returning 1 swallows the click
                        // so Revit does not act on it.
                        Dispatcher.BeginInvoke(new Action(() => ProcessPick(pt)), System.Windows.Threading.DispatcherPriority.Normal);
                        return new IntPtr(1);
                    }
                    else
                    {
                        Logger.Log("→ 放过（不在视口内）");
                    }
                }
                return CallNextHookEx(_mouseHookId, nCode, wParam, lParam);
            }
            return CallNextHookEx(_mouseHookId, nCode, wParam, lParam);
        }

        /// <summary>
        /// 像素 → 模型坐标（Revit ZoomCorners 映射）
        /// </summary>
        private XYZ ScreenToModel(int sx, int sy)
        {
            // Requires a non-empty corner list, as Min throws on an empty sequence and _corners[0]
            // is read below.
            double mx = _corners.Min(c => c.X), Mx = _corners.Max(c => c.X);
            double my = _corners.Min(c => c.Y), My = _corners.Max(c => c.Y);

            // 水平：线性无偏差
            double fx = (sx - _viewScreenRect.Left) / _viewScreenRect.Width;
            // 垂直：屏幕Y向下，模型Y向上
            double fy = 1.0 - (sy - _viewScreenRect.Top) / _viewScreenRect.Height;

            // Rect L=100, T=200, size 1000×800 with corners spanning X 0..50 and Y 10..50 ft: a
            // click at (600,400) gives fx=0.5, fy=0.75, so the point is (25, 40) ft.
            double modelX = mx + fx * (Mx - mx);
            double modelY = my + fy * (My - my);
            // Z comes from the first corner.
            return new XYZ(modelX, modelY, _corners[0].Z);
        }

        // ==================== 到 Revit 主线程处理 ====================
        private void ProcessPick(XYZ pt)
        {
            // Runs on the UI thread. A click arriving while Idle stores nothing and just clears
            // _inPick again.
            Logger.Log($"ProcessPick [{_state}]: ({pt.X:F4},{pt.Y:F4})");
            _inPick = true;
            switch (_state)
            {
                case PickState.WaitP1:
                    _p1 = pt;
                    _state = PickState.WaitP2;
                    SetStatus("第一点已拾取，请点击第二点（斜边终点）");
                    break;

                case PickState.WaitP2:
                    _p2 = pt;
                    _state = PickState.WaitP3;
                    // Feet to millimetres: points 10 ft apart report 3048 mm.
                    double slope = _p1.DistanceTo(_p2) * 304.8;
                    SetStatus($"斜边 = {slope:F0}mm，请点击第三点或右键完成（默认宽{DefaultWidthMm}mm）");
                    break;

                case PickState.WaitP3:
                    Execute(pt);
                    // Returns early because Execute clears _inPick itself.
                    return;
            }
            _inPick = false;
        }

        /// <summary>
        /// 右键完成拾取（无第3点，使用默认宽度）
        /// </summary>
        private void RClickComplete()
        {
            // A null third point tells the request to use the default width.
            Logger.Log("RClickComplete → Execute(null)");
            Execute(null);
        }

        private void Execute(XYZ p3)
        {
            Logger.Log($"Execute p3={(p3 == null ? "右键" : "有")}");
            // The hook is removed and the state reset before Revit work is queued, so no further
            // clicks are captured.
            StopMouseHook();
            _picking = false; _inPick = false;
            BtnStart.Content = "开始拾取";
            _state = PickState.Idle;
            SetStatus("正在生成视图…");

            // The handler may call back off the UI thread, hence Dispatcher.Invoke. A result
            // string starting with "错误" is a failure and keeps the window open for another try;
            // anything else saves the settings and closes the window.
            _handler.Callback = result =>
            {
                Dispatcher.Invoke(() =>
                {
                    var msg = result as string;
                    if (msg != null && msg.StartsWith("错误"))
                    {
                        Logger.Log($"FAIL: {msg}");
                        SetStatus("失败 — " + msg);
                        BtnStart.Content = "开始拾取";
                    }
                    else
                    {
                        Logger.Log($"SUCCESS: {result}");
                        SaveConfig();
                        Close();
                    }
                });
            };
            // Parameters are read from the text boxes at this moment; BoundViewName can be the
            // placeholder entry.
            _handler.Request = new SectionBoxRequest
            {
                P1 = _p1, P2 = _p2, P3 = p3,
                TopMm = TopHeightMm,
                BottomMm = BottomOffsetMm,
                WidthMm = DefaultWidthMm,
                BoundViewName = CmbBindView.SelectedItem as string,
            };
            // Raise only queues the request; Revit runs the handler when its API context is
            // available, and the callback follows later.
            _handler.ExternalEvent.Raise();
        }

        private double ParseDouble(string s, double def)
        {
            // Parses with the current culture; text such as "abc" or an empty string returns the
            // default.
            double v; return double.TryParse(s, out v) ? v : def;
        }

        private void SetStatus(string msg) => TxtStatus.Text = msg;
    }
}
