/*
 * A WPF dialog hosted in Revit that lets the user define a named work area from one of three
 * sources: the active view, a scope box, or a set of filled regions. The user can store it in the
 * model's settings and mark it active, load a saved one back for editing, or delete one. The
 * pending source type and element ids live in private fields, and the radio buttons, the Select
 * button and the saved-area combo box all write them. UpdateDescription re-reads those fields
 * against the document to show what they point at. Save checks that the ids still resolve,
 * replaces any entry with the same name, sets ActiveRegionName, persists through the settings
 * store, then closes with DialogResult true and JustSavedName set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ReportConvertPluginPro.Services;
using System.Windows;
using System.Windows.Controls;

namespace ReportConvertPluginPro.Views
{
    public partial class WorkAreaSettingsWindow : Window
    {
        private readonly UIDocument _uidoc;
        /// <summary>
        /// _doc is null when uidoc is null; the handlers then return early or warn, so the window
        /// can still open without a document.
        /// </summary>
        private readonly Document _doc;
        private readonly SettingsStore _store;
        private readonly AppSettings _settings;
        private readonly string _modelPath;

        /// <summary>
        /// The per-model entry obtained from the store; Save and Delete change its NamedRegions and
        /// ActiveRegionName in place and then call _store.Save with _settings.
        /// </summary>
        private ModelSettings _modelSettings;

        // 当前正在编辑/选择的来源参数（尚未保存）
        private WorkAreaSourceType _sourceType = WorkAreaSourceType.ViewRange;
        /// <summary>
        /// Only the id field matching _sourceType matters at a time, and Save copies just that one
        /// into the stored region; ids are kept as plain ints and rebuilt into ElementId for each
        /// lookup.
        /// </summary>
        private int? _viewId;
        private int? _scopeBoxId;
        private List<int> _filledRegionIds = new List<int>();
        private string _scopeBoxName;

        // 加载已保存区域时同步单选框，避免触发来源切换清空已加载的参数
        private bool _loadingSaved;

        /// <summary>保存成功后的区域名称（调用方从弹窗返回值拿这个）。</summary>
        public string JustSavedName { get; private set; }

        public WorkAreaSettingsWindow(UIDocument uidoc, SettingsStore store, AppSettings settings, string modelPath)
        {
            InitializeComponent();

            _uidoc = uidoc;
            _doc = uidoc?.Document;
            _store = store;
            _settings = settings;
            _modelPath = modelPath;
            // Without a store or settings object the window edits a fresh ModelSettings that is
            // never persisted, because Save refuses and Delete skips saving when _store is null.
            _modelSettings = (_store != null && _settings != null) ? _store.GetOrCreateModel(_settings, _modelPath) : new ModelSettings();

            // 默认使用当前激活视图
            if (_doc != null && _doc.ActiveView != null)
                _viewId = _doc.ActiveView.Id.IntegerValue;

            // The list and description are filled before any handler is attached, so resetting
            // SelectedIndex here and the radio states set by InitializeComponent trigger no
            // selection or source handling.
            LoadSavedList();
            UpdateDescription();

            SelectBtn.Click += SelectBtn_Click;
            SaveBtn.Click += SaveBtn_Click;
            CancelBtn.Click += (s, e) =>
            {
                // Setting DialogResult throws when the window was opened with Show instead of
                // ShowDialog; the empty catch lets Close run either way.
                try { DialogResult = false; } catch { }
                Close();
            };
            DeleteBtn.Click += DeleteBtn_Click;
            SavedCombo.SelectionChanged += SavedCombo_SelectionChanged;

            // Only Checked is handled: turning on one option in the radio group raises Checked on
            // it, and the option being turned off needs no handling.
            OptView.Checked += Source_Checked;
            OptScope.Checked += Source_Checked;
            OptFilled.Checked += Source_Checked;
        }

        // 加载已保存列表
        private void LoadSavedList()
        {
            var names = new List<string>();
            // Index 0 is a placeholder prompt, so real entries start at index 1; the selection and
            // delete handlers treat index 0 or below as no selection.
            names.Add("（选择已保存的区域加载）");
            if (_modelSettings != null && _modelSettings.NamedRegions != null)
            {
                foreach (var r in _modelSettings.NamedRegions)
                    names.Add(r.Name);
            }
            SavedCombo.ItemsSource = names;
            SavedCombo.SelectedIndex = 0;
        }

        // 从已保存列表选一个：只加载参数到编辑区，不关闭窗口、不保存
        private void SavedCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_modelSettings == null || _modelSettings.NamedRegions == null) return;
            // LoadSavedList resets to the placeholder after every rebuild, and this check keeps
            // such a reset from loading anything.
            if (SavedCombo == null || SavedCombo.SelectedIndex <= 0) return;
            if (SavedCombo.SelectedValue == null) return;

            var name = SavedCombo.SelectedValue.ToString();
            // Lookup is by name and takes the first match; Save removes a same-named entry before
            // adding, so names saved through this window stay unique.
            var target = _modelSettings.NamedRegions.FirstOrDefault(r => r.Name == name);
            if (target == null) return;

            _sourceType = target.SourceType;
            _viewId = target.ViewId;
            _scopeBoxId = target.ScopeBoxId;
            // A copy is taken so later picks replace this list without touching the stored
            // region's own list; a null stored list becomes empty.
            _filledRegionIds = new List<int>(target.FilledRegionIds ?? new List<int>());

            // 更新单选框状态
            _loadingSaved = true;
            try
            {
                OptView.IsChecked = (_sourceType == WorkAreaSourceType.ViewRange);
                OptScope.IsChecked = (_sourceType == WorkAreaSourceType.ScopeBox);
                OptFilled.IsChecked = (_sourceType == WorkAreaSourceType.FilledRegion);
            }
            finally
            {
                _loadingSaved = false;
            }

            // Filling the name box means an immediate Save overwrites this same entry rather than
            // creating a new one.
            if (NameBox != null) NameBox.Text = target.Name;
            UpdateDescription();
        }

        private void Source_Checked(object sender, RoutedEventArgs e)
        {
            if (_loadingSaved) return;
            if (_doc == null || OptView == null || OptScope == null || OptFilled == null) return;

            if (OptView.IsChecked == true)
                _sourceType = WorkAreaSourceType.ViewRange;
            else if (OptScope.IsChecked == true)
                _sourceType = WorkAreaSourceType.ScopeBox;
            else
                _sourceType = WorkAreaSourceType.FilledRegion;

            // 切换来源时清空旧选择
            _viewId = null;
            // Ids from the previous source are dropped so that a stale id of another kind is never
            // saved. For example, switching from ScopeBox to ViewRange leaves _scopeBoxId null and
            // points _viewId at the active view.
            _scopeBoxId = null;
            _filledRegionIds = new List<int>();
            _scopeBoxName = null;

            // 按需从当前文档重新拉取（不依赖用户必须先点选择按钮）
            if (_sourceType == WorkAreaSourceType.ViewRange && _doc.ActiveView != null)
                _viewId = _doc.ActiveView.Id.IntegerValue;
            // ScopeBox / FilledRegion 留给用户点「选择范围」按钮触发选择器

            UpdateDescription();
        }

        /// <summary>
        /// Rebuilds the text from the current fields and resolves each id against the document, so
        /// a deleted element shows a deleted marker instead of an old name; any exception from the
        /// lookups is shown in the same text block.
        /// </summary>
        private void UpdateDescription()
        {
            if (_doc == null || RangeDescription == null) return;

            try
            {
                switch (_sourceType)
                {
                    case WorkAreaSourceType.ViewRange:
                        if (_viewId.HasValue)
                        {
                            var v = _doc.GetElement(new ElementId(_viewId.Value)) as View;
                            var viewName = v != null ? v.Name : "（视图已删除）";
                            // For a deleted view the text is the deleted-view marker followed by
                            // the needs-reselect note, with no ID line; a live view gets its name
                            // and then its ID on a second line.
                            RangeDescription.Text = "使用视图：" + viewName + (v != null ? $"\nID: {_viewId.Value}" : "（失效，需重选）");
                        }
                        else
                        {
                            RangeDescription.Text = "点击「选择范围」使用当前激活视图";
                        }
                        break;

                    case WorkAreaSourceType.ScopeBox:
                        if (_scopeBoxId.HasValue)
                        {
                            var sb = ScopeBoxSelector.GetById(_doc, _scopeBoxId.Value);
                            var sbName = sb != null ? sb.Name : "（范围框已删除）";
                            RangeDescription.Text = $"使用范围框：{sbName}\nID: {_scopeBoxId.Value}";
                        }
                        else
                        {
                            RangeDescription.Text = "点击「选择范围」从列表挑选一个 ScopeBox";
                        }
                        break;

                    case WorkAreaSourceType.FilledRegion:
                        if (_filledRegionIds.Count > 0)
                        {
                            // 统计仍存在的填充区域数量
                            int valid = 0;
                            // Each id is checked on its own, so if three regions were picked and
                            // one was later deleted, the text reports 3 selected and 2 valid.
                            foreach (var id in _filledRegionIds)
                            {
                                var el = _doc.GetElement(new ElementId(id)) as FilledRegion;
                                if (el != null) valid++;
                            }
                            RangeDescription.Text =
                                $"已选 {_filledRegionIds.Count} 个填充区域" +
                                $"（有效 {valid} 个）\n" +
                                $"Z 方向不限（只判定 XY 投影）";
                        }
                        else
                        {
                            RangeDescription.Text = "点击「选择范围」在当前视图内框选/点选填充区域（FilledRegion）\n\n注意：若当前视图没有 FilledRegion，会被提示，请先切换到有填充区域的平面视图";
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                RangeDescription.Text = "描述更新失败：" + ex.Message;
            }
        }

        // 选择范围：ScopeBox 用列表子窗口挑选；FilledRegion 用 ISelectionFilter 限定类型
        private void SelectBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null || _uidoc == null)
            {
                MessageBox.Show("Revit 文档未就绪。", "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                switch (_sourceType)
                {
                    case WorkAreaSourceType.ViewRange:
                        // 当前视图：直接落地
                        if (_doc.ActiveView == null)
                        {
                            MessageBox.Show("当前没有激活的视图。", "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        // ViewRange needs no picker: the active view is taken as it is and
                        // confirmed in a message box.
                        _viewId = _doc.ActiveView.Id.IntegerValue;
                        UpdateDescription();
                        MessageBox.Show("已使用当前视图：" + _doc.ActiveView.Name, "完成", MessageBoxButton.OK, MessageBoxImage.Information);
                        break;

                    case WorkAreaSourceType.ScopeBox:
                        // 扫描当前文档所有 ScopeBox 并弹下拉选择
                        var boxes = ScopeBoxSelector.GetAll(_doc);
                        // The scope box list is checked for emptiness first, so
                        // ScopeBoxPickerWindow is never opened with nothing to choose.
                        if (boxes.Count == 0)
                        {
                            MessageBox.Show("当前模型中没有找到任何 ScopeBox。", "无范围框", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        var dlg = new ScopeBoxPickerWindow(boxes);
                        dlg.Owner = this;
                        // The id is taken only when the dialog returns true and has a selection;
                        // cancelling keeps the previously chosen scope box.
                        if (dlg.ShowDialog() == true && dlg.SelectedId.HasValue)
                        {
                            _scopeBoxId = dlg.SelectedId.Value;
                            _scopeBoxName = dlg.SelectedName;
                            UpdateDescription();
                        }
                        break;

                    case WorkAreaSourceType.FilledRegion:
                        // 检查当前视图是否有 FilledRegion（没有则无法挑选，提前提示）
                        if (_doc.ActiveView == null)
                        {
                            MessageBox.Show("当前没有激活的视图，无法选择填充区域。\n请先切换到有 FilledRegion 的平面视图。", "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        // The collector is limited to elements in the active view, so picking is
                        // not started when that view has no filled region to click.
                        var fils = new FilteredElementCollector(_doc, _doc.ActiveView.Id)
                            .OfClass(typeof(FilledRegion))
                            .Cast<FilledRegion>()
                            .ToList();
                        if (fils.Count == 0)
                        {
                            MessageBox.Show("当前视图中没有 FilledRegion。\n请切换到有填充区域的平面视图后重试。", "无填充区域", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        IList<Reference> refs;
                        try
                        {
                            try
                            {
                                // 关键：隐藏自己让出前台，交给 Revit 主窗口接受选择
                                // Revit PickObjects 是一次调用，阻塞到完成
                                Hide();

                                // ObjectType.Element 允许用户选择任意元素（墙/文字/填充区均可），但只有 FilledRegion 被接受（ISelectionFilter 精准拦截）
                                refs = _uidoc.Selection.PickObjects(ObjectType.Element,
                                    new FilledRegionFilter(),
                                    "请选择填充区域（FilledRegion）\n支持：点选 / 框选 / Ctrl加选 / Shift减选\n选完按 ESC 或 Finish 结束");
                            }
                            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                            {
                                // 用户按 ESC：恢复窗口后直接返回
                                Dispatcher.BeginInvoke(new Action(() => Show()));
                                // Cancelling leaves the earlier _filledRegionIds unchanged; Show
                                // is queued through the Dispatcher rather than called directly.
                                return;
                            }
                        }
                        finally
                        {
                            // 无论成功/取消/异常，都回到可见状态
                            if (!IsVisible)
                                Dispatcher.BeginInvoke(new Action(() => Show()));
                        }

                        // A null or empty result leaves the previous list in place and only
                        // informs the user.
                        if (refs == null || refs.Count == 0)
                        {
                            MessageBox.Show("未选择任何填充区域。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }

                        // A new pick replaces the previous list entirely; it is not merged with
                        // it.
                        _filledRegionIds = new List<int>();
                        foreach (var r in refs)
                            _filledRegionIds.Add(r.ElementId.IntegerValue);
                        UpdateDescription();
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("选择范围失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 保存：写入 ModelSettings.NamedRegions 并把当前区域保存为激活区域
        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_doc == null || _store == null)
                {
                    MessageBox.Show("文档或配置未就绪。", "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                string rawName;
                if (NameBox == null) rawName = ""; else rawName = NameBox.Text ?? "";
                // Trimming means a name made only of spaces counts as empty, and leading or
                // trailing spaces never become part of the stored name.
                string name = rawName.Trim();
                if (string.IsNullOrEmpty(name))
                {
                    MessageBox.Show("请填写区域名称。", "名称为空", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // 校验当前来源是否仍然有效
                bool valid = false;
                // Validity is checked at save time because the ids may point at elements deleted
                // since they were chosen.
                switch (_sourceType)
                {
                    case WorkAreaSourceType.ViewRange:
                        valid = _viewId.HasValue && (_doc.GetElement(new ElementId(_viewId.Value)) as View) != null;
                        break;
                    case WorkAreaSourceType.ScopeBox:
                        valid = _scopeBoxId.HasValue && ScopeBoxSelector.GetById(_doc, _scopeBoxId.Value) != null;
                        break;
                    case WorkAreaSourceType.FilledRegion:
                        // For filled regions one surviving element is enough. With ids 101 and 102
                        // where 102 was deleted, kept is 1 and the save goes ahead, storing both
                        // ids.
                        int kept = 0;
                        foreach (var id in _filledRegionIds)
                            if (_doc.GetElement(new ElementId(id)) is FilledRegion) kept++;
                        valid = kept > 0;
                        break;
                }
                if (!valid)
                {
                    MessageBox.Show("当前选择的范围无效（元素可能已删除），请重新选择。", "范围无效", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Only the id field for the current source type is stored and the other two are
                // null or empty, so a loaded region never carries leftovers from another type.
                var newRegion = new NamedWorkArea
                {
                    Name = name,
                    SourceType = _sourceType,
                    ViewId = (_sourceType == WorkAreaSourceType.ViewRange) ? _viewId : (int?)null,
                    ScopeBoxId = (_sourceType == WorkAreaSourceType.ScopeBox) ? _scopeBoxId : (int?)null,
                    FilledRegionIds = (_sourceType == WorkAreaSourceType.FilledRegion)
                        ? new List<int>(_filledRegionIds)
                        : new List<int>()
                };

                // 已有同名则覆盖
                if (_modelSettings.NamedRegions == null) _modelSettings.NamedRegions = new List<NamedWorkArea>();
                // FindIndex then RemoveAt replaces an entry of the same name. The new one is
                // appended, so an overwritten name moves to the last combo position the next time
                // the list loads.
                int idx = _modelSettings.NamedRegions.FindIndex(r => r.Name == name);
                if (idx >= 0) _modelSettings.NamedRegions.RemoveAt(idx);
                _modelSettings.NamedRegions.Add(newRegion);
                _modelSettings.ActiveRegionName = name;

                // If Save throws, the outer catch reports it and the window stays open, with the
                // new entry already in the in-memory list.
                _store.Save(_settings);

                JustSavedName = name;
                MessageBox.Show($"工作区域「{name}」已保存并激活。", "保存完成", MessageBoxButton.OK, MessageBoxImage.Information);

                // 关闭窗口前先 DialogResult=true，让外层 ShowDialog 拿到成功结果
                try { DialogResult = true; } catch { }
                // DialogResult is set first so the caller's ShowDialog returns true; the empty
                // catch covers the window having been opened without ShowDialog.
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 删除当前下拉框里选中的那条已保存区域
        // 行为：用户在下拉框选中后点此按钮，确认后删除并刷新列表，窗口保持打开
        private void DeleteBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The same index rule as the selection handler applies, so the placeholder at
                // index 0 can never be deleted.
                bool hasSelection = SavedCombo != null
                                    && SavedCombo.SelectedIndex > 0
                                    && SavedCombo.SelectedValue != null;
                if (!hasSelection)
                {
                    MessageBox.Show("请先在上方下拉框选择要删除的已保存区域。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var target = SavedCombo.SelectedValue.ToString();
                var answer = MessageBox.Show(
                    $"确认删除已保存的区域「{target}」？\n（仅从列表删除，不影响模型）",
                    "删除确认",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Question);
                // Any answer other than OK, including closing the message box, cancels the delete.
                if (answer != MessageBoxResult.OK) return;

                if (_modelSettings == null || _modelSettings.NamedRegions == null) return;

                int idx = _modelSettings.NamedRegions.FindIndex(r => r.Name == target);
                if (idx >= 0) _modelSettings.NamedRegions.RemoveAt(idx);
                // The active-region name is cleared when it named the deleted entry, so it never
                // refers to an entry that is no longer in the list.
                if (_modelSettings.ActiveRegionName == target) _modelSettings.ActiveRegionName = null;
                // The edit fields keep whatever was loaded, so a following Save would recreate the
                // deleted entry under the name still in the name box.
                if (_store != null) _store.Save(_settings);

                // 静默刷新列表，窗口保持打开（不发任何外层对话框指令）
                LoadSavedList();
            }
            catch (Exception ex)
            {
                // Errors from the lookup or from saving are reported here, and the window stays
                // open.
                MessageBox.Show("删除失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

    }
}
