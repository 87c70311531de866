/*
 * Repairs ducts and pipes in Revit that have no MEP system: the user box-selects elements, which
 * are grown along connections into networks, and each network is assigned a system type. Networks
 * that border several systems get their own dialog to keep one or to be skipped; the remaining
 * networks share one target chosen from a list or copied from a picked reference element. Inside
 * one transaction group, up to MaxRounds passes regroup the elements that still have no system,
 * pick one representative per network, and hand it to either a recreate repair or a single-element
 * repair. The parallel arrays netSystem and netSkipped, indexed like networks, feed the
 * sysByElemId lookup that every round reads, while the detail builder gathers a log across all
 * steps. After commit, a summary dialog counts what is still unfixed and can export the log as a
 * text file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace SystemFixer
{
    /// <summary>
    /// Manual transaction mode lets Execute manage its own TransactionGroup instead of Revit
    /// wrapping the command in one transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Command : IExternalCommand
    {
        /// <summary>最大轮次，防止异常情况下死循环</summary>
        const int MaxRounds = 5;

        /// <summary>
        /// Returns Cancelled when the user cancels any dialog or pick, and Failed when the
        /// transaction group is rolled back or an exception escapes. It returns Succeeded
        /// otherwise, even when some elements are still unfixed.
        /// </summary>
        public Result Execute(ExternalCommandData cmdData, ref string message, ElementSet elements)
        {
            var uiDoc = cmdData.Application.ActiveUIDocument;
            var doc = uiDoc.Document;

            try
            {
                // ----- 框选
                var refs = uiDoc.Selection.PickObjects(
                    ObjectType.Element, new SfMEPSelectionFilter(),
                    "框选缺少系统的风管/水管，点 Finish");
                var initial = refs.Select(r => doc.GetElement(r)).ToList();
                if (initial.Count == 0)
                {
                    TaskDialog.Show("系统修复", "未选择任何管段");
                    return Result.Cancelled;
                }

                // ----- 沿 MEP 连接生长成完整网络（只生长不收窄）
                var networks = SfNetworkGrouper.GroupNetworks(doc, initial);
                // Includes elements of networks that are later skipped; it drives the duct/pipe
                // detection and the counts shown in the log and summary.
                var selected = networks.SelectMany(n => n.Elements).ToList();   // 实际会被改的全体

                // ----- 逐网络：有多系统的询问保留哪个，要单网络可跳过
                //   让用户知道各网络的真实含系统，而不只是最终目标
                var netSystem   = new SfSysInfo[networks.Count];   // 该网络被修成的系统；null = 跳过
                // netSystem and netSkipped share the indexing of networks; a network with neither
                // a choice nor a skip falls back to the global selSys later.
                var netSkipped  = new bool[networks.Count];
                var conflictLines = new StringBuilder();

                for (int i = 0; i < networks.Count; i++)
                {
                    var bnd = networks[i].BoundarySystems;
                    // Networks touching zero or one system need no question, so their netSystem
                    // entry stays null and they join the global choice.
                    if (bnd.Count < 2) continue;

                    var names = bnd.Values.Distinct();
                    conflictLines.AppendLine($"  [网络{i + 1}] ({networks[i].Elements.Count}根) 边界系统：{string.Join("、", names)}");

                    // 每个争议网络单独一次弹窗
                    var td = new TaskDialog("系统修复 - 发现多个系统")
                    {
                        MainInstruction = "本路管线发现多个系统，但只能映射一个系统",
                        MainContent = $"该路灰管连接着：{string.Join("、", names)}\n\n"
                                    + "整路只能赋予一个系统，修复后其余系统会被覆盖。\n"
                                    + "请确定是否继续？"
                    };
                    td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "继续 - 选择保留哪个系统");
                    td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "跳过该路管线（不修，保持灰色）");
                    td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "取消本次修复");
                    var choice = td.Show();

                    // Cancelling here ends the command before any model change; skipping only
                    // excludes this network from repair.
                    if (choice == TaskDialogResult.CommandLink3) return Result.Cancelled;
                    if (choice == TaskDialogResult.CommandLink2) { netSkipped[i] = true; continue; }

                    var choices = bnd.Select(kv => new SfSysInfo {
                        Id = kv.Key, Uid = doc.GetElement(kv.Key)?.UniqueId ?? kv.Key.IntegerValue.ToString(), Name = kv.Value }).ToList();
                    var netPicker = new SfSystemPickerWindow(choices,
                        $"该路管线（{networks[i].Elements.Count}根）含有多个系统，请选择保留哪个：");
                    // Parenting the WPF window to Revit's main window keeps the modal picker in
                    // front of Revit; EnsureHandle creates the handle so the owner takes effect
                    // before ShowDialog.
                    new System.Windows.Interop.WindowInteropHelper(netPicker)
                    { Owner = cmdData.Application.MainWindowHandle }.EnsureHandle();
                    netPicker.ShowDialog();
                    // Closing the per-network picker without confirming aborts the whole command,
                    // not just this network.
                    if (!netPicker.Confirmed) return Result.Cancelled;
                    netSystem[i] = netPicker.Selected;
                }

                // 实际参与修复的网络（没跳过的）
                var actNets   = Enumerable.Range(0, networks.Count).Where(i => !netSkipped[i]).ToList();
                // Any active network without its own choice forces the global system picker below.
                var unresolved = actNets.Where(i => netSystem[i] == null).ToList();

                int skippedNets = netSkipped.Count(b => b);
                int skippedElems = Enumerable.Range(0, networks.Count)
                                             .Where(i => netSkipped[i]).Sum(i => networks[i].Elements.Count);

                // Only networks with at least two boundary systems can be skipped, so this is
                // reached only when every network was such a conflict and the user skipped each
                // one.
                if (actNets.Count == 0)
                {
                    TaskDialog.Show("系统修复", "所有争议网络均已跳过，未做任何修改");
                    return Result.Cancelled;
                }

                SfSysInfo selSys = null;
                // Only changes the log wording; the repair itself treats a reference-derived
                // system like a picked one.
                bool refRepair = false;

                // 需要全局选系统：存在未指定系统的网络
                if (unresolved.Count > 0)
                {
                    // 有风管/有水管判断
                    bool hasDuct = selected.Any(e => e is Duct);
                    // These flags come from all grown networks, skipped ones included, and limit
                    // both the offered system types and the accepted reference categories.
                    bool hasPipe = selected.Any(e => e is Pipe);

                    // 按类别读系统（不按类别名）
                    var systems = CollectAllSystems(doc, hasDuct, hasPipe);
                    if (systems.Count == 0)
                    {
                        TaskDialog.Show("系统修复", "模型中没有找到系统类型");
                        return Result.Cancelled;
                    }

                    // 最近使用置顶
                    var recent = SfRecentSystems.Load();

                    string intro = $"框选 {initial.Count} 根 -> 沿连接涉及 {selected.Count} 根灰管\n"
                                 + $"（注意：若多个系统接入一个管网，本插件无法区分，将恢复成一个系统）\n"
                                 + $"请选择目标系统类型：";

                    // The picker is shown again after an invalid reference pick, with intro
                    // replaced by the error text, until the user confirms a system, cancels, or
                    // picks a valid reference.
                    while (true)
                    {
                        var ordered = SfRecentSystems.OrderByRecent(systems, recent);
                        var pickWin = new SfSystemPickerWindow(ordered, intro);
                        new System.Windows.Interop.WindowInteropHelper(pickWin)
                            { Owner = cmdData.Application.MainWindowHandle }.EnsureHandle();
                        pickWin.ShowDialog();

                        if (pickWin.Confirmed)
                        {
                            selSys = pickWin.Selected;
                            break;
                        }
                        // 选了"选参照"
                        if (!pickWin.ReferenceMode) return Result.Cancelled;

                        // 参照模式：再点一个系统管线
                        var refObj = uiDoc.Selection.PickObject(
                            ObjectType.Element, new SfMEPSelectionFilter(),
                            "参照修复：点击一根目标系统的管线（须与灰管同类，如修风管参照风管）");
                        var refElem = doc.GetElement(refObj);
                        var refSys = refElem == null ? null : SfMEPHelper.GetMEPSystem(refElem);
                        var refType = refSys == null ? null : doc.GetElement(refSys.GetTypeId()) as ElementType;

                        // 参照管线必须与灰管同类
                        var kindCats = new List<ElementId>();
                        if (hasDuct)
                        {
                            var dc = Category.GetCategory(doc, BuiltInCategory.OST_DuctSystem);
                            if (dc != null) kindCats.Add(dc.Id);
                        }
                        if (hasPipe)
                        {
                            var pc = Category.GetCategory(doc, BuiltInCategory.OST_PipingSystem);
                            if (pc != null) kindCats.Add(pc.Id);
                        }
                        // The reference's system type must be in a category present among the gray
                        // elements: with only ducts selected, a piping system type is rejected;
                        // with both kinds, either is accepted.
                        bool sameKind = refType?.Category != null && kindCats.Contains(refType.Category.Id);

                        if (refSys == null || refType == null || !sameKind)
                        {
                            intro = "未选中有效参照（所选管线无系统或与灰管类别不符），请重新选择：";
                            continue;
                        }

                        // The target is the system type of the reference, matching
                        // CollectAllSystems, which also lists types rather than system instances.
                        selSys = new SfSysInfo { Id = refType.Id, Uid = refType.UniqueId, Name = refType.Name };
                        refRepair = true;
                        break;
                    }

                    // Only the global choice is remembered; per-network choices are not saved to
                    // the recent list.
                    if (selSys != null)
                        SfRecentSystems.Save(selSys.Uid, recent);
                }

                // ---------- 全程日志 ----------
                var detail = new StringBuilder();
                detail.AppendLine("插件版本：" + SfVersion.Display);
                detail.AppendLine($"运行时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                detail.AppendLine($"你框选：{initial.Count} 根");
                detail.AppendLine($"沿连接扩展后涉及：{selected.Count} 根灰管，{networks.Count} 个网络");
                detail.AppendLine($"争议网络处理：");
                detail.Append(conflictLines.Length > 0 ? conflictLines.ToString() : "  无\n");
                if (selSys != null)
                    detail.AppendLine("主目标系统：" + selSys.Name + (refRepair ? "（参照修复）" : ""));
                detail.AppendLine();

                // 循环修复：传染/打断写入同一事务组，失败一并回滚
                int fixGroups = 0, fixChain = 0, fixReinit = 0, fixRecreate = 0;
                // Only elements of networks not skipped are tracked; ids are resolved again each
                // round, and ids that no longer resolve are filtered out of later checks.
                var initialIds = actNets.SelectMany(i => networks[i].Elements).Select(e => e.Id).ToList();

                // 灰管归属索引：每根灰管应修成的系统
                var sysByElemId = new Dictionary<ElementId, SfSysInfo>();
                // Per-network choices take precedence over the global selSys; networks with
                // neither are left out of the map, so their elements get no target.
                for (int i = 0; i < networks.Count; i++)
                {
                    var sys = netSystem[i] ?? selSys;          // 该网络修成的系统
                    if (sys == null) continue;
                    foreach (var e in networks[i].Elements) sysByElemId[e.Id] = sys;
                }

                bool committed = false;
                // Every transaction opened by the repair helpers sits inside this group, so
                // Assimilate merges them into one undo entry and a rollback discards them all.
                using (var tg = new TransactionGroup(doc, "系统修复"))
                {
                    tg.Start();
                    try
                    {
                        for (int round = 1; round <= MaxRounds; round++)
                        {
                            // Recomputed every round, because a repair of one representative can
                            // give systems to the other elements connected to it.
                            var gray = initialIds.Select(id => doc.GetElement(id))
                                                  .Where(e => e != null && SfMEPHelper.GetMEPSystem(e) == null)
                                                  .ToList();

                            if (round > 1)
                                detail.AppendLine($"── 第{round}轮复查：残留灰管 {gray.Count} 根 ──");

                            if (gray.Count == 0)
                            {
                                detail.AppendLine(round == 1
                                    ? "全部修复完成 ✅"
                                    : $"第{round}轮复查：无残留灰管，全部修复完成 ✅");
                                break;
                            }

                            // Only the still-gray elements are regrouped, since earlier repairs
                            // can split or change the networks found at the start.
                            var tempNets = SfNetworkGrouper.GroupNetworks(doc, gray);
                            int progress = 0;
                            for (int i = 0; i < tempNets.Count; i++)
                            {
                                var net = tempNets[i].Elements;
                                // A regrouped network that already contains an element with a
                                // system is left alone this round.
                                if (net.Any(e => SfMEPHelper.GetMEPSystem(e) != null))
                                    continue;

                                // The first element in list order that has a mapping decides the
                                // target, so if a regrouped network mixes elements from networks
                                // with different choices, that element's choice wins; without any
                                // mapping, selSys is used.
                                var netSys = net.Select(e => sysByElemId.TryGetValue(e.Id, out var s) ? s : null)
                                                .FirstOrDefault(s => s != null) ?? selSys;
                                if (netSys == null) continue;

                                var repElem = PickRepresentative(net, detail, i + 1);
                                if (repElem == null) continue;

                                bool hasFreeEnd = SfMEPHelper.HasFreeConnector(repElem);
                                // 300 mm is the same short-element threshold that
                                // PickRepresentative uses for ranking.
                                bool isShort = SfMEPHelper.LengthMm(repElem) < 300.0;

                                string result;
                                bool fixedOk;
                                // Example: a 250 mm element with no free connector goes to
                                // FixRecreate and is judged by its result text; the same element
                                // with a free end goes to FixOneElement, is judged by re-reading
                                // its system, and counts as chain.
                                if (!hasFreeEnd && isShort)
                                {
                                    result = SfFixerCore.FixRecreate(doc, repElem, netSys);
                                    fixedOk = result.StartsWith("成功");
                                    if (fixedOk) fixRecreate++;
                                }
                                else
                                {
                                    result  = SfFixerCore.FixOneElement(doc, repElem, netSys);
                                    fixedOk = SfMEPHelper.GetMEPSystem(repElem) != null;
                                    // 只有修复真正生效才计入统计
                                    if (fixedOk)
                                    {
                                        if (hasFreeEnd) fixChain++; else fixReinit++;
                                    }
                                }

                                // progress counts networks fixed in this round only and feeds the
                                // final-round check below.
                                if (fixedOk) { progress++; fixGroups++; }

                                detail.AppendLine($"  [网络{i + 1}] ({net.Count}根) 代表ID={repElem.Id.IntegerValue}: "
                                                  + result + (fixedOk ? "" : " [验证:系统未生效]"));
                            }

                            // The warning appears only when the last round fixed nothing; if round
                            // five still made progress, the unfixed elements are reported only in
                            // the summary.
                            if (progress == 0 && round == MaxRounds)
                            {
                                var remainElems = initialIds.Select(id => doc.GetElement(id))
                                                             .Where(e => e != null && SfMEPHelper.GetMEPSystem(e) == null)
                                                             .ToList();
                                detail.AppendLine();
                                detail.AppendLine($"⚠ 达到最大轮次({MaxRounds})，仍有 {remainElems.Count} 根灰管未能修复");
                            }
                        }
                        // committed is set after Assimilate, so an exception anywhere before it
                        // leaves the flag false for the finally block.
                        tg.Assimilate();
                        committed = true;
                    }
                    finally
                    {
                        // On an exception the group is rolled back here, and the exception then
                        // continues to the outer catch, which shows its own error and returns
                        // Failed.
                        if (!committed)
                        {
                            // Errors from RollBack are ignored so that the original exception is
                            // the one that propagates.
                            try { tg.RollBack(); } catch { }
                            TaskDialog.Show("系统修复", "修复过程中出现异常，本次改动已整体回滚（撤销列表无记录）。请重试。");
                        }
                    }
                }

                // 回滚则停止后续一切（不导出、不统计）
                if (committed == false)
                {
                    return Result.Failed;
                }

                // ---------- 结果统计 ----------
                var remain = initialIds.Select(id => doc.GetElement(id))
                                        .Where(e => e != null && SfMEPHelper.GetMEPSystem(e) == null)
                                        .ToList();
                // Example: 10 tracked ids with 2 still resolving to elements without a system
                // gives 8; ids that no longer resolve count as fixed.
                int fixedCount = initialIds.Count - remain.Count;
                var resultMsg = new StringBuilder();
                resultMsg.AppendLine("【本次修复】");
                resultMsg.AppendLine($"  你框选：{initial.Count} 根");
                resultMsg.AppendLine($"  沿连接实际涉及：{selected.Count} 根（{networks.Count} 个网络）");
                if (skippedNets > 0)
                    resultMsg.AppendLine($"  跳过争议网络：{skippedNets} 个（{skippedElems} 根保持灰色未修）");
                resultMsg.AppendLine($"  修复成功：{fixedCount} 根");
                if (selSys != null)
                    resultMsg.AppendLine($"  目标系统：{selSys.Name}");
                // Only networks with a per-network choice are listed; skipped networks never
                // received one.
                for (int i = 0; i < networks.Count; i++)
                    if (netSystem[i] != null)
                        resultMsg.AppendLine($"  争议网络{i + 1}：按你选择修复为「{netSystem[i].Name}」");
                resultMsg.AppendLine();
                resultMsg.AppendLine("【修复方式】");
                resultMsg.AppendLine($"  短管传染（零打断）：{fixChain} 组");
                resultMsg.AppendLine($"  打断+还原（原ID保留）：{fixReinit} 组");
                if (fixRecreate > 0)
                    resultMsg.AppendLine($"  极短管删旧造新：{fixRecreate} 组");
                resultMsg.AppendLine();
                // remain covers only tracked ids, so elements of skipped networks can still lack a
                // system while this reports completion.
                if (remain.Count == 0)
                    resultMsg.AppendLine(skippedNets > 0 ? "修复范围内全部完成 ✅（跳过的争议网络除外）" : "全部修复完成 ✅");
                else
                    resultMsg.AppendLine($"⚠ 仍有 {remain.Count} 根未修复，请手动检查（详见日志）");
                resultMsg.AppendLine();
                resultMsg.AppendLine("点击左下角「导出详细日志」可保存完整明细");

                // 结果对话框带版本
                var resultDialog = new TaskDialog("系统修复 - 结果")
                {
                    MainInstruction = "系统修复完成" + "  【" + SfVersion.Display + "】",
                    MainContent = resultMsg.ToString()
                };
                resultDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "导出详细日志");

                var r = resultDialog.Show();
                // Closing the dialog without choosing export still returns Succeeded; the log is
                // then discarded.
                if (r == TaskDialogResult.CommandLink1)
                {
                    var sfd = new Microsoft.Win32.SaveFileDialog
                    {
                        Title = "保存修复日志",
                        Filter = "文本文件 (*.txt)|*.txt",
                        DefaultExt = ".txt",
                        FileName = $"系统修复日志_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
                    };
                    // ShowDialog returns a nullable bool, so comparing with true treats both a
                    // cancelled dialog and null as "do not save".
                    if (sfd.ShowDialog() == true)
                    {
                        // A log that cannot be written is reported here; the committed fix stays.
                        try
                        {
                            System.IO.File.WriteAllText(sfd.FileName, detail.ToString(), Encoding.UTF8);
                            TaskDialog.Show("系统修复", "日志已保存至：\n" + sfd.FileName);
                        }
                        catch (Exception ex) { TaskDialog.Show("系统修复", "日志保存失败：" + ex.Message); }
                    }
                }

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Any other exception, including one that reaches here after the rollback, is
                // reported with its message only.
                TaskDialog.Show("系统修复", "错误：" + ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Ranks each element: free connector and long is 1, free and short is 2, no free connector
        /// and long is 3, and no free connector and short is 4. Because the comparison is strict,
        /// ties keep the earlier element. Example: [no free connector 500 mm, free 200 mm] ranks 3
        /// and 2, so the 200 mm element is chosen.
        /// </summary>
        private Element PickRepresentative(List<Element> net, StringBuilder detail, int netIndex)
        {
            Element best = null;
            int bestRank = 99;
            foreach (var e in net)
            {
                bool hasFree = SfMEPHelper.HasFreeConnector(e);
                bool isShort = SfMEPHelper.LengthMm(e) < 300.0;
                int rank = hasFree ? (isShort ? 2 : 1) : (isShort ? 4 : 3);
                if (rank < bestRank) { bestRank = rank; best = e; }
            }

            if (best == null)
            {
                var longest = net.OrderByDescending(e => SfMEPHelper.LengthMm(e)).First();
                detail.AppendLine($"  [网络{netIndex}] ({net.Count}根) 无可修复代表(最长{SfMEPHelper.LengthMm(longest):F0}mm)，无法修复");
            }
            return best;
        }

        /// <summary>
        /// Lists system types of the duct and/or piping system categories, ducts first, for the
        /// global picker. The list is empty when neither flag is set or the categories are absent,
        /// which Execute reports as no system types found.
        /// </summary>
        private List<SfSysInfo> CollectAllSystems(Document doc, bool includeDuct, bool includePipe)
        {
            var seen = new HashSet<string>();
            var list = new List<SfSysInfo>();
            var cats = new List<ElementId>();
            if (includeDuct)
            {
                var c = Category.GetCategory(doc, BuiltInCategory.OST_DuctSystem);
                if (c != null) cats.Add(c.Id);
            }
            if (includePipe)
            {
                var c = Category.GetCategory(doc, BuiltInCategory.OST_PipingSystem);
                if (c != null) cats.Add(c.Id);
            }
            foreach (var catId in cats)
            {
                foreach (ElementType et in new FilteredElementCollector(doc).OfCategoryId(catId).WhereElementIsElementType().Cast<ElementType>())
                {
                    // A type already added under its UniqueId is skipped, so each type appears
                    // once even if several categories are scanned.
                    if (!seen.Add(et.UniqueId)) continue;
                    list.Add(new SfSysInfo { Id = et.Id, Uid = et.UniqueId, Name = et.Name });
                }
            }
            return list;
        }
    }
}
