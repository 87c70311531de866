/*
 * Hosts the floating window that offers equal-area size alternatives for a rectangular duct and
 * can write a chosen size back to it. The window has two modes. In duct mode, _ductId holds a duct
 * loaded through ReceiveDuct, either from the command or from Idling polling. In free-form mode,
 * typed width and height only drive calculations. In duct mode, editing one side recomputes the
 * other so that _baseArea is kept, while free-form edits redefine the base itself;
 * DuctConversionService builds the result list from _currentSizes. Model writes go through
 * ApplySizeHandler so DoApplySize runs in Revit's API context, and Win32 calls locate the drawing
 * view to anchor the window beside it.
 */
using Autodesk.Revit.DB;
using DuctSectionConverter.Models;
using DuctSectionConverter.Services;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Autodesk.Revit.UI.Events;
using System.Windows.Input;
using Wpf = System.Windows;
using WpfCtrl = System.Windows.Controls;
using WpfMedia = System.Windows.Media;

namespace DuctSectionConverter.Views
{
    /// <summary>
    /// Maps true to PositiveBrush and false to NegativeBrush; the value must be a bool or the cast
    /// throws.
    /// </summary>
    public class BoolToBrushConverter : IValueConverter
    {
        private static readonly WpfMedia.SolidColorBrush PositiveBrush = new WpfMedia.SolidColorBrush(WpfMedia.Color.FromRgb(39, 174, 96));
        private static readonly WpfMedia.SolidColorBrush NegativeBrush = new WpfMedia.SolidColorBrush(WpfMedia.Color.FromRgb(231, 76, 60));

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (bool)value ? PositiveBrush : NegativeBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way bindings are supported.
            throw new NotSupportedException();
        }
    }

    public partial class MainWindow : Wpf.Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The single live window. It is set at the end of construction and cleared when that same
        /// window closes, which lets DuctConvert reuse it.
        /// </summary>
        public static MainWindow Instance { get; private set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        // DuctMode 即 _ductId != null，属性变更时通知 UI 刷新应用按钮启用状态
        public bool DuctMode => _ductId != null;

        private void NotifyDuctModeChanged()
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(DuctMode)));
            // The button is also set directly, so it follows DuctMode even where no binding
            // listens for the change.
            EditApply.IsEnabled = DuctMode;
        }

        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hwnd, out RECT lpRect);
        [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr hwnd, out RECT lpRect);
        [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr hwnd, ref POINT lpPoint);
        [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(POINT pt);
        [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);
        [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);
        [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(IntPtr hMon, uint dpiType, ref uint dpiX, ref uint dpiY);
        const uint GA_ROOT = 2;
        const uint MONITOR_DEFAULTTONEAREST = 2;
        const uint MDT_EFFECTIVE_DPI = 0;
        /// <summary>
        /// Handle of the child window under the drawing view, plus its screen origin and size in
        /// physical pixels, filled by CapturePanelView and RefreshPanelViewRect.
        /// </summary>
        IntPtr _panelViewHwnd;
        double _pvL, _pvT, _pvW, _pvH;

        double _sysDpi = 96, _sysScale = 1;        // 系统 DPI 及其相对 96 的缩放比
        double _revitMonDpi = 96;                   // Revit 主窗口所在监视器的有效 DPI
        /// <summary>
        /// Time of the last selection poll; MinValue makes the first Idling call poll immediately.
        /// </summary>
        DateTime _lastPoll = DateTime.MinValue;

        struct POINT { public int x, y; }
        struct RECT { public int Left, Top, Right, Bottom; }

        private readonly UIApplication _uiApp;
        private readonly Document _doc;
        private ElementId _ductId;     // non-null = DuctMode, null = free-form
        private int _origWidth;
        private int _origHeight;
        private double _baseArea;      // mm²
        /// <summary>
        /// Sizes loaded from StorageService and replaced by the settings dialog; every conversion
        /// search uses them.
        /// </summary>
        private int[] _currentSizes;
        /// <summary>
        /// Set while code writes to the edit boxes, so their TextChanged handlers do not start
        /// another linked update.
        /// </summary>
        private bool _suppressEditEvent;
        /// <summary>
        /// Set on Closing so that the next Idling call removes the handler.
        /// </summary>
        private bool _pendingUnsubscribe;

        public MainWindow(UIApplication uiApp)
        {
            InitializeComponent();
            _uiApp = uiApp;
            _doc = uiApp.ActiveUIDocument.Document;

            var helper = new System.Windows.Interop.WindowInteropHelper(this);
            // Making Revit's main window the owner keeps this window above Revit.
            helper.Owner = uiApp.MainWindowHandle;

            // 系统 DPI
            uint d = GetDpiForWindow(uiApp.MainWindowHandle);
            // GetDpiForWindow returns 0 on failure, which leaves the 96 default; for example, 144
            // gives a scale of 1.5.
            if (d > 0) _sysDpi = d;
            _sysScale = _sysDpi / 96.0;

            // Revit 主窗口所在监视器的有效 DPI
            IntPtr mon = MonitorFromWindow(uiApp.MainWindowHandle, MONITOR_DEFAULTTONEAREST);
            if (mon != IntPtr.Zero)
            {
                uint dpiX = 0, dpiY = 0;
                // Only a success result of 0 with a positive DPI replaces the 96 default.
                if (GetDpiForMonitor(mon, MDT_EFFECTIVE_DPI, ref dpiX, ref dpiY) == 0 && dpiX > 0)
                    _revitMonDpi = dpiX;
            }

            // 初始定位到屏幕左上方一隅。
            // 抓到视图区域后由 PositionPanel() 依视图区域重新定位。
            Left = 10;
            Top = 100;

            // Capture must come first, because PositionPanel returns early while the view width or
            // height is still zero.
            CapturePanelView();
            PositionPanel();

            _currentSizes = StorageService.LoadSizes();

            // 监听建模界面选择变更，选中矩形风管时自动载入
            _uiApp.Idling += OnIdling;
            // Instance is cleared only if it still points here, so an older window that is closing
            // cannot null out a newer one.
            Closing += (s, e) => { _pendingUnsubscribe = true; if (Instance == this) Instance = null; };
            Instance = this;
        }

        /// <summary>视图切换 / 变更后重新锚定到当前绘图区域（由外部命令调用）。</summary>
        public void RepositionToViewport()
        {
            CapturePanelView();
            PositionPanel();
        }

        void OnIdling(object sender, IdlingEventArgs e)
        {
            // 窗口关闭后在下一次空闲时注销回调。
            if (_pendingUnsubscribe)
            {
                _pendingUnsubscribe = false;
                try { _uiApp.Idling -= OnIdling; } catch { }
                return;
            }
            // Throttles polling to at most one selection check every 200 ms, however often Idling
            // fires.
            if ((DateTime.UtcNow - _lastPoll).TotalMilliseconds < 200) return;
            _lastPoll = DateTime.UtcNow;
            // Exceptions anywhere in the poll are swallowed, so a failed read just skips this
            // tick.
            try
            {
                // 轮询当前选择：单选矩形风管时切换到风管模式。
                var uidoc = _uiApp.ActiveUIDocument;
                // A selection in another open project is not this window's; Apply edits _doc.
                if (uidoc == null || !uidoc.Document.Equals(_doc)) return;
                var selIds = uidoc.Selection.GetElementIds();
                if (selIds.Count != 1) return;
                var elem = _doc.GetElement(selIds.First());
                if (!(elem is Duct duct) || !IsRectangularDuct(duct)) return;
                // Re-selecting the already loaded duct keeps the current edits instead of
                // reloading them.
                if (_ductId == duct.Id) return;     // 同一风管，避免重复提取
                var wP = duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                var hP = duct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                if (wP == null || hP == null) return;
                int w = (int)Math.Round(wP.AsDouble() * 304.8);
                int h = (int)Math.Round(hP.AsDouble() * 304.8);
                ReceiveDuct(duct.Id, w, h);
            }
            catch { }
        }

        /// <summary>依据绘图视图区域的屏幕位置定位窗口(DIP)。
        /// 视图左侧留有足够空间时贴在视图左缘外侧，否则贴视图左上角。</summary>
        private void PositionPanel()
        {
            // 还没抓到视图区域前维持初始位置。
            if (_pvW <= 0 || _pvH <= 0) return;

            // 物理像素 → DIP 的换算比值。
            double f = (_revitMonDpi / _sysDpi) * (96.0 / _sysDpi);
            // With f = (monitor DPI / system DPI) × (96 / system DPI), a 144-DPI system and
            // monitor give f = 1 × 0.667, so a view left edge at 1500 px becomes 1000 DIP.
            double panelL = _pvL * f, panelT = _pvT * f;

            // ActualWidth is 0 before the first layout, so the declared Width is used, then 360 as
            // a last resort.
            double w = ActualWidth > 0 ? ActualWidth : Width;
            if (w <= 0) w = 360;

            double bL = panelL;    // 兜底：Revit 窗口左缘 = 视图左缘
            RECT winR;
            // Revit's left edge, in the same DIP units, gives the free space between Revit's frame
            // and the view.
            if (GetWindowRect(_uiApp.MainWindowHandle, out winR))
            {
                bL = winR.Left * f;
            }

            // The window goes outside the view's left edge only when that gap is at least its
            // width plus 4. For example, a 400 gap with width 360 fits; a 300 gap does not, so the
            // window sits on the view's top-left corner instead.
            if (panelL - bL >= w + 4)
            {
                Left = panelL - w;
                Top  = panelT;
            }
            else
            {
                Left = panelL;
                Top  = panelT;
            }
        }

        /// <summary>用 WindowFromPoint 找出当前绘图视图区域所在的子窗口。</summary>
        void CapturePanelView()
        {
            // Reset first; if no point matches, RefreshPanelViewRect returns early and the
            // previous rectangle stays in use.
            _panelViewHwnd = IntPtr.Zero;
            IntPtr rvtHwnd = _uiApp.MainWindowHandle;
            if (rvtHwnd == IntPtr.Zero) return;

            var pts = new System.Collections.Generic.List<POINT>();

            var uidoc = _uiApp.ActiveUIDocument;
            var uiv = uidoc?.GetOpenUIViews().FirstOrDefault(v => v.ViewId == uidoc.ActiveView.Id);
            if (uiv != null)
            {
                var vr = uiv.GetWindowRectangle();
                pts.Add(new POINT { x = (vr.Left + vr.Right) / 2, y = (vr.Top + vr.Bottom) / 2 });
                // The view centre is tried as returned and then multiplied by the system scale;
                // for example, a centre of (800,450) at scale 1.5 also tries (1200,675).
                pts.Add(new POINT { x = (int)((vr.Left + vr.Right) / 2 * _sysScale), y = (int)((vr.Top + vr.Bottom) / 2 * _sysScale) });
            }

            // The centre of Revit's main window is the last fallback point.
            if (GetWindowRect(rvtHwnd, out var rr))
                pts.Add(new POINT { x = (rr.Left + rr.Right) / 2, y = (rr.Top + rr.Bottom) / 2 });

            foreach (var pt in pts)
            {
                IntPtr h = WindowFromPoint(pt);
                if (h == IntPtr.Zero) continue;
                // Windows under a point whose root is not Revit's main window are skipped, and the
                // first point that lands inside Revit wins.
                if (GetAncestor(h, GA_ROOT) != rvtHwnd) continue;
                _panelViewHwnd = h;
                break;
            }

            RefreshPanelViewRect();
        }

        /// <summary>刷新绘图视图区域的屏幕矩形（物理像素）。</summary>
        void RefreshPanelViewRect()
        {
            if (_panelViewHwnd == IntPtr.Zero) return;
            if (!GetClientRect(_panelViewHwnd, out var cr)) return;
            var pt = new POINT { x = 0, y = 0 };
            if (!ClientToScreen(_panelViewHwnd, ref pt)) return;
            _pvL = pt.x;
            _pvT = pt.y;
            // A client rectangle always starts at 0,0, so Right and Bottom are the width and
            // height.
            _pvW = cr.Right;
            _pvH = cr.Bottom;
        }

        private void SetHeader(string sizeText, string areaText)
        {
            CurrentSizeLabel.Text = sizeText;
            CurrentAreaLabel.Text = areaText;
        }

        private static string AreaText(double area)
        {
            // For example, 800 × 400 = 320000 shows as 320000 mm², and 1500000 shows as 1.5000 m².
            return area >= 1_000_000 ? $"{area / 1_000_000:F4} m²" : $"{area:F0} mm²";
        }

        public void ReceiveDuct(ElementId ductId, int width, int height)
        {
            _ductId = ductId;
            _origWidth = width;
            _origHeight = height;
            // Converting to double before multiplying keeps large sides from overflowing int.
            _baseArea = width * (double)height;

            SetHeader(
                $"当前: {width} × {height} mm",
                $"截面积: {AreaText(_baseArea)}");

            EditHint.Text = "自由输入（等面积联动）";
            NotifyDuctModeChanged();

            // Suppression stops EditWidth_TextChanged from running, and UpdateEditHeight is then
            // called once explicitly.
            _suppressEditEvent = true;
            EditWidth.Text = width.ToString();
            _suppressEditEvent = false;

            UpdateEditHeight();
            RefreshResults();
        }

        /// <summary>无风管选中时：仅以输入尺寸为基准计算，不修改模型。</summary>
        private void SetVirtualSize(int width, int height)
        {
            _origWidth = width;
            _origHeight = height;
            _baseArea = width * (double)height;

            SetHeader("当前: 未选中风管", $"基准: {width} × {height} mm\n（仅计算，不修改模型）");
            RefreshResults();
        }

        /// <summary>
        /// Runs from ClearHandler after Revit's selection has been emptied, so the Idling poll,
        /// which needs exactly one selected element, does not reload the duct.
        /// </summary>
        internal void DoClear()
        {
            _ductId = null;
            _origWidth = 0;
            _origHeight = 0;
            _baseArea = 0;

            _suppressEditEvent = true;
            EditWidth.Text = "";
            EditHeight.Text = "";
            _suppressEditEvent = false;

            EditResult.Text = "";
            EditHint.Text = "自由输入";

            SetHeader("当前: 未选中风管", "自由输入宽 × 高，实时显示转换规格\n选中矩形风管自动切换到风管模式");
            EditApply.IsEnabled = false;
            NotifyDuctModeChanged();

            ResultsList.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<ConversionResult>();
        }

        private void RefreshResults()
        {
            // With no base area, whether cleared or never set, an empty list is shown without
            // calling the service.
            if (_baseArea <= 0)
            {
                ResultsList.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<ConversionResult>();
                return;
            }

            var results = DuctConversionService.FindConversions(_origWidth, _origHeight, _currentSizes);
            ResultsList.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<ConversionResult>(results);
        }

        // ---- Numeric editor: two-way area-conserving linkage ----

        private void EditWidth_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressEditEvent) return;
            // Free-form mode recomputes from both boxes instead of linking them.
            if (_ductId == null) { UpdateLooseCalc(); return; }
            UpdateEditHeight();
        }

        private void EditHeight_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressEditEvent) return;
            if (_ductId == null) { UpdateLooseCalc(); return; }
            UpdateEditWidth();
        }

        /// <summary>无风管选中：以输入的宽 × 高为基准显示截面积与转换规格，不修改模型。</summary>
        private void UpdateLooseCalc()
        {
            // Both sides must parse as positive integers; otherwise the area text and results are
            // cleared.
            bool wOk = int.TryParse(EditWidth.Text, out int w) && w > 0;
            bool hOk = int.TryParse(EditHeight.Text, out int h) && h > 0;
            if (!wOk || !hOk)
            {
                EditResult.Text = "";
                ResultsList.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<ConversionResult>();
                return;
            }
            EditResult.Text = $"{(double)w * h:F0} mm²";
            // Each valid edit redefines the base, so free-form mode has no fixed area to preserve.
            SetVirtualSize(w, h);
        }

        private void UpdateEditHeight()
        {
            if (!int.TryParse(EditWidth.Text, out int w) || w <= 0)
            {
                EditResult.Text = "";
                return;
            }
            // The service derives the matching side from _baseArea; a non-positive answer clears
            // the result line and leaves the height box unchanged.
            int newH = DuctConversionService.CalcOtherSide(_baseArea, w);
            if (newH <= 0)
            {
                EditResult.Text = "";
                return;
            }
            _suppressEditEvent = true;
            EditHeight.Text = newH.ToString();
            _suppressEditEvent = false;
            UpdateEditResult(w, newH);
        }

        private void UpdateEditWidth()
        {
            if (!int.TryParse(EditHeight.Text, out int h) || h <= 0)
            {
                EditResult.Text = "";
                return;
            }
            int newW = DuctConversionService.CalcOtherSide(_baseArea, h);
            if (newW <= 0)
            {
                EditResult.Text = "";
                return;
            }
            _suppressEditEvent = true;
            EditWidth.Text = newW.ToString();
            _suppressEditEvent = false;
            UpdateEditResult(newW, h);
        }

        private void UpdateEditResult(int w, int h)
        {
            double area = (double)w * h;
            // Percent change against the base; for example, a base of 320000 mm² and a new area of
            // 336000 mm² shows +5.0%.
            double change = (area - _baseArea) / _baseArea * 100.0;
            string sign = change >= 0 ? "+" : "";
            EditResult.Text = $"→ {area:F0} mm² ({sign}{change:F1}%)";
        }

        private void EditApply_Click(object sender, RoutedEventArgs e)
        {
            // Apply is ignored in free-form mode and for non-numeric or non-positive input.
            if (_ductId == null) return;
            if (!int.TryParse(EditWidth.Text, out int w) || w <= 0) return;
            if (!int.TryParse(EditHeight.Text, out int h) || h <= 0) return;
            ApplySize(w, h);
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (_ductId == null) return;
            // Each row's button has its ConversionResult as its DataContext.
            var result = ((FrameworkElement)sender).DataContext as ConversionResult;
            if (result == null) return;
            ApplySize(result.Width, result.Height);
        }

        private void ResultsList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_ductId == null) return;

            // A click anywhere in a row copies its width into the editor and derives the height,
            // without applying anything.
            var item = (e.OriginalSource as DependencyObject)?.FindParent<ListViewItem>();
            if (item == null) return;

            var result = item.Content as ConversionResult;
            if (result == null) return;

            _suppressEditEvent = true;
            EditWidth.Text = result.Width.ToString();
            _suppressEditEvent = false;
            UpdateEditHeight();
        }

        private void ApplySize(int width, int height)
        {
            // A WPF event handler cannot start a Revit transaction, so the request goes through
            // the external event, and DoApplySize runs later in Revit's API context.
            ApplySizeHandler.Request(this, width, height);
        }

        internal void DoApplySize(int width, int height)
        {
            // The duct may have been deleted between loading it and this call.
            var elem = _doc.GetElement(_ductId);
            if (elem == null)
            {
                Wpf.MessageBox.Show("风管已被删除。", "错误",
                    Wpf.MessageBoxButton.OK, Wpf.MessageBoxImage.Exclamation);
                return;
            }

            // Each side is set only when its parameter exists and is writable, and millimetres are
            // converted back to feet.
            using (var trans = new Transaction(_doc, "风管等截面转换"))
            {
                trans.Start();
                var wParam = elem.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                var hParam = elem.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                if (wParam != null && !wParam.IsReadOnly)
                    wParam.Set(width / 304.8);
                if (hParam != null && !hParam.IsReadOnly)
                    hParam.Set(height / 304.8);
                trans.Commit();
            }

            // Closing after the write also schedules the Idling unsubscribe.
            Close();
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // Clearing also empties Revit's selection, which needs API context, so it goes through
            // the external event.
            ClearHandler.Request(this);
        }

        private static bool IsRectangularDuct(Duct duct)
        {
            return duct.DuctType?.Shape == ConnectorProfileType.Rectangular;
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SettingsDialog(_currentSizes)
            {
                Owner = this
            };
            // Cancelling, or a dialog result with no sizes, keeps the current list.
            if (dlg.ShowDialog() == true && dlg.ResultSizes != null)
            {
                _currentSizes = dlg.ResultSizes;
                RefreshResults();
            }
        }
    }

    internal static class VisualTreeHelperEx
    {
        /// <summary>
        /// Walks up the visual tree and returns the nearest ancestor of type T, or null at the
        /// root; the child itself is never returned.
        /// </summary>
        public static T FindParent<T>(this DependencyObject child) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(child);
            while (parent != null && !(parent is T))
                parent = VisualTreeHelper.GetParent(parent);
            return parent as T;
        }
    }
}
