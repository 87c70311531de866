/*
 * Restores lost duct and pipe system assignments in the active Revit model, using an XML connector
 * map exported from a source model. Run reads the file and hashes its connector records into 100
 * mm grid cells. It then repeatedly collects ducts and pipes that have no MEP system, groups them
 * into physical networks through SmNetworkGrouper, and matches each network to a source system,
 * first by connector position through MatchAnyConnector and MatchPosition, then by segment
 * skeleton through SmSegmentMatcher. Networks whose elements match more than one system become
 * DeferredNet entries, and the user resolves them after the rounds end. All edits run inside one
 * TransactionGroup that is assimilated on success and rolled back on cancel or exception, and the
 * log built along the way can be saved at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace SysMapper
{
    public class ImportRunner
    {
        const int MaxRounds = 5;   // 最多循环轮次，防止死循环

        /// <summary>
        /// Returns Cancelled when the guard dialog, the file picker or the conflict dialog is
        /// cancelled, or when Revit raises OperationCanceledException. It returns Failed on an
        /// unreadable or empty data file or on any other exception, and Succeeded once the result
        /// dialog has been shown.
        /// </summary>
        public Result Run(ExternalCommandData cmdData, ref string message, ElementSet elements)
        {
            UIDocument uiDoc = cmdData.Application.ActiveUIDocument;
            Document doc = uiDoc.Document;

            try
            {
                // ---- 0. 启动前检查 ----
                if (!SmGuardDialog.Show("导入并修复", cmdData.Application.MainWindowHandle))
                    return Result.Cancelled;

                // ---- 1. 读 sysmap 文件 ----
                OpenFileDialog ofd = new OpenFileDialog
                {
                    Title = "加载系统接头数据",
                    Filter = "系统映射文件 (*.sysmap)|*.sysmap|XML 文件 (*.xml)|*.xml",
                    DefaultExt = ".sysmap"
                };
                // ShowDialog returns a nullable bool, so comparing with true also treats a null
                // result as cancellation.
                if (ofd.ShowDialog() != true) return Result.Cancelled;

                SmExportData data;
                try
                {
                    // The file is read as UTF-8 and deserialized into SmExportData. Any parse or
                    // IO error falls to the catch below and ends the command with Failed before
                    // any transaction is opened.
                    var xs = new XmlSerializer(typeof(SmExportData));
                    using (var sr = new StreamReader(ofd.FileName, Encoding.UTF8))
                        data = (SmExportData)xs.Deserialize(sr);
                    // A file that has segments but no connector records is rejected here as well,
                    // because the position index built below needs at least one record.
                    if (data == null || data.Connectors == null || data.Connectors.Count == 0)
                    {
                        TaskDialog.Show("系统映射", "数据文件为空或格式不正确");
                        return Result.Failed;
                    }
                }
                catch (Exception ex)
                {
                    TaskDialog.Show("系统映射", $"无法读取数据文件：{ex.Message}");
                    return Result.Failed;
                }

                // 304.8 mm per foot converts the tolerance to Revit internal feet. Record
                // coordinates are compared directly with connector origins, so they must already
                // be in feet. For example, 5 mm becomes about 0.0164 ft.
                double tolFeet = data.ToleranceMm / 304.8;
                var connRecords = data.Connectors;

                // ---- 2. 预建空间索引 ----
                double cellFeet = 100.0 / 304.8;
                // The spatial hash is keyed by integer cell coordinates. Each record lands in
                // exactly one cell, and records in the same cell share one list.
                var spatial = new Dictionary<(int, int, int), List<SmConnectorRecord>>();
                foreach (var cr in connRecords)
                {
                    // Math.Floor keeps negative coordinates in the correct cell, whereas a plain
                    // int cast would round toward zero. With a cell of about 0.328 ft, X = 1.0 ft
                    // gives cell 3 and X = -0.1 ft gives cell -1.
                    var cell = ((int)Math.Floor(cr.X / cellFeet), (int)Math.Floor(cr.Y / cellFeet), (int)Math.Floor(cr.Z / cellFeet));
                    if (!spatial.TryGetValue(cell, out var lst)) spatial[cell] = lst = new List<SmConnectorRecord>();
                    lst.Add(cr);
                }

                // ---- 2.5 二级匹配准备：管段骨架索引 ----
                var segIndex = SmSegmentMatcher.BuildIndex(data.Segments);

                // ---- 3. 准备日志 ----
                var sb = new StringBuilder();
                sb.AppendLine("插件版本：" + SmVersion.Display);
                sb.AppendLine("数据文件：" + Path.GetFileName(ofd.FileName));
                sb.AppendLine("来源模型：" + data.SourceFile);
                sb.AppendLine($"接头记录：{connRecords.Count} 条");
                sb.AppendLine("数据版本：" + data.Version +
                    (data.Segments != null && data.Segments.Count > 0
                        ? $"，管段骨架 {data.Segments.Count} 条（启用二级匹配，垂距容差 10mm）"
                        : "，无管段骨架（旧格式，仅接头点匹配）"));
                sb.AppendLine($"匹配容差：{data.ToleranceMm} mm");
                if (data.SrcTotalCount > 0)
                    sb.AppendLine($"源模型体检：扫描 {data.SrcTotalCount} 根，无系统 {data.SrcNoSystemCount} 根，" +
                                  $"无接头 {data.SrcNoConnCount} 根，无系统类型参数 {data.SrcNoSysTypeCount} 根");
                sb.AppendLine($"运行时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine();

                // totalFixed and totalSegMatched accumulate across rounds. totalUnmatched and
                // totalSysInvalid are overwritten each round, and skippedEmpty is never carried
                // into a total; it only feeds the loop-exit test.
                int totalFixed = 0, totalUnmatched = 0, totalSegMatched = 0, totalSysInvalid = 0, totalGroups = 0;
                // This count is taken only in round 1. It serves as the progress-bar maximum and
                // as the baseline for the final "fixed" count.
                int initGrayCount = 0;                   // 首轮扫描到的灰管总数

                // ---- 3.1 争议网络延后处理准备 ----
                var deferred = new List<DeferredNet>();
                // Holds the IDs of every element in a deferred network, so later rounds can
                // recognise those networks after regrouping and leave them alone.
                var deferredIds = new HashSet<ElementId>();
                int deferredFixed = 0, deferredSkipped = 0, deferredSkippedElems = 0;

                // ---- 进度条 ----
                SmProgressDialog.Show(cmdData.Application.MainWindowHandle, "系统映射 " + SmVersion.Display);

                // ---- 3.5 整个修复过程包进一个事务组：一个 Ctrl+Z 撤销全部改动 ----
                int processedElems = 0;
                TransactionGroup tg = new TransactionGroup(doc, "系统映射 - 系统修复");
                // Start must come before any modification, and every exit after this point passes
                // through the finally below, which closes the progress window and disposes the
                // group.
                tg.Start();
                try
                {
                    // ---- 4. 多轮修复循环 ----
                    // 每轮：当前模型灰管 → 物理网络分组 → 骨架匹配 → 修 → 提交 →
                    //       再次扫描残留灰管 → 若仍有则进入下一轮
                    // 直到：全部修完 / 无可操作余量 / 达到轮次上限
                    for (int round = 1; round <= MaxRounds; round++)
                    {
                        SmProgressDialog.SetStatus(round == 1
                            ? "正在扫描全模型灰管…"
                            : $"第{round}轮复查：正在扫描残留灰管…");
                        // This collects non-type Duct and Pipe elements that SmMEPHelper reports
                        // as having no MEP system. The same query is repeated after the loop to
                        // get the final count.
                        var grayElems = new FilteredElementCollector(doc)
                            .WherePasses(new LogicalOrFilter(
                                new ElementClassFilter(typeof(Duct)),
                                new ElementClassFilter(typeof(Pipe))))
                            .WhereElementIsNotElementType()
                            .Where(e => SmMEPHelper.GetMEPSystem(e) == null)
                            .ToList();

                        // An empty result in round 1 means nothing needed fixing; in a later round
                        // it means the previous rounds cleared everything.
                        if (grayElems.Count == 0)
                        {
                            if (round == 1) sb.AppendLine("模型中没有丢失系统的管段");
                            else sb.AppendLine($"第{round}轮复查：无残留灰管，全部修复完成 ✅");
                            break;
                        }

                        if (round == 1)
                        {
                            sb.AppendLine($"灰管总数：{grayElems.Count}");
                            initGrayCount = grayElems.Count;
                        }
                        else
                            sb.AppendLine($"── 第{round}轮复查：残留灰管 {grayElems.Count} 个 ──");

                        // Groups are rebuilt from scratch each round, so a network left partly
                        // fixed in one round can regroup differently in the next.
                        var groups = SmNetworkGrouper.GroupNetworks(doc, grayElems);
                        totalGroups += groups.Count;
                        sb.AppendLine($"物理网络分组：{groups.Count} 组");

                        int fixedCount = 0, unmatchedCount = 0, segMatchedCount = 0;
                        int sysInvalidCount = 0;   // 系统类型缺失/名称歧义
                        int skippedEmpty = 0;      // 代表元素无接头/系统未生效
                        int pickIdx = 0;

                        foreach (var networkElems in groups)
                        {
                            pickIdx++;
                            // Skipped networks are counted too, so the progress reflects networks
                            // visited rather than networks fixed.
                            processedElems += networkElems.Count;
                            SmProgressDialog.SetProgress(
                                $"第{round}轮 · 网络 {pickIdx}/{groups.Count} · 已处理 {processedElems}/{initGrayCount} 根",
                                processedElems,
                                initGrayCount);
                            // 本轮内已有元素成功修复（罕见），跳过
                            if (networkElems.Any(e => SmMEPHelper.GetMEPSystem(e) != null))
                                continue;
                            // 上一轮已被「延后争议处理」抓过的网络，本轮跳过 —— 关键！
                            // 否则 GroupNetworks 每轮重建时这些灰管仍在组内且找不到接头会被
                            // 误判 skippedEmpty，循环到最后一轮才跳出，白浪费 4 轮扫描时间。
                            if (networkElems.Any(e => deferredIds.Contains(e.Id)))
                                continue;
                            // ★★ 多图元匹配：在网络所有图元中独立匹配 → 按系统分桶
                            var sysVotes = new Dictionary<string, SmConnectorRecord>();
                            // This maps each element of the network to the record it matched, and
                            // is used only for the conflict log.
                            var elemSystems = new Dictionary<ElementId, SmConnectorRecord>(); // elemId → 真实系统

                            foreach (var elem in networkElems)
                            {
                                var conns = SmMEPHelper.GetConnectors(elem);
                                // Elements without connectors are skipped here entirely, so they
                                // get no skeleton match attempt in this voting pass.
                                if (conns.Count == 0) continue;
                                var rec = MatchAnyConnector(conns, spatial, cellFeet, tolFeet);
                                if (rec == null)
                                {
                                    // 坐标未匹配 → 二级骨架匹配
                                    var seg = SmSegmentMatcher.Match(elem, doc, segIndex, out _);
                                    if (seg != null)
                                        rec = new SmConnectorRecord
                                        {
                                            SystemName = seg.Segment.SystemName,
                                            SystemUid = seg.Segment.SystemUid,
                                            Category = seg.Segment.Category
                                        };
                                }
                                // Records without a SystemUid cannot vote. Keying by SystemUid
                                // means sysVotes.Count is the number of distinct source systems,
                                // and a later element with the same uid overwrites the earlier
                                // record.
                                if (rec?.SystemUid != null)
                                {
                                    sysVotes[rec.SystemUid] = rec;
                                    elemSystems[elem.Id] = rec;
                                }
                            }

                            // ★ 多系统争议网络：同一物理网络匹配到不止一个不同系统
                            if (sysVotes.Count >= 2)
                            {
                                // Marking every element, matched or not, lets the check near the
                                // top of the loop skip this network in all later rounds.
                                foreach (var e in networkElems) deferredIds.Add(e.Id);
                                deferred.Add(new DeferredNet { Elements = networkElems, Systems = sysVotes, ElemSystems = elemSystems });

                                sb.AppendLine($"  [网络{pickIdx}] ({networkElems.Count}根) 检出多系统"
                                    + $"（{string.Join("、", sysVotes.Values.Select(v => v.SystemName).Distinct())}），留待最后处理");
                                foreach (var g in elemSystems.GroupBy(kv => kv.Value.SystemName))
                                    sb.AppendLine($"    {g.Key}：ID " + string.Join(", ", g.Select(kv => kv.Key.IntegerValue)));
                                var noMatch = networkElems.Where(e => !elemSystems.ContainsKey(e.Id))
                                                          .Select(e => e.Id.IntegerValue).ToList();
                                if (noMatch.Count > 0) sb.AppendLine("    未匹配：ID " + string.Join(", ", noMatch));
                                continue;
                            }

                            // 选代表元素：优先有未连通接头的元素
                            Element rep = null;
                            // An element with at least one unconnected connector is an open end;
                            // the first such element becomes the representative. Otherwise the
                            // first element in the network is used.
                            foreach (var e in networkElems)
                            {
                                var c = SmMEPHelper.GetConnectors(e);
                                if (c.Count > 0 && c.Any(x => !x.IsConnected)) { rep = e; break; }
                            }
                            if (rep == null) rep = networkElems.First();
                            var repConns = SmMEPHelper.GetConnectors(rep);
                            // skippedEmpty counts this case so that the round is not judged idle;
                            // the loop can then try again in the next round.
                            if (repConns.Count == 0)
                            {
                                skippedEmpty++;
                                sb.AppendLine($"  [网络{pickIdx}] 代表元素无接头，跳过");
                                continue;
                            }

                            // For a network that reaches this point, all matched elements agree on
                            // at most one system, so the first connector match on the
                            // representative gives that system.
                            SmConnectorRecord majority = MatchAnyConnector(
                                repConns, spatial, cellFeet, tolFeet);
                            // 代表元素无匹配 → 尝试落选池（网络内其他元素）找匹配成员
                            if (majority == null)
                            {
                                // Only the first five elements of the network are tried here
                                // (fewer if the representative is among them). If one matches, it
                                // replaces the representative.
                                foreach (var alt in networkElems.Take(5))
                                {
                                    if (alt.Id == rep.Id) continue;
                                    var altConns = SmMEPHelper.GetConnectors(alt);
                                    if (altConns.Count == 0) continue;
                                    majority = MatchAnyConnector(altConns, spatial, cellFeet, tolFeet);
                                    if (majority != null) { rep = alt; repConns = altConns; break; }
                                }
                            }

                            string matchNote = null;
                            if (majority == null)
                            {
                                // 二级：逐个网络图元做骨架匹配
                                string firstReason = null;
                                // Skeleton matching walks every element in order, and the first
                                // element that matches becomes the representative. firstReason
                                // keeps only the first failure message, which goes into the log if
                                // no element matches.
                                foreach (var e in networkElems)
                                {
                                    var seg = SmSegmentMatcher.Match(e, doc, segIndex, out var why);
                                    if (seg != null)
                                    {
                                        majority = new SmConnectorRecord
                                        {
                                            SystemName = seg.Segment.SystemName,
                                            SystemUid = seg.Segment.SystemUid,
                                            Category = seg.Segment.Category
                                        };
                                        rep = e;            // ← 改写代表元素为骨架匹配到的那根
                                        matchNote = seg.Note;
                                        segMatchedCount++;
                                        break;
                                    }
                                    if (firstReason == null) firstReason = why;
                                }
                                // When at least one element was tried and none matched, matchNote
                                // carries that failure reason into the "unmatched" log line.
                                if (majority == null && firstReason != null) matchNote = firstReason;
                            }

                            if (majority == null)
                            {
                                unmatchedCount++;
                                sb.AppendLine($"  [网络{pickIdx}] ({networkElems.Count}根) 未匹配" + (matchNote != null ? " - " + matchNote : ""));
                                continue;
                            }

                            // The lookup is by the record's system uid and name. A null result
                            // means the target model has no usable system type for it, so the
                            // network is logged and left gray.
                            var sysType = SmMEPHelper.FindSystemType(doc, majority.SystemUid, majority.SystemName);
                            if (sysType == null)
                            {
                                sysInvalidCount++;
                                sb.AppendLine($"  [网络{pickIdx}] 系统类型「{majority.SystemName}」缺失或名称歧义");
                                continue;
                            }

                            var sysInfo = new SmSysInfo { Id = sysType.Id, Uid = sysType.UniqueId, Name = sysType.Name };

                            // Only the representative is passed to FixOneElement. Success is then
                            // judged by re-reading that element's system rather than by the
                            // returned text.
                            string result = SmFixerCore.FixOneElement(doc, rep, sysInfo);
                            bool applied = SmMEPHelper.GetMEPSystem(rep) != null;
                            // A fix that did not take effect counts as skippedEmpty, which keeps
                            // the loop running for another round.
                            if (applied) fixedCount++; else skippedEmpty++;
                            sb.AppendLine($"  [网络{pickIdx}] ({networkElems.Count}根) 代表ID={rep.Id.IntegerValue}: {result} -> {majority.SystemName}"
                                + (matchNote != null ? $" [{matchNote}]" : "")
                                + (applied ? "" : " [验证:系统未生效]"));
                        }

                        // 本轮效果统计
                        totalFixed += fixedCount;
                        totalUnmatched = unmatchedCount;          // 只反映最后一轮的未匹配数
                        totalSegMatched += segMatchedCount;
                        totalSysInvalid = sysInvalidCount;

                        // 若本轮连一个坐标匹配数据都没有可操作的，再循环也无用
                        if (fixedCount == 0 && unmatchedCount == 0 && sysInvalidCount == 0 && skippedEmpty == 0)
                        {
                            sb.AppendLine($"第{round}轮无任何可操作项，结束循环");
                            break;
                        }
                    }

                    // ---- 4.5 争议网络延后处理：所有接头/骨架匹配都做完之后，再弹窗 ----
                    if (deferred.Count > 0)
                        SmProgressDialog.SetStatus($"正在处理 {deferred.Count} 个多系统争议网络，请在弹窗中选择…");
                    // Deferred networks are handled only after every matching round has finished,
                    // so the dialogs do not interrupt the progress loop.
                    foreach (var net in deferred)
                    {
                        // 按系统 Uid 去重
                        var sysList = net.Systems.Values
                            .GroupBy(v => v.SystemUid)
                            .Select(g => g.First())
                            .ToList();
                        string conflictNames = string.Join("、", sysList.Select(v => v.SystemName));

                        var td = new TaskDialog("系统映射 - 发现多个系统")
                        {
                            MainInstruction = "原管网含有多个系统，但整路只能映射一个系统",
                            MainContent = $"该路灰管（{net.Elements.Count}根）在源模型中分属：{conflictNames}\n\n"
                                        + "整路只能映射一个系统，映射后其余系统会被覆盖。请选择："
                        };
                        // Revit 最多支持 4 个命令链接：只列前 3 个系统，系统 ≤3 个时再加一个「跳过」
                        var shownSys = sysList.Take(3).ToList();
                        // Command link ids start at 1001 and are cast back to TaskDialogResult
                        // below, so index i maps to result 1001 + i. With two systems, the system
                        // links are 1001 and 1002 and the skip link is 1003; picking 1002 gives
                        // chosenIdx 1.
                        for (int i = 0; i < shownSys.Count; i++)
                            td.AddCommandLink((TaskDialogCommandLinkId)(1001 + i), "映射为「" + shownSys[i].SystemName + "」");
                        // With four or more systems, all three links are systems and there is no
                        // skip link; any result outside the shown range is then treated as skip.
                        if (sysList.Count <= 3)
                            td.AddCommandLink((TaskDialogCommandLinkId)(1001 + shownSys.Count), "跳过该路管线（不修，保持灰色）");
                        td.CommonButtons = TaskDialogCommonButtons.Cancel;
                        td.DefaultButton = TaskDialogResult.Cancel;

                        TaskDialogResult picked = td.Show();
                        // Cancel on any conflict dialog rolls back the whole group, including
                        // fixes from the earlier rounds. The finally block still closes the
                        // progress window and disposes the group before the method returns.
                        if (picked == TaskDialogResult.Cancel)
                        {
                            // 用户明确要求「取消 → 所有改动一个都不留」
                            tg.RollBack();
                            TaskDialog.Show("系统映射", "已取消本次修复，所有改动已撤回（等于本次插件没有运行过）");
                            return Result.Cancelled;
                        }
                        var skipPick = (TaskDialogResult)(1001 + shownSys.Count);
                        if (sysList.Count <= 3 && picked == skipPick)
                        {
                            deferredSkipped++; deferredSkippedElems += net.Elements.Count;
                            sb.AppendLine($"  [争议网络] ({net.Elements.Count}根) 含 {conflictNames}，按你要求跳过");
                            continue;
                        }

                        // Subtracting 1001 turns the result back into an index into shownSys.
                        // Cancel has already been handled, so only other out-of-range results
                        // reach the check below.
                        int chosenIdx = (int)picked - 1001;
                        if (chosenIdx < 0 || chosenIdx >= shownSys.Count)
                        {
                            // 用户没选（关掉弹窗），视为跳过
                            deferredSkipped++; deferredSkippedElems += net.Elements.Count;
                            sb.AppendLine($"  [争议网络] ({net.Elements.Count}根) 未选择系统，按跳过处理");
                            continue;
                        }
                        var chosen = shownSys[chosenIdx];
                        var sysType = SmMEPHelper.FindSystemType(doc, chosen.SystemUid, chosen.SystemName);
                        if (sysType == null)
                        {
                            deferredSkipped++; deferredSkippedElems += net.Elements.Count;
                            sb.AppendLine($"  [争议网络] 系统类型「{chosen.SystemName}」缺失或名称歧义，未修复");
                            continue;
                        }
                        var sysInfo = new SmSysInfo { Id = sysType.Id, Uid = sysType.UniqueId, Name = sysType.Name };

                        // 代表元素：优先选有未连通接头的元素
                        Element rep = null;
                        // The representative is chosen by the same open-end rule as in the rounds,
                        // and only that element is passed to FixOneElement.
                        foreach (var e in net.Elements)
                        {
                            var c = SmMEPHelper.GetConnectors(e);
                            if (c.Count > 0 && c.Any(x => !x.IsConnected)) { rep = e; break; }
                        }
                        if (rep == null) rep = net.Elements.First();

                        string result = SmFixerCore.FixOneElement(doc, rep, sysInfo);
                        bool applied = SmMEPHelper.GetMEPSystem(rep) != null;
                        if (applied) deferredFixed++;
                        sb.AppendLine($"  [争议网络] ({net.Elements.Count}根) 代表ID={rep.Id.IntegerValue}: {result} -> {chosen.SystemName}（原含 {conflictNames}）"
                                    + (applied ? "" : " [验证:系统未生效]"));
                    }

                    // ---- 4.9 全部成功 → 提交事务组（一个撤销包含所有轮次改动）----
                    var txStatus = tg.Assimilate();
                    sb.AppendLine();
                    sb.AppendLine($"事务组提交状态：{txStatus}");
                    if (txStatus != TransactionStatus.Committed)
                        sb.AppendLine("⚠ 事务组未正常提交，撤销列表将显示零散步骤");
                }
                catch
                {
                    // 🔴 修复任何环节失败（异常/中途取消）→ 撤回所有已完成的修复
                    try { tg.RollBack(); } catch { }
                    throw;   // 重新抛出，让下层 catch 统一处理（Cancel / 报错）
                }
                finally
                {
                    SmProgressDialog.CloseWin();
                    // Disposal is guarded because the group may already have been rolled back or
                    // assimilated.
                    try { tg.Dispose(); } catch { }
                }

                // ---- 5. 统计最终残留（只看这一次，不混入本轮处理量）----
                var finalGray = new FilteredElementCollector(doc)
                    .WherePasses(new LogicalOrFilter(
                        new ElementClassFilter(typeof(Duct)),
                        new ElementClassFilter(typeof(Pipe))))
                    .WhereElementIsNotElementType()
                    .Where(e => SmMEPHelper.GetMEPSystem(e) == null)
                    .ToList();
                int finalCount = finalGray.Count;
                bool hasRemaining = finalCount > 0;
                // If the model had no gray elements at the start, both counts are zero and changed
                // is zero. Elements that gained a system for any reason since round 1 are also
                // counted here.
                int changed = initGrayCount - finalCount;

                if (hasRemaining)
                {
                    sb.AppendLine();
                    sb.AppendLine($"⚠ 最终复查：仍有 {finalCount} 个灰管未能修复，请手动修改");
                }
                else
                {
                    sb.AppendLine("最终复查：全部修复完成 ✅");
                }

                // ---- 5.1 拆分剩余灰管：优先用「源模型体检」的真实数据计算「应可修复」----
                bool hasSourceStats = data.SrcTotalCount > 0;
                // Elements that had no system in the source model, and those the user chose to
                // skip, are taken away from the remainder. For example, 40 remaining, 30 with no
                // source system and 5 skipped gives about 5 that could be fixed. The result is
                // clamped at zero because the two counts come from different models.
                int realFixable = hasRemaining && hasSourceStats
                    ? Math.Max(0, finalCount - data.SrcNoSystemCount - deferredSkippedElems)
                    : finalCount;   // 无体检数据时整体视为应可修复

                // ---- 6. 构建结果弹窗 ----
                var details = new StringBuilder();
                details.AppendLine("【本次修复】");
                details.AppendLine($"  修复管段：{changed} 根 / 修复前灰管 {initGrayCount} 根");
                details.AppendLine($"  涉及网络：{totalGroups} 组（骨架匹配 {totalSegMatched} 组）");
                if (deferred.Count > 0)
                    details.AppendLine($"  多系统争议网络：{deferred.Count} 组" +
                        $"（按你选择映射 {deferredFixed} 组，跳过 {deferredSkipped} 组）");
                details.AppendLine();
                details.AppendLine("【剩余未修复】");
                details.AppendLine($"  当前灰管：{finalCount} 根");
                if (deferredSkippedElems > 0)
                    details.AppendLine($"  其中按你要求跳过的争议管段：{deferredSkippedElems} 根");
                if (hasSourceStats)
                {
                    details.AppendLine($"  ├ 源模型导出时本就无系统：{data.SrcNoSystemCount} 根（无数据可依，修不了）");
                    details.AppendLine($"  └ 其余疑似应可修复：约 {realFixable} 根");
                }
                details.AppendLine();
                details.AppendLine("【未匹配原因】");
                // These two figures come from the last round only, not from all rounds.
                details.AppendLine($"  坐标/骨架均未匹配：{totalUnmatched} 组");
                details.AppendLine($"  系统类型缺失或歧义：{totalSysInvalid} 组");
                details.AppendLine();

                if (hasSourceStats)
                {
                    details.AppendLine("【源模型体检（导出时）】");
                    details.AppendLine($"  扫描风管与管道 {data.SrcTotalCount} 根，其中无系统 {data.SrcNoSystemCount} 根、" +
                                       $"无接头 {data.SrcNoConnCount} 根、无系统类型参数 {data.SrcNoSysTypeCount} 根");
                    details.AppendLine();
                }

                // 剩余灰管结论（明确区分「修不了」和「忘记修」）
                if (hasRemaining)
                {
                    // Without source statistics, realFixable equals finalCount, so every remaining
                    // element is reported as one that could be fixed.
                    if (hasSourceStats && realFixable == 0)
                        details.AppendLine("✅ 剩余灰管均为源模型本就无系统的管段，已达可修复上限");
                    else
                        details.AppendLine($"⚠ 仍有约 {realFixable} 根灰管疑似应可修复但未成功，请手动检查");
                }
                else
                {
                    details.AppendLine("全部修复完成 ✅");
                }
                details.AppendLine();
                details.AppendLine("点击左下角「导出详细日志」可保存完整明细");

                var resultDialog = new TaskDialog("系统映射 - 结果")
                {
                    MainInstruction = "风管 / 管道系统修复完成  【" + SmVersion.Display + "】",
                    MainContent = details.ToString()
                };
                resultDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "导出详细日志");

                var dlgResult = resultDialog.Show();
                // CommandLink1 is the only command link added above. Closing the dialog returns
                // a different result, and no log is written.
                if (dlgResult == TaskDialogResult.CommandLink1)   // 用户点了「导出详细日志」
                {
                    // The suggested file name carries the current timestamp, so repeated runs do
                    // not propose the same name.
                    var sfd = new SaveFileDialog
                    {
                        Title = "保存修复日志",
                        Filter = "文本文件 (*.txt)|*.txt",
                        DefaultExt = ".txt",
                        FileName = $"系统映射修复日志_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
                    };
                    if (sfd.ShowDialog() == true)
                    {
                        // A log that cannot be written is reported here; the committed fix stays.
                        try
                        {
                            // The log written here is the full StringBuilder from the whole run,
                            // which is more detailed than the summary dialog.
                            File.WriteAllText(sfd.FileName, sb.ToString(), Encoding.UTF8);
                            TaskDialog.Show("系统映射", "日志已保存至：\n" + sfd.FileName);
                        }
                        catch (Exception ex) { TaskDialog.Show("系统映射", $"日志保存失败：{ex.Message}"); }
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
                // Reached after the group has already been rolled back and disposed, so no partial
                // fixes remain in the model.
                TaskDialog.Show("系统映射", $"错误：{ex.Message}");
                return Result.Failed;
            }
        }

        // ---- 单点匹配返回精确记录（直接用导出时记下的原始系统数据）----
        static SmConnectorRecord MatchAnyConnector(
            System.Collections.Generic.IList<Connector> conns,
            Dictionary<(int, int, int), List<SmConnectorRecord>> spatial,
            double cellFeet, double tolFeet)
        {
            // Connectors are tried in the order given, and the first one that lies within
            // tolerance of any record decides the result; the nearest record is not sought.
            foreach (var conn in conns)
            {
                var rec = MatchPosition(conn, spatial, cellFeet, tolFeet);
                if (rec != null) return rec;
            }
            return null;
        }

        /// <summary>
        /// 坐标匹配：返回精确记录（含原始系统数据）。
        /// </summary>
        static SmConnectorRecord MatchPosition(
            Connector conn,
            Dictionary<(int, int, int), List<SmConnectorRecord>> spatial,
            double cellFeet, double tolFeet)
        {
            // The neighbour search covers only the connector's cell and the 26 cells around it.
            // Records are therefore reachable only when the tolerance does not exceed one cell
            // (100 mm).
            var p = conn.Origin;
            int cx0 = (int)Math.Floor(p.X / cellFeet);
            int cy0 = (int)Math.Floor(p.Y / cellFeet);
            int cz0 = (int)Math.Floor(p.Z / cellFeet);

            for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            for (int dz = -1; dz <= 1; dz++)
            {
                if (!spatial.TryGetValue((cx0 + dx, cy0 + dy, cz0 + dz), out var nc))
                    continue;
                foreach (var cr in nc)
                {
                    // Each axis is tested on its own, so the match region is a cube with
                    // half-width tolFeet rather than a sphere. With a 5 mm tolerance, a record 4
                    // mm off on each of the three axes still matches.
                    if (Math.Abs(p.X - cr.X) > tolFeet) continue;
                    if (Math.Abs(p.Y - cr.Y) > tolFeet) continue;
                    if (Math.Abs(p.Z - cr.Z) > tolFeet) continue;
                    // The first record inside the cube is returned, and which one that is depends
                    // on cell order and list order, not on distance.
                    return cr;   // ← 返回精确记录
                }
            }
            return null;
        }

        /// <summary>
        /// Systems is keyed by SystemUid and holds at least two entries. Elements is the whole
        /// network as grouped in the round where the conflict was found.
        /// </summary>
        class DeferredNet
        {
            public List<Element> Elements;
            public Dictionary<string, SmConnectorRecord> Systems;
            public Dictionary<ElementId, SmConnectorRecord> ElemSystems;
        }
    }
}
