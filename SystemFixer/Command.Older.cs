/*
 * Runs a Revit command that takes pipes and ducts the user picks, expands them into connected
 * networks, settles a target system for each network and then repairs them over several rounds. A
 * network whose boundary touches two or more systems gets a dialog to continue and pick one of
 * them, skip it, or cancel. Networks without a preset share one system, chosen from a picker that
 * lists duct and/or piping system types ordered by recent use. Each round looks the stored ids up
 * again, regroups the elements still lacking a system and passes one representative per group to
 * SfFixerCore.FixOneElement. A detail log is built alongside the work and can be exported from the
 * result dialog.
 */
using System;
using System.Collections.Generic;
using System.Windows.Interop;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace SystemFixer
{

    /// <summary>
    /// With manual mode Revit opens no transaction for the command, so any model change has to run
    /// inside transactions started by the code it calls.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Command : IExternalCommand
    {
        /// <summary>
        /// Upper bound on the check-and-repair loop; after this many rounds the loop ends even if
        /// elements still have no system.
        /// </summary>
        private const int MaxRounds = 5;

        /// <summary>
        /// Returns Cancelled on Escape during picking, on any cancelled dialog or when every
        /// network is skipped, and Failed with a message for other exceptions. It returns Succeeded
        /// once the result dialog closes, even if some elements stayed unrepaired.
        /// </summary>
        public Result Execute(ExternalCommandData cmdData,
            ref string message, ElementSet elements)
        {
            UIDocument uidoc = cmdData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            try
            {
                // The filter admits only Pipe and Duct elements; pressing Escape here throws
                // OperationCanceledException, which the outer catch turns into Cancelled.
                IList<Reference> pickedRefs = uidoc.Selection.PickObjects(
                    ObjectType.Element,
                    new SfMEPSelectionFilter(),
                    "框选缺少系统的风管/水管，点 Finish");

                List<Element> picked = pickedRefs
                    .Select(r => doc.GetElement(r)).ToList();

                if (picked.Count == 0)
                {
                    TaskDialog.Show("系统修复", "未选择任何管段");
                    return Result.Cancelled;
                }

                // 先分组，再取真正要修的元素集合（而不是用框选数）
                List<SfNetwork> networks = SfNetworkGrouper.GroupNetworks(doc, picked);
                // The work set is the expansion along connections, so it can be larger than the
                // selection; both counts appear in the picker text and the log.
                List<Element> workSet = networks.SelectMany(n => n.Elements).ToList();
                int workCount = workSet.Count;

                // ★ 每个网络的最终目标系统：null = 由用户在主窗口选
                SfSysInfo[] netSystem = new SfSysInfo[networks.Count];
                // Both arrays are indexed by network position; a null system with no skip flag
                // means the network falls back to the shared system picked later.
                bool[] netSkipped = new bool[networks.Count];
                System.Text.StringBuilder duplicateLog = new System.Text.StringBuilder();

                // 研判一个网络有几个系统（基于边界分类）
                for (int i = 0; i < networks.Count; i++)
                {
                    Dictionary<ElementId, string> sys = networks[i].BoundarySystems;
                    // Zero or one boundary system needs no decision, so the network keeps a null
                    // entry and goes through the shared picker.
                    if (sys.Count < 2) continue; // 0 或 1 个 = 不需特殊处理

                    // Names go through Distinct because two system ids can share a name, and the
                    // text only lists names.
                    string names = string.Join("、",
                        sys.Values.Distinct().ToArray());
                    duplicateLog.AppendLine(string.Format(
                        "  [网络{0}] ({1}根) 边界系统：{2}",
                        i + 1, networks[i].Elements.Count, names));

                    // 弹窗提示，让用户决定
                    TaskDialog td = new TaskDialog("系统修复 - 发现多个系统");
                    td.MainInstruction = "本路管线发现多个系统，但只能映射一个系统";
                    td.MainContent =
                        "该路灰管连接着：" + names + "\n\n" +
                        "整路只能赋予一个系统，修复后其余系统会被覆盖。\n" +
                        "请确定是否继续？";
                    td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                        "继续 - 选择保留哪个系统");
                    td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
                        "跳过该路管线（不修，保持灰色）");
                    td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3,
                        "取消本次修复");

                    // Only the second and third links are handled explicitly; any other result,
                    // including closing the dialog, goes on to the per-network picker.
                    TaskDialogResult r = td.Show();
                    if (r == TaskDialogResult.CommandLink3)
                        return Result.Cancelled;
                    if (r == TaskDialogResult.CommandLink2)
                    {
                        netSkipped[i] = true;
                        continue;
                    }

                    // ★ 用户选「继续」：弹系统选择窗（复用正常弹窗）
                    List<SfSysInfo> choices = sys.Select(kv => new SfSysInfo
                    {
                        Id = kv.Key,
                        Uid = doc.GetElement(kv.Key)?.UniqueId ?? kv.Key.IntegerValue.ToString(),
                        Name = kv.Value
                    }).ToList();

                    // Choices come straight from the boundary dictionary; when an id no longer
                    // resolves to an element, its integer value stands in as the Uid text.
                    SfSystemPickerWindow dup = new SfSystemPickerWindow(
                        choices, "该路管线（" + networks[i].Elements.Count +
                        "根）含有多个系统，请选择保留哪个：");
                    // Setting the Revit main window as owner keeps the WPF dialog modal over
                    // Revit; EnsureHandle creates the window handle so the owner applies before
                    // ShowDialog.
                    WindowInteropHelper dupW = new WindowInteropHelper(dup);
                    dupW.Owner = cmdData.Application.MainWindowHandle;
                    dupW.EnsureHandle();
                    dup.ShowDialog();
                    // Cancelling here stops the whole command even if earlier networks already
                    // have a choice; nothing has been modified yet at this point.
                    if (!dup.Confirmed) return Result.Cancelled;

                    // This preset overrides the shared system for every element of this network
                    // when targets are mapped later.
                    netSystem[i] = dup.Selected;
                }

                // 汇总把该修的元素，并记下被跳过的
                List<int> workNetIdx = Enumerable.Range(0, networks.Count)
                    .Where(i => !netSkipped[i]).ToList();
                // Networks that are neither skipped nor preset; if this list is empty the shared
                // picker is never shown and finalSys stays null.
                List<int> needPickerIdx = workNetIdx
                    .Where(i => netSystem[i] == null).ToList();
                // Counted separately so the summary can report how many elements were left
                // untouched on purpose.
                int skippedCount = netSkipped.Count(b => b);
                int skippedElemCount = Enumerable.Range(0, networks.Count)
                    .Where(i => netSkipped[i])
                    .Sum(i => networks[i].Elements.Count);

                // For example, if the only two networks were both skipped, nothing remains to
                // repair and the command ends without changes.
                if (workNetIdx.Count == 0)
                {
                    TaskDialog.Show("系统修复", "所有争议网络均已跳过，未做任何修改");
                    return Result.Cancelled;
                }

                // ★ 只对「没有预设目标系统」的网络弹主窗口（选统一目标系统）
                SfSysInfo finalSys = null;
                if (needPickerIdx.Count > 0)
                {
                    // The work set still holds elements of skipped networks, so a skipped duct
                    // network alone is enough to put duct systems in the list.
                    bool hasDuct = workSet.Any(e => e is Duct);
                    bool hasPipe = workSet.Any(e => e is Pipe);

                    List<SfSysInfo> allSystemsList = CollectAllSystems(doc, hasDuct, hasPipe);
                    if (allSystemsList.Count == 0)
                    {
                        TaskDialog.Show("系统修复", "模型中没有找到系统类型");
                        return Result.Cancelled;
                    }

                    // The stored unique ids only order the list here; the file is updated after
                    // the user confirms.
                    List<string> recentUids = SfRecentSystems.Load();
                    List<SfSysInfo> orderedSystems = SfRecentSystems.OrderByRecent(allSystemsList, recentUids);

                    SfSystemPickerWindow sysPickerWin = new SfSystemPickerWindow(
                        orderedSystems,
                        "框选 " + picked.Count.ToString() + " 根 -> 沿连接涉及 " + workCount.ToString() + " 根灰管\n" +
                        "（注意：若多个系统接入一个管网，本插件无法区分，将恢复成一个系统）\n" +
                        "请选择目标系统类型：");

                    WindowInteropHelper sysHelper = new WindowInteropHelper(sysPickerWin);
                    sysHelper.Owner = cmdData.Application.MainWindowHandle;
                    sysHelper.EnsureHandle();
                    sysPickerWin.ShowDialog();
                    if (!sysPickerWin.Confirmed) return Result.Cancelled;

                    // ★ 这是没有「继续+指定系统」选择的网络用的默认系统
                    finalSys = sysPickerWin.Selected;
                    // Only the shared choice is recorded as recent; per-network choices from the
                    // conflict dialogs are not saved.
                    SfRecentSystems.Save(finalSys.Uid, recentUids);
                }

                // The detail text is never shown directly; it is written only when the user
                // exports the log.
                System.Text.StringBuilder detail = new System.Text.StringBuilder();
                detail.AppendLine("插件版本：" + SfVersion.Display);
                detail.AppendLine("运行时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                detail.AppendLine("你框选：" + picked.Count.ToString() + " 根");
                detail.AppendLine("沿连接扩展后涉及：" + workCount.ToString() +
                    " 根灰管，" + networks.Count.ToString() + " 个网络");
                detail.AppendLine("争议网络处理：");
                detail.Append(duplicateLog.Length > 0
                    ? duplicateLog.ToString() : "  无\n");
                if (finalSys != null)
                    detail.AppendLine("主目标系统：" + finalSys.Name);
                detail.AppendLine();

                // 只针对「要修的 workSet」修，而不是整个模型所有灰管
                int fixedCount = 0;
                // A success whose representative had a free connector before repair counts as the
                // short-pipe method, any other as the rebuild method, matching the two summary
                // lines.
                int shortMethodCount = 0;
                int rebuiltMethodCount = 0;

                // 全集：所有要修的灰管 ID
                List<ElementId> allWorkIds = workNetIdx
                    .SelectMany(i => networks[i].Elements)
                    .Select(e => e.Id).ToList();

                // ★ ElementId -> 目标系统（按元素所在网络决定，每个网络目标系统可以不同）
                Dictionary<ElementId, SfSysInfo> sysByElemId = new Dictionary<ElementId, SfSysInfo>();
                // Later rounds regroup elements, so the target is stored per element id, which
                // lets a new group recover its network's target from any member.
                for (int i = 0; i < networks.Count; i++)
                {
                    // Example: network 2 preset to system A maps all its elements to A, network 1
                    // with no preset maps to finalSys, and with no preset and a null finalSys the
                    // elements stay unmapped.
                    SfSysInfo s = netSystem[i] ?? finalSys; // 该网有预设就用预设，否则用统一目标系统
                    if (s == null) continue;
                    foreach (Element e in networks[i].Elements)
                        sysByElemId[e.Id] = s;
                }

                // 复查+补修循环
                for (int round = 1; round <= MaxRounds; round++)
                {
                    // Ids are resolved again each round because repairs can delete or replace
                    // elements; ids that no longer resolve are dropped rather than counted as
                    // remaining.
                    List<Element> remaining = allWorkIds
                        .Select(id => doc.GetElement(id))
                        .Where(e => e != null && SfMEPHelper.GetMEPSystem(e) == null)
                        .ToList();

                    if (round > 1)
                        detail.AppendLine(string.Format(
                            "── 第{0}轮复查：残留灰管 {1} 根 ──",
                            round, remaining.Count));
                    // An empty list ends the loop early, so later rounds run only while something
                    // is left.
                    if (remaining.Count == 0)
                    {
                        if (round == 1) detail.AppendLine("全部修复完成 ✅");
                        else detail.AppendLine(string.Format(
                            "第{0}轮复查：无残留灰管，全部修复完成 ✅", round));
                        break;
                    }

                    // 在残留元素上重新分组（可能因为打断拆分导致网络变化）
                    List<SfNetwork> newNetworks = SfNetworkGrouper.GroupNetworks(doc, remaining);

                    // Counts successes in this round only; a last round with zero successes
                    // triggers the warning below.
                    int roundFixed = 0;
                    for (int ni = 0; ni < newNetworks.Count; ni++)
                    {
                        List<Element> grp = newNetworks[ni].Elements;
                        // A group in which any element already reports a system is left alone this
                        // round.
                        if (grp.Any(e => SfMEPHelper.GetMEPSystem(e) != null)) continue;

                        // 网内元素有预设目标系统就用它，否则用统一目标系统
                        SfSysInfo grpSys = grp
                            .Select(e => sysByElemId.TryGetValue(e.Id, out SfSysInfo sy) ? sy : null)
                            .FirstOrDefault(x => x != null) ?? finalSys;

                        // A group with neither a mapped target nor a shared system is not repaired
                        // and stays in the remaining list every round.
                        if (grpSys == null) continue;

                        // Null means every element is shorter than 300 mm; the reason is already
                        // logged, so the group is skipped.
                        Element rep = PickRepresentative(grp, detail, ni + 1);
                        if (rep == null) continue;

                        // Captured before the repair, since the repair can change the
                        // representative's connections and the method count needs the state
                        // beforehand.
                        bool hadFreeEnd = SfMEPHelper.HasFreeConnector(rep);

                        string log = SfFixerCore.FixOneElement(doc, rep, grpSys);
                        // Success is judged on the representative only; the other members are
                        // checked through the next round's query.
                        bool success = SfMEPHelper.GetMEPSystem(rep) != null;

                        if (success)
                        {
                            fixedCount++; roundFixed++;
                            if (hadFreeEnd) shortMethodCount++;
                            else rebuiltMethodCount++;
                        }

                        detail.AppendLine(string.Format(
                            "  [网络{0}] ({1}根) 代表ID={2}: {3}{4}",
                            ni + 1, grp.Count, rep.Id.IntegerValue, log,
                            success ? "" : " [验证:系统未生效]"));
                    }

                    // The warning appears only when the final round repaired nothing; a last round
                    // with some successes leaves it out, though the summary still reports what
                    // remains.
                    if (roundFixed == 0 && round == MaxRounds)
                    {
                        List<Element> still = allWorkIds
                            .Select(id => doc.GetElement(id))
                            .Where(e => e != null && SfMEPHelper.GetMEPSystem(e) == null)
                            .ToList();
                        detail.AppendLine();
                        detail.AppendLine(string.Format(
                            "⚠ 达到最大轮次({0})，仍有 {1} 根灰管未能修复",
                            MaxRounds, still.Count));
                    }
                }

                // 最终统计用元素存在性+系统来判断
                List<Element> finalRemain = allWorkIds
                    .Select(id => doc.GetElement(id))
                    .Where(e => e != null && SfMEPHelper.GetMEPSystem(e) == null)
                    .ToList();

                // Example: 40 work ids with 3 still lacking a system gives 37; ids whose element
                // no longer exists are counted as successes here, since the query drops them.
                int successTotal = allWorkIds.Count - finalRemain.Count;

                System.Text.StringBuilder summary = new System.Text.StringBuilder();
                summary.AppendLine("【本次修复】");
                summary.AppendLine("  你框选：" + picked.Count.ToString() + " 根");
                summary.AppendLine("  沿连接实际涉及：" + workCount.ToString() +
                    " 根（" + networks.Count.ToString() + " 个网络）");
                if (skippedCount > 0)
                    summary.AppendLine("  跳过争议网络：" + skippedCount.ToString() +
                        " 个（" + skippedElemCount.ToString() + " 根保持灰色未修）");
                summary.AppendLine("  修复成功：" + successTotal.ToString() + " 根");
                if (finalSys != null) summary.AppendLine("  目标系统：" + finalSys.Name);

                // ★ 把「继续+指定系统」的网络结果也写进日志
                for (int i = 0; i < networks.Count; i++)
                {
                    // Lists each network repaired to a system chosen in its conflict dialog,
                    // numbered by its original grouping position.
                    if (netSystem[i] != null)
                        summary.AppendLine("  争议网络" + (i + 1) +
                            "：按你选择修复为「" + netSystem[i].Name + "」");
                }

                summary.AppendLine();
                summary.AppendLine("【修复方式】");
                summary.AppendLine("  短管传染（零打断）：" + shortMethodCount + " 组");
                summary.AppendLine("  打断+还原（原ID保留）：" + rebuiltMethodCount + " 组");
                summary.AppendLine();

                if (finalRemain.Count == 0)
                    summary.AppendLine(skippedCount > 0
                        ? "修复范围内全部完成 ✅（跳过的争议网络除外）"
                        : "全部修复完成 ✅");
                else
                    summary.AppendLine("⚠ 仍有 " + finalRemain.Count + " 根未修复，请手动检查（详见日志）");
                summary.AppendLine();
                summary.AppendLine("点击左下角「导出详细日志」可保存完整明细");

                TaskDialog result = new TaskDialog("系统修复 - 结果");
                result.MainInstruction = "系统修复完成  【" + SfVersion.Display + "】";
                result.MainContent = summary.ToString();
                result.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "导出详细日志");
                TaskDialogResult res = result.Show();

                // Only the first command link exports; closing the dialog any other way skips the
                // log.
                if (res == TaskDialogResult.CommandLink1)
                {
                    var sfd = new Microsoft.Win32.SaveFileDialog();
                    sfd.Title = "保存修复日志";
                    sfd.Filter = "文本文件 (*.txt)|*.txt";
                    sfd.DefaultExt = ".txt";
                    sfd.FileName = "系统修复日志_"
                        + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
                    // ShowDialog returns a nullable bool, so only an explicit true saves the file.
                    if (sfd.ShowDialog() == true)
                    {
                        // A log that cannot be written is reported here; the fixes made stay.
                        try
                        {
                            System.IO.File.WriteAllText(sfd.FileName,
                                detail.ToString(),
                                System.Text.Encoding.UTF8);
                            TaskDialog.Show("系统修复", "日志已保存至：\n" + sfd.FileName);
                        }
                        catch (Exception ex)
                        {
                            TaskDialog.Show("系统修复", "日志保存失败：" + ex.Message);
                        }
                    }
                }

                // Reached after all rounds whether or not elements remain.
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Escape during picking ends up here and counts as a user cancel, not an error.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("系统修复", "错误：" + ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>从网络中挑代表：优先有自由断头且不短于 300mm 的，其次不短于 300mm 的；全部极短则记日志并返回 null</summary>
        private Element PickRepresentative(List<Element> net,
            System.Text.StringBuilder detail, int netIndex)
        {
            Element rep = null;
            foreach (Element e in net)
            {
                // First pass wants at least 300 mm and a free connector; LengthMm gives 0 for
                // elements without a curve location, so such elements are never chosen in either
                // pass.
                if (SfMEPHelper.LengthMm(e) < 300) continue;
                if (!SfMEPHelper.HasFreeConnector(e)) continue;
                rep = e;
                break;
            }
            if (rep == null)
            {
                foreach (Element e in net)
                {
                    // Second pass drops the free-connector condition and takes the first element
                    // of at least 300 mm, in list order.
                    if (SfMEPHelper.LengthMm(e) < 300) continue;
                    rep = e;
                    break;
                }
            }
            if (rep == null)
            {
                // The longest element is found only to report its length in the log; the method
                // still returns null.
                Element longest = net.OrderByDescending(e => SfMEPHelper.LengthMm(e)).First();
                detail.AppendLine(string.Format(
                    "  [网络{0}] ({1}根) 全部为极短管(最长{2:F0}mm)，无法修复",
                    netIndex, net.Count, SfMEPHelper.LengthMm(longest)));
            }
            return rep;
        }

        /// <summary>
        /// Collects the element types in the duct and/or piping system categories, one entry per
        /// unique id, for the shared picker.
        /// </summary>
        private List<SfSysInfo> CollectAllSystems(Document doc,
            bool includeDuct, bool includePipe)
        {
            HashSet<string> seenUid = new HashSet<string>();
            List<SfSysInfo> list = new List<SfSysInfo>();

            List<ElementId> catIds = new List<ElementId>();
            if (includeDuct)
            {
                Category c = Category.GetCategory(doc, BuiltInCategory.OST_DuctSystem);
                // A category missing from the document is skipped, so the list can come back empty
                // and the caller then cancels.
                if (c != null) catIds.Add(c.Id);
            }
            if (includePipe)
            {
                Category c = Category.GetCategory(doc, BuiltInCategory.OST_PipingSystem);
                if (c != null) catIds.Add(c.Id);
            }


            foreach (ElementId cid in catIds)
            {
                foreach (Element t in
                    new FilteredElementCollector(doc).OfCategoryId(cid)
                        .WhereElementIsElementType())
                {
                    // HashSet.Add returns false for a unique id already seen, which stops a type
                    // from being listed twice.
                    if (!seenUid.Add(t.UniqueId)) continue;
                    list.Add(new SfSysInfo { Id = t.Id, Uid = t.UniqueId, Name = t.Name });
                }
            }
            return list;
        }

    }
}
