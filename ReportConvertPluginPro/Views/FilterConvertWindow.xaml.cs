/*
 * A Revit dialog that filters clash-check HTML reports in two stages. The user first picks
 * FilledRegions in the active view as exclusion areas, then picks one or more report files. Start
 * is enabled only once both selections are non-empty. On start, DoConvert rebuilds the work-area
 * evaluator from the stored element ids, parses each report, and keeps records whose A or B
 * element lies in the work area. It then drops records with either end inside an exclusion region,
 * writes a filtered report plus an optional abnormal report, shows a summary and closes. The
 * fields _workArea, _exclusionRegions and _reportFiles are the shared state, and choosing a new
 * work area clears the other two.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using ReportConvertPluginPro.Services;
using UIDocument = Autodesk.Revit.UI.UIDocument;

namespace ReportConvertPluginPro.Views
{
    /// <summary>
    /// 两级过滤转化窗口：先工作区域过滤，再排除区域过滤。
    /// </summary>
    public partial class FilterConvertWindow : Window
    {
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        private NamedWorkArea _workArea;           // 当前工作区域（可在本地窗口中重选）
        /// <summary>
        /// May be null; EditAreaBtn_Click refuses to open the work-area settings when either this
        /// or _modelPath is missing.
        /// </summary>
        private readonly SettingsStore _store;
        private readonly string _modelPath;

        /// <summary>
        /// Set to true only by the constructor's catch block, where the window object exists but
        /// its event wiring may be incomplete.
        /// </summary>
        public bool InitFailed { get; private set; }

        // ── 状态 ─────────────────────────────────────────────
        private List<FilledRegion> _exclusionRegions = new List<FilledRegion>();
        /// <summary>
        /// Stays null until a file dialog returns OK with at least one file; a cancelled dialog
        /// keeps the previous selection.
        /// </summary>
        private string[] _reportFiles;

        /// <summary>
        /// The null guards throw inside the try, so a null uidoc, document or workArea does not
        /// reach the caller: it ends in the catch, which sets InitFailed and shows an error box.
        /// </summary>
        public FilterConvertWindow(
            UIDocument uidoc,
            NamedWorkArea workArea,
            SettingsStore store,
            string modelPath)
        {
            try
            {
                InitializeComponent();

                _uidoc = uidoc ?? throw new ArgumentNullException(nameof(uidoc));
                // nameof on a member access gives only the last name, so the parameter name
                // reported here is "Document".
                _doc = uidoc.Document ?? throw new ArgumentNullException(nameof(uidoc.Document));
                _workArea = workArea ?? throw new ArgumentNullException(nameof(workArea));
                _store = store;
                _modelPath = modelPath;

                // 工作区域信息
                if (AreaText != null)
                    AreaText.Text = $"当前工作区域：{workArea.Name ?? "(未命名)"}（{SourceText(workArea.SourceType)}）";

                // 工作区域设定按钮
                if (EditAreaBtn != null) EditAreaBtn.Click += EditAreaBtn_Click;

                // 按钮事件
                PickExclusionBtn.Click += SafePickExclusion;
                // PickExclusionBtn and PickReportBtn are used without null checks, so if either is
                // missing the resulting NullReferenceException lands in the constructor's catch
                // like any other failure.
                PickReportBtn.Click += SafePickReport;
                if (CancelBtn != null)
                    CancelBtn.Click += (s, e) => { try { Close(); } catch { } };
                // With both selections still empty, the CheckReady call that follows leaves Start
                // disabled.
                if (StartBtn != null)
                    StartBtn.Click += SafeStart;

                // 初始就绪检查
                try { CheckReady(); } catch { }
            }
            catch (Exception ex)
            {
                // Everything wired before the failing step stays wired; nothing is rolled back.
                InitFailed = true;
                MessageBox.Show($"初始化过滤转化窗口失败：{ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ── 按钮事件的安全包装（捕获异常） ──────────────────────
        private void SafePickExclusion(object sender, RoutedEventArgs e)
        {
            // Each button handler goes through a wrapper like this, so an exception becomes a
            // message box instead of escaping the WPF event handler.
            try { PickExclusionBtn_Click(sender, e); }
            catch (Exception ex) { MessageBox.Show($"选择排除区域失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Opens the work-area settings window modally. Local state is reset only if that window
        /// reports a saved name and the model's active region name resolves to a named region. If
        /// the active name is empty or matches no region, the current work area, selections and
        /// labels stay unchanged and no message is shown.
        /// </summary>
        private void EditAreaBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_store == null || string.IsNullOrEmpty(_modelPath))
                {
                    MessageBox.Show("无法打开工作区域设定：配置未就绪。", "错误",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var appSettings = _store.Load();
                var settingsWindow = new WorkAreaSettingsWindow(_uidoc, _store, appSettings, _modelPath)
                {
                    Owner = this
                };
                Command.ShowAndWait(settingsWindow);
                if (settingsWindow.JustSavedName != null)
                {
                    var modelSettings = _store.GetOrCreateModel(appSettings, _modelPath);
                    var activeName = modelSettings.ActiveRegionName;
                    var newWorkArea = string.IsNullOrEmpty(activeName)
                        ? null
                        : modelSettings.NamedRegions?.FirstOrDefault(r => r.Name == activeName);

                    if (newWorkArea != null)
                    {
                        _workArea = newWorkArea;
                        // The previous exclusion and report picks are discarded together, so both
                        // steps have to be redone for the new area.
                        _exclusionRegions.Clear();
                        _reportFiles = null;

                        UpdateStep1UI();
                        ReportStatus.Text = "请选择碰撞报告（工作区域已更新，请重新选择）";
                        ReportListText.Text = "（未选择）";
                        // Step 2 stays disabled until new exclusion regions are picked, which is
                        // where PickExclusionBtn_Click re-enables it.
                        if (PickReportBtn != null) PickReportBtn.IsEnabled = false;
                        Step2Card.Opacity = 0.55;
                        // The exclusion list is now empty, so this disables Start. CheckReady
                        // never writes the "not ready" hint, which is why the hint is set
                        // explicitly on the next line.
                        CheckReady();
                        if (HintText != null) HintText.Text = "请先完成以上两步";

                        AreaText.Text = $"当前工作区域：{newWorkArea.Name ?? "(未命名)"}（{SourceText(newWorkArea.SourceType)}）";

                        MessageBox.Show("工作区域已更新，请重新选择排除区域和报告。",
                            "工作区域已更新", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开工作区域设定失败：{ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SafePickReport(object sender, RoutedEventArgs e)
        {
            try { PickReportBtn_Click(sender, e); }
            catch (Exception ex) { MessageBox.Show($"选择报告失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Start is disabled while DoConvert runs, so a second click cannot re-enter it. The
        /// finally block re-enables the button unconditionally, without consulting CheckReady.
        /// </summary>
        private void SafeStart(object sender, RoutedEventArgs e)
        {
            try
            {
                if (StartBtn != null) StartBtn.IsEnabled = false;
                DoConvert();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"执行过滤转化失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                try { if (StartBtn != null) StartBtn.IsEnabled = true; } catch { }
            }
        }

        /// <summary>
        /// Any value other than ViewRange or ScopeBox maps to the FilledRegion label, including
        /// values outside the enum.
        /// </summary>
        private string SourceText(WorkAreaSourceType t)
        {
            switch (t)
            {
                case WorkAreaSourceType.ViewRange:
                    return "当前视图范围";
                case WorkAreaSourceType.ScopeBox:
                    return "范围框 ScopeBox";
            }
            return "填充区域 FilledRegion";
        }

        // ── 第一步：选择排除区域 ──────────────────────────────
        private void PickExclusionBtn_Click(object sender, RoutedEventArgs e)
        {
            // Both fields are assigned non-null in a successful constructor, so this guard matters
            // only for a window whose construction failed part way.
            if (_doc == null || _uidoc == null)
            {
                MessageBox.Show("Revit 文档未就绪。", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_doc.ActiveView == null)
            {
                MessageBox.Show("当前没有激活的视图，无法选择填充区域。\n请先切换到有 FilledRegion 的平面视图。",
                    "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 预扫描：检查当前视图是否有 FilledRegion
            List<FilledRegion> availableRegions = new List<FilledRegion>();
            try
            {
                // The collector is limited to the active view. If it throws, the empty list
                // triggers the warning below rather than the picker.
                availableRegions = new FilteredElementCollector(_doc, _doc.ActiveView.Id)
                    .OfClass(typeof(FilledRegion))
                    .Cast<FilledRegion>()
                    .ToList();
            }
            catch { /* 前置校验失败时不阻断 */ }

            // GUARD: 当前视图没有可选的 FilledRegion
            if (availableRegions.Count == 0)
            {
                MessageBox.Show(
                    "当前视图中没有 FilledRegion。\n请切换到有填充区域的平面视图后重试。",
                    "无填充区域",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The window is hidden before PickObjects so the Revit canvas can be clicked. The
            // element filter restricts picks to FilledRegions.
            IList<Reference> refs;
            try
            {
                // 临时隐藏窗口，防止遮挡 Revit 画布无法选择
                Hide();
                // If the user cancels, the catch queues a Show and returns. The finally then runs
                // while IsVisible is still false, so it queues a second Show as well. Any other
                // exception also passes through the finally before it reaches SafePickExclusion.
                refs = _uidoc.Selection
                    .PickObjects(ObjectType.Element,
                        new FilledRegionFilter(),
                        "请选择需要排除的区域（FilledRegion）\n支持：点选 / 框选 / Ctrl加选 / Shift减选\n选完按 ESC 或 Finish 结束");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // 用户取消了选择：恢复窗口显示
                Dispatcher.BeginInvoke(new Action(() => { Show(); }));
                return;
            }
            finally
            {
                // 确保窗口恢复显示（无论是用户选完、取消还是报错）
                if (!IsVisible)
                    Dispatcher.BeginInvoke(new Action(() => { Show(); }));
            }

            // GUARD: 未选择任何区域
            if (refs == null || refs.Count == 0)
            {
                MessageBox.Show("未选择任何填充区域。",
                    "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // References that do not resolve to a FilledRegion are skipped, so the count can end
            // up smaller than refs.Count.
            _exclusionRegions = new List<FilledRegion>();
            foreach (var r in refs)
            {
                if (_doc.GetElement(r.ElementId) is FilledRegion fr)
                    _exclusionRegions.Add(fr);
            }

            // A successful pick enables step 2 and dims nothing; CheckReady then enables Start
            // only if report files were already chosen earlier.
            UpdateStep1UI();
            Step2Card.Opacity = 1.0;
            PickReportBtn.IsEnabled = true;
            ReportStatus.Text = "请选择碰撞报告（可多选）";

            CheckReady();
        }

        /// <summary>
        /// Shows at most 8 element ids. With 11 regions, for example, it lists 8 ids and appends
        /// "(共 11 个，省略 3 个)". An id that is zero or below, or that throws when read, is shown as
        /// "条目 n" with its 1-based position instead.
        /// </summary>
        private void UpdateStep1UI()
        {
            if (ExclusionStatus == null || ExclusionListText == null) return;
            int cnt = _exclusionRegions?.Count ?? 0;
            ExclusionStatus.Text = $"已选择 {cnt} 个排除区域。\n" +
                                   "这些区域内的构件（完全落在里面）将从工作区域结果中剔除。";

            var ids = new List<string>();
            if (_exclusionRegions != null)
            {
                // Bounded by both 8 and cnt, so a list with fewer entries is never over-indexed.
                for (int i = 0; i < Math.Min(8, cnt); i++)
                {
                    int id = 0;
                    try { id = _exclusionRegions[i]?.Id?.IntegerValue ?? 0; } catch { }
                    ids.Add(id > 0 ? $"ID {id}" : $"条目 {i + 1}");
                }
            }
            string listText = ids.Count > 0 ? string.Join("、", ids) : "（未选择）";
            if (cnt > 8) listText += $"（共 {cnt} 个，省略 {cnt - 8} 个）";
            ExclusionListText.Text = listText;
        }

        // ── 第二步：选择报告 ──────────────────────────────────
        private void PickReportBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Uses the Windows Forms file dialog. Multiselect lets several reports be queued
                // at once, and RestoreDirectory returns the process working directory to where it
                // was after the dialog closes.
                using (var dlg = new System.Windows.Forms.OpenFileDialog())
                {
                    dlg.Title = "选择 Revit 碰撞检查报告（可多选）";
                    dlg.Filter = "HTML 文件|*.html|所有文件|*.*";
                    dlg.Multiselect = true;
                    dlg.RestoreDirectory = true;

                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK && dlg.FileNames.Length > 0)
                    {
                        _reportFiles = dlg.FileNames;
                        UpdateStep2UI();
                    }
                }

                // Runs even when the dialog is cancelled, so Start reflects the unchanged
                // selection.
                try { CheckReady(); } catch { }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"选择报告失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Lists at most 6 file names, one per line. With 9 files, for example, it shows 6 names
        /// and then a line noting that 9 were chosen and 3 are omitted.
        /// </summary>
        private void UpdateStep2UI()
        {
            if (ReportStatus == null || ReportListText == null) return;
            if (_reportFiles == null || _reportFiles.Length == 0)
            {
                ReportStatus.Text = "尚未选择报告";
                ReportListText.Text = "（未选择）";
            }
            else
            {
                ReportStatus.Text = $"已选择 {_reportFiles.Length} 份报告";
                var names = new List<string>();
                for (int i = 0; i < Math.Min(6, _reportFiles.Length); i++)
                    names.Add(Path.GetFileName(_reportFiles[i]));
                var txt = string.Join("\n", names);
                if (_reportFiles.Length > 6)
                    txt += $"\n（...共 {_reportFiles.Length} 份，省略 {_reportFiles.Length - 6} 份）";
                ReportListText.Text = txt;
            }
        }

        // ── 就绪检查 ──────────────────────────────────────────
        private void CheckReady()
        {
            // Start is enabled exactly when there is at least one exclusion region and at least
            // one report file. The hint is updated only in the ready case, so otherwise the
            // previous hint text stays.
            if (StartBtn == null) return;
            StartBtn.IsEnabled =
                (_exclusionRegions?.Count ?? 0) > 0 &&
                _reportFiles != null && _reportFiles.Length > 0;

            if (HintText != null && StartBtn.IsEnabled)
                HintText.Text = "就绪，点击「开始转化」执行两级过滤";
        }

        // ── 构建工作区域评估器 ────────────────────────────────
        private WorkAreaEvaluator BuildWorkAreaEvaluator()
        {
            // Resolves the stored ids against the current document on every call, so deleted or
            // retyped elements show up here. It returns null when an id is absent, an element is
            // gone or has the wrong type, any lookup throws, or the source type matches no case.
            if (_doc == null || _workArea == null) return null;
            try
            {
                switch (_workArea.SourceType)
                {
                    case WorkAreaSourceType.ViewRange:
                        if (!_workArea.ViewId.HasValue) return null;
                        View view;
                        try { view = _doc.GetElement(new ElementId(_workArea.ViewId.Value)) as View; }
                        catch { view = null; }
                        if (view == null) return null;
                        return WorkAreaEvaluator.FromViewRange(_doc, view);

                    case WorkAreaSourceType.ScopeBox:
                        if (!_workArea.ScopeBoxId.HasValue) return null;
                        Element sb;
                        try { sb = _doc.GetElement(new ElementId(_workArea.ScopeBoxId.Value)); }
                        catch { sb = null; }
                        if (sb == null) return null;
                        return WorkAreaEvaluator.FromScopeBox(_doc, sb);

                    // Ids that no longer resolve to a FilledRegion are skipped silently. Null is
                    // returned only when none of them survive, so a partly deleted region set
                    // still yields an evaluator built from the remainder.
                    case WorkAreaSourceType.FilledRegion:
                        var regions = new List<FilledRegion>();
                        if (_workArea.FilledRegionIds != null)
                        {
                            foreach (int id in _workArea.FilledRegionIds)
                            {
                                FilledRegion fr;
                                try { fr = _doc.GetElement(new ElementId(id)) as FilledRegion; }
                                catch { fr = null; }
                                if (fr != null) regions.Add(fr);
                            }
                        }
                        if (regions.Count == 0) return null;
                        return WorkAreaEvaluator.FromFilledRegions(_doc, regions);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Forwards to SafeStart; the constructor subscribes SafeStart directly, not this method.
        /// </summary>
        private void StartBtn_Click(object sender, RoutedEventArgs e)
        {
            SafeStart(sender, e);
        }

        private void DoConvert()
        {
            if (_doc == null)
            {
                MessageBox.Show("Revit 文档未就绪。", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 第一级：工作区域评估器（每次进入动态解析，处理模型变化）
            var workAreaEval = BuildWorkAreaEvaluator();
            // A null evaluator or a failed Validate stops the run before any report is read, and
            // no summary is shown.
            if (workAreaEval == null || !workAreaEval.Validate())
            {
                string areaName = _workArea != null ? _workArea.Name : "";
                MessageBox.Show($"工作区域「{areaName}」已失效（部分元素被删除），\n请重新设置工作区域。",
                    "工作区域失效", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 第二级：排除区域评估器
            ExclusionEvaluator exclusionEval = null;
            try
            {
                // RegionCount is what the summary labels as merged polygons. A count of 0 means
                // none of the picked regions could be read, and the run stops here.
                exclusionEval = new ExclusionEvaluator(_doc, _exclusionRegions ?? new List<FilledRegion>());
            }
            catch (Exception ex)
            {
                MessageBox.Show($"初始化排除区域失败：{ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (exclusionEval == null || exclusionEval.RegionCount == 0)
            {
                MessageBox.Show("没有能成功读取的排除区域，请重新选择。",
                    "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var converter = new ReportConverter();
            var results = new List<ConvertResult>();
            int success = 0, totalOriginal = 0, totalWorkArea = 0, totalFinal = 0, totalNotFound = 0;
            var allCollisionRecords = new List<CollisionRecord>();

            // A null _reportFiles yields an empty loop, which leads straight to an all-zero
            // summary. Start's readiness check normally prevents that case.
            foreach (var reportFile in (_reportFiles ?? new string[0]))
            {
                try
                {
                    // 1. 解析碰撞报告
                    var original = converter.Parse(reportFile);
                    int originalCount = original?.Count ?? 0;

                    if (originalCount == 0)
                    {
                        results.Add(new ConvertResult { SourceFile = reportFile, Success = false, Error = "解析 0 条碰撞记录" });
                        continue;
                    }
                    // Records are gathered before any filtering, so the ID collision check at the
                    // end covers every parsed record, including those of files that later fail.
                    allCollisionRecords.AddRange(original);

                    // For a column that is not the host document, one linked document is looked up
                    // from the first non-empty model name in that column. TryGetLinkDoc's return
                    // value is ignored, so the link document and transform can stay null.
                    bool isAHost = WorkAreaEvaluator.IsColumnHost(original, isColumnA: true);
                    bool isBHost = WorkAreaEvaluator.IsColumnHost(original, isColumnA: false);

                    Document linkDocA = null, linkDocB = null;
                    Transform linkTransA = null, linkTransB = null;
                    string firstModelA = original.FirstOrDefault(r => r != null && !string.IsNullOrEmpty(r.ModelA))?.ModelA;
                    string firstModelB = original.FirstOrDefault(r => r != null && !string.IsNullOrEmpty(r.ModelB))?.ModelB;
                    if (!isAHost)
                        WorkAreaEvaluator.TryGetLinkDoc(_doc, firstModelA, out linkDocA, out linkTransA);
                    if (!isBHost)
                        WorkAreaEvaluator.TryGetLinkDoc(_doc, firstModelB, out linkDocB, out linkTransB);

                    // 2. 收集碰撞记录里的所有唯一元素 ID
                    var idsA = new HashSet<int>();
                    var idsB = new HashSet<int>();
                    foreach (var rec in original)
                    {
                        if (rec != null && rec.ElementIdA.HasValue && rec.ElementIdA.Value > 0)
                            idsA.Add(rec.ElementIdA.Value);
                        if (rec != null && rec.ElementIdB.HasValue && rec.ElementIdB.Value > 0)
                            idsB.Add(rec.ElementIdB.Value);
                    }

                    // 3. 批量评估（A、B 两端分别评估）
                    HashSet<int> notFoundA, notFoundB;
                    HashSet<int> columnGoodIdsA, columnGoodIdsB;
                    try
                    {
                        // Host columns are evaluated with null document and transform; linked
                        // columns pass the link and its transform. Either call throwing marks the
                        // whole file as failed.
                        columnGoodIdsA = workAreaEval.EvaluateColumnIds(idsA, isAHost ? null : linkDocA, isAHost ? null : linkTransA, out notFoundA);
                        columnGoodIdsB = workAreaEval.EvaluateColumnIds(idsB, isBHost ? null : linkDocB, isBHost ? null : linkTransB, out notFoundB);
                    }
                    catch (Exception ex)
                    {
                        results.Add(new ConvertResult { SourceFile = reportFile, Success = false, Error = $"评估工作区域失败：{ex.Message}" });
                        continue;
                    }

                    // 合并：collect all ids from both sides
                    var allIds = new HashSet<int>(idsA);
                    allIds.UnionWith(idsB);

                    // 排除区域评估（full containment）
                    HashSet<int> inExclusion;
                    int notFound;
                    try
                    {
                        inExclusion = exclusionEval.EvaluateExcluded(allIds, out notFound);
                    }
                    catch (Exception ex)
                    {
                        results.Add(new ConvertResult { SourceFile = reportFile, Success = false, Error = $"评估排除区域失败：{ex.Message}" });
                        continue;
                    }

                    // Adds the larger of the two counts rather than their sum. For example, if
                    // notFoundA has 3, notFoundB has 2 and notFound is 4, this adds 5. This
                    // happens before the empty-result check, so skipped files still contribute.
                    totalNotFound += Math.Max(notFoundA.Count + notFoundB.Count, notFound);

                    // 4. 执行过滤
                    // 4-1: 任一端通过工作区域判定则保留；否则两端均未找到的记为异常
                    var afterWa = new List<CollisionRecord>();
                    var abnormalRecords = new List<CollisionRecord>();
                    foreach (var rec in original)
                    {
                        bool aHit = rec != null && rec.ElementIdA.HasValue && columnGoodIdsA.Contains(rec.ElementIdA.Value);
                        bool bHit = rec != null && rec.ElementIdB.HasValue && columnGoodIdsB.Contains(rec.ElementIdB.Value);
                        bool aMissing = rec != null && rec.ElementIdA.HasValue && notFoundA.Contains(rec.ElementIdA.Value);
                        bool bMissing = rec != null && rec.ElementIdB.HasValue && notFoundB.Contains(rec.ElementIdB.Value);

                        // A record is kept when either end passes the column check. If neither
                        // passes and both ends are missing from their document, it goes to the
                        // abnormal list instead. All other records, including null ones, are dropped and
                        // counted nowhere.
                        if (aHit || bHit)
                            afterWa.Add(rec);
                        else if (aMissing && bMissing)
                            abnormalRecords.Add(rec);  // 未通过判定且两端均未找到 → 异常（不进主列表）
                    }
                    // Captured before the exclusion pass, to report how many records survived the
                    // work-area stage.
                    int afterWaCount = afterWa.Count;
                    var finalRecords = new List<CollisionRecord>();
                    // A surviving record is dropped when either end's id is in the exclusion set,
                    // even if the other end is outside.
                    foreach (var rec in afterWa)
                    {
                        bool aInExcl = rec != null && rec.ElementIdA.HasValue && inExclusion.Contains(rec.ElementIdA.Value);
                        bool bInExcl = rec != null && rec.ElementIdB.HasValue && inExclusion.Contains(rec.ElementIdB.Value);
                        if (!aInExcl && !bInExcl)
                            finalRecords.Add(rec);
                    }

                    // 4-2: 单独为异常记录生成异常报告
                    bool abnormalWritten = false;
                    if (abnormalRecords.Count > 0)
                    {
                        try
                        {
                            string dir = Path.GetDirectoryName(reportFile);
                            string baseName = Path.GetFileNameWithoutExtension(reportFile);
                            // The abnormal report is written beside the source file as
                            // "<name>_异常.html". An exception here is swallowed, leaving
                            // abnormalWritten false.
                            string abnormalPath = Path.Combine(dir, $"{baseName}_异常.html");
                            var abnormalConverter = new ReportConverter();
                            var abnormalResult = abnormalConverter.ConvertFromRecords(abnormalPath, abnormalRecords, abnormalRecords.Count);
                            // A failed write is listed among the failed files in the summary.
                            abnormalWritten = abnormalResult.Success;
                            if (!abnormalWritten) results.Add(abnormalResult);
                        }
                        catch { /* 异常报告生成失败不影响主流程 */ }
                    }

                    // Files with nothing left add no ConvertResult, so they appear in neither the
                    // failed list nor the per-file details, and their counts are left out of the
                    // totals.
                    if (finalRecords.Count == 0)
                    {
                        // 主报告无记录，但可能异常记录有 → 给出提示
                        if (abnormalWritten)
                        {
                            try
                            {
                                MessageBox.Show(
                                    $"{Path.GetFileName(reportFile)}：主报告无记录，但已生成异常报告。",
                                    "提示",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                            }
                            catch { /* 静默 */ }
                        }
                        else
                        {
                            try
                            {
                                MessageBox.Show(
                                    $"{Path.GetFileName(reportFile)}：两级过滤后无碰撞记录，\n跳过该文件。",
                                    "无结果",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                            }
                            catch { /* 静默 */ }
                        }
                        continue;
                    }

                    // 5. 输出
                    ConvertResult result;
                    try
                    {
                        // Receives the three stage counts plus the same not-found figure that was
                        // added to totalNotFound.
                        result = converter.ConvertWithFilter(
                            reportFile,
                            finalRecords,
                            ConvertMode.WorkAreaExclusion,
                            originalCount,
                            afterWaCount,
                            finalRecords.Count,
                            Math.Max(notFoundA.Count + notFoundB.Count, notFound));
                    }
                    catch (Exception ex)
                    {
                        result = new ConvertResult { SourceFile = reportFile, Success = false, Error = $"写入输出文件失败：{ex.Message}" };
                    }

                    // Only successful outputs add to the totals and the success count, which the
                    // summary shows as the file count.
                    if (result != null && result.Success)
                    {
                        results.Add(result);
                        success++;
                        totalOriginal += originalCount;
                        totalWorkArea += afterWaCount;
                        totalFinal += finalRecords.Count;
                    }
                    else if (result != null)
                    {
                        results.Add(result);
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure while processing a file is recorded against that file, and
                    // the loop moves on to the next report.
                    results.Add(new ConvertResult { SourceFile = reportFile, Success = false, Error = ex.Message });
                }
            }

            // ── ID 碰撞检测（报告解析后）───────────────────────────────
            var idCollisionWarnings = WorkAreaEvaluator.CheckIdCollisions(_doc, allCollisionRecords);

            try
            {
                // If the summary throws, the exception is swallowed and the window stays open,
                // because Close is the summary's last step.
                ShowSummary(results, success, totalOriginal, totalWorkArea, totalFinal, totalNotFound, exclusionEval.RegionCount, idCollisionWarnings);
            }
            catch { /* 摘要显示失败不阻断 */ }
        }

        /// <summary>
        /// fileCount is the number of successful outputs, not the number of selected files. Failed
        /// entries include abnormal-report write failures, so one source file can appear twice in
        /// that list.
        /// </summary>
        private void ShowSummary(
            List<ConvertResult> results,
            int fileCount,
            int totalOriginal,
            int totalWorkArea,
            int totalFinal,
            int totalNotFound,
            int exclusionCount,
            List<string> collisionWarnings = null)
        {
            var lines = new List<string>();
            lines.Add($"报告转化完成！");
            lines.Add($"文件数：{fileCount}");
            lines.Add($"排除区域：{exclusionCount} 个合并多边形");
            lines.Add($"原始碰撞：{totalOriginal} 条");
            lines.Add($"→ 工作区域后：{totalWorkArea} 条");
            lines.Add($"→ 排除区域后：{totalFinal} 条");
            if (totalNotFound > 0)
                lines.Add($"ID 未在当前文档找到：{totalNotFound} 条（链接模型构件，已过滤）");

            // ID 碰撞警告
            if (collisionWarnings != null && collisionWarnings.Count > 0)
            {
                lines.Add($"");
                lines.Add($"⚠ 发现 {collisionWarnings.Count} 个疑似 ID 碰撞，请注意核查：");
                // At most 20 warnings are listed, followed by a line giving the total when more
                // exist.
                foreach (var w in collisionWarnings.Take(20))
                    lines.Add($"  · {w}");
                if (collisionWarnings.Count > 20)
                    lines.Add($"  ...（共 {collisionWarnings.Count} 条）");
            }

            var failed = results.Where(r => !r.Success).ToList();
            if (failed.Count > 0)
            {
                lines.Add($"");
                lines.Add($"失败的文件：");
                foreach (var f in failed)
                    lines.Add($"  {Path.GetFileName(f.SourceFile)}：{f.Error ?? "未知错误"}");
            }

            lines.Add($"");
            lines.Add($"各文件明细：");
            foreach (var r in results.Where(r => r.Success))
            {
                lines.Add($"  · {Path.GetFileName(r.SourceFile)}" +
                    $"：原始 {r.OriginalCount}" +
                    $" → 工作区域 {r.AfterWorkArea}" +
                    $" → 排除后 {r.AfterExclusion}" +
                    $" → {Path.GetFileName(r.OutputFile)}");
            }

            MessageBox.Show(
                string.Join("\n", lines),
                "报告过滤转化完成",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // The window closes only after the summary box is dismissed.
            Close();
        }
    }
}
