/*
 * Removes a jog from a straight pipe, duct or cable-tray run in Revit. A jog here is two elbows
 * joined by a short middle run, with parallel straights leading away on each side. Execute asks
 * the user to pick an element, and Analyze finds the elbow on the clicked side. Analyze then walks
 * the connector chain to a partner elbow and returns a StraightenResult naming the anchor straight
 * that stays and the mover straight that goes. ExecuteStraighten, inside one transaction, deletes
 * the jog and moves the network beyond it sideways onto the anchor's axis. It then stretches the
 * anchor to meet that network and reconnects by connector position. All methods append to the
 * shared _diag list and Analyze may set _userHint; both are reset after each pick, and FlushDiag
 * writes _diag to a temp file on every exit path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Attributes;

namespace MEPStraighten
{
    /// <summary>
    /// Manual transaction mode lets Execute wrap every edit in one named transaction, so the whole
    /// straightening commits or rolls back as a single undo step.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Straighten : IExternalCommand
    {
        // 诊断日志：每次执行生成 %TEMP%\MEPStraighten_diag.txt，
        // 成功/失败都会写，用来定位“为何有时有效有时无效”
        private List<string> _diag;
        /// <summary>
        /// Set only by Analyze, and only for failures the user can correct by clicking differently;
        /// when it is non-empty, Execute shows it instead of the raw diagnostic dump.
        /// </summary>
        private string _userHint; // 可对用户解释的原因（如点击位置不明确）

        /// <summary>
        /// Runs pick, Analyze, snapshot, ExecuteStraighten, then a logging pass, committing at the
        /// end. Warnings and user cancels return Cancelled, an aborted plan returns a warning, and
        /// any other exception returns Failed with the last diagnostic lines.
        /// </summary>
        public Result Execute(ExternalCommandData cmdData, ref string message, ElementSet elements)
        {
            UIDocument uiDoc = cmdData.Application.ActiveUIDocument;
            Document doc = uiDoc.Document;

            // Pressing Esc during PickObject raises OperationCanceledException, which the first
            // catch turns into Result.Cancelled without a message.
            try
            {
                // 用户先点击要拉直的弯头或管段
                Reference pickRef = uiDoc.Selection.PickObject(ObjectType.Element, "点击翻弯处的弯头或管段（靠近哪个弯头就调直哪一边）");
                Element startElem = doc.GetElement(pickRef);
                // The pick point can be null; Analyze only needs it when a straight segment rather
                // than an elbow was picked, and then fails with a user hint.
                XYZ clickPt = pickRef.GlobalPoint; // 拾取点
                if (startElem == null) return Warn("未选中有效构件");

                // The log list is created only after a successful pick, and every helper that logs
                // assumes it exists. Analyze and everything after it must therefore run below this
                // line, while FlushDiag tolerates a null list.
                _diag = new List<string>();
                _userHint = null;
                // 分析翻弯结构
                StraightenResult result = Analyze(startElem, clickPt);
                if (result == null)
                {
                    // The log is written to disk before the dialog opens, so the file exists while
                    // the user reads the message.
                    FlushDiag();
                    if (!string.IsNullOrEmpty(_userHint))
                        return Warn(_userHint);
                    return Warn("未检测到翻弯结构（诊断信息）\n" + string.Join("\n", _diag));
                }

                // 点击时的网络快照（仅用于诊断）
                List<ElementId> shiftIds;
                try
                {
                    // The snapshot only records the network as it was at click time; any failure
                    // in it is logged and ignored so it cannot block the edit.
                    SnapshotNetwork(startElem);
                }
                catch (Exception ex)
                {
                    _diag.Add("网络快照失败(不影响执行): " + ex.Message);
                }

                // If ExecuteStraighten throws, for example StraightenAbortedException for a
                // too-large or pinned network, control leaves the using block before Commit. The
                // disposed transaction is then rolled back and nothing is changed.
                using (Transaction trans = new Transaction(doc, "管线拉直"))
                {
                    trans.Start();
                    // Returns the IDs that were moved (empty when no shift was needed), so the
                    // logging pass can inspect the moved side's connectors.
                    shiftIds = ExecuteStraighten(doc, result);
                    try
                    {
                        // Regenerating before logging makes connector origins and connection flags
                        // reflect the moves and curve change, not stale pre-edit values.
                        doc.Regenerate();
                        LogJoinState(doc, result, shiftIds);
                        _diag.Add("步骤: 接回点记录完成，准备提交");
                    }
                    catch (Exception ex)
                    {
                        _diag.Add("记录环节异常(仍尝试提交): " + ex.Message);
                    }
                    // The logging block above swallows its own errors, so a logging failure never
                    // prevents the commit.
                    trans.Commit();
                    _diag.Add("步骤: 提交成功");
                }

                FlushDiag();
                TaskDialog.Show("管线拉直", "翻弯已取消，管线已拉直（直线位置以点击侧为准）\n诊断日志: " + DiagPath());
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                FlushDiag();
                return Result.Cancelled;
            }
            catch (StraightenAbortedException ex)
            {
                FlushDiag();
                return Warn(ex.Message + "\n诊断日志: " + DiagPath());
            }
            catch (Exception ex)
            {
                FlushDiag();
                // Only the last 12 log entries go into the dialog to keep it readable; the full
                // trail is in the file at DiagPath.
                string tail = (_diag != null && _diag.Count > 0)
                    ? "\n…末尾诊断:\n" + string.Join("\n", _diag.Skip(Math.Max(0, _diag.Count - 12)))
                    : "";
                TaskDialog.Show("管线拉直", "错误：" + ex.Message + "\n诊断日志: " + DiagPath() + tail);
                return Result.Failed;
            }
        }

        /// <summary>
        /// 分析从一个元素出发的翻弯结构。
        /// 用户点击管段时，按点击位置向靠近的一侧查找最近的弯头，
        /// 沿连接链最多查找 15 步。
        /// </summary>
        private StraightenResult Analyze(Element start, XYZ clickPt)
        {
            // Resolves the target elbow first, directly or by walking from a clicked segment
            // toward the nearer end. It then tries each of the elbow's two connectors as the
            // direction toward a partner elbow. The first direction that yields a partner elbow,
            // parallel outer straights and a branch-free middle run wins.
            _diag.Add($"起点: {GetTypeName(start)} 连接件数={GetConnectors(start).Count}");

            // 如果起点不是弯头，就沿管段向点击的一侧查找
            Element startElbow;
            // A clicked elbow is used as is; the click point only matters when a straight segment
            // is picked.
            if (IsElbow(start))
            {
                startElbow = start;
            }
            else
            {
                // ── 按“点击位置”自动判定方向 ──
                var loc = start.Location as LocationCurve;
                Curve crv = loc?.Curve;
                // Elements without a curve location, such as a fitting that is not an elbow,
                // cannot be resolved by click side and fail here.
                if (crv == null) { _diag.Add("失败: 管段无有效定位曲线"); return null; }
                XYZ ep0 = crv.GetEndPoint(0), ep1 = crv.GetEndPoint(1);
                XYZ segDir = ep1 - ep0;
                double segLen = segDir.GetLength();
                if (segLen < 1e-6) { _diag.Add("失败: 管段长度为 0"); return null; }
                XYZ segUnit = segDir / segLen;
                if (clickPt == null)
                {
                    _userHint = "未能获取拾取点坐标，请直接点击弯头。";
                    _diag.Add("失败: GlobalPoint 为空");
                    return null;
                }
                // 垂足距离诊断：拾取点不在管段上就不该继续猜
                double alongLine = (clickPt - ep0).DotProduct(segUnit);
                // Splits the click offset into a distance along the segment and a perpendicular
                // distance. For a segment from (0,0,0) to (10,0,0) and a click at (3,2,0), along
                // is 3 ft and perpendicular is 2 ft.
                double perpDist = (clickPt - ep0 - segUnit * alongLine).GetLength();
                _diag.Add($"垂足沿线 s={alongLine:F3}ft / 管长{segLen:F3}ft，垂距={perpDist:F3}ft");
                // Clicks more than 10 ft off the segment axis are rejected, because the side
                // decision would then rest on a point not really on the pipe.
                if (perpDist > 10.0)
                {
                    _userHint = "拾取点离管段过远，判定不可靠。\n请重新点击管段，或直接点击弯头。";
                    _diag.Add("失败: 拾取点垂距超限");
                    return null;
                }
                // The along distance is clamped to the segment so ratio stays in 0..1. On a 10 ft
                // pipe, a click at along = 3.2 gives ratio 0.32 and chooses endpoint 0, and a
                // click before the start gives ratio 0, also endpoint 0.
                double param = Math.Max(0, Math.Min(segLen, alongLine));
                double ratio = param / segLen;
                // 点击在中点附近(±2%) = 无法判定哪边→报错(不猜默认)
                if (Math.Abs(ratio - 0.5) <= 0.02)
                {
                    _userHint = "点击位置在管段正中间，无法判定调直哪一边。\n请点击靠近翻弯的位置，或直接点击弯头。";
                    _diag.Add("失败: 点击在管段正中间(±2%)");
                    return null;
                }
                XYZ targetPt = ratio < 0.5 ? ep0 : ep1;
                Connector clickConn = null;
                double minDist = double.MaxValue;
                // The connector whose origin is closest to the chosen endpoint is treated as the
                // clicked end; this is a nearest match, not an exact one.
                foreach (Connector c in GetConnectors(start))
                {
                    double d = c.Origin.DistanceTo(targetPt);
                    if (d < minDist) { minDist = d; clickConn = c; }
                }
                // Only the first physical neighbor on that connector is followed; insulation and
                // system elements are skipped by GetSingleNeighbor.
                Element neighbor = clickConn != null ? GetSingleNeighbor(start, clickConn) : null;
                if (neighbor == null)
                {
                    _userHint = "点击的那一端没有连接的构件。\n请点击靠近翻弯的一侧，或直接点击弯头。";
                    _diag.Add("失败: 点击侧连接件无物理邻居");
                    return null;
                }
                // The walk starts at the neighbor and is told it came from the clicked segment, so
                // it heads away from it and stops at the first elbow, a dead end or 15 elements.
                var followClick = WalkChain(neighbor, start.Id, 15);
                // WalkChain stops when it adds an elbow, so any elbow in the path is its last
                // element.
                startElbow = followClick.FirstOrDefault(IsElbow);
                if (startElbow == null)
                {
                    _diag.Add($"失败: 点击侧({(ratio < 0.5 ? "端点0" : "端点1")})方向 15 步内未找到弯头，路径: {DescribePath(followClick)}");
                    return null;
                }
                _diag.Add("解析: 点击侧弯头 = " + DescribeElement(startElbow));
            }

            // 从目标弯头的两个连接件方向分别沿连接链查找对侧弯头
            var connList = GetConnectors(startElbow);
            if (connList.Count != 2)
            {
                _diag.Add($"失败: 目标弯头连接件数={connList.Count}(≠2)");
                return null;
            }

            Element partnerElbow = null, outerA = null, outerB = null;
            List<Element> middleElements = null;
            int dirIdx = 0;
            // Each connector of the target elbow is tried as the path toward the partner elbow,
            // and the other connector's neighbor becomes the anchor straight. The loop breaks on
            // the first direction that passes every check.
            foreach (var conn in connList)
            {
                string dirTag = $"方向{++dirIdx}[{conn.ConnectorType}]";
                if (conn.ConnectorType == ConnectorType.AnyEnd)
                    dirTag += $"@({conn.Origin.X:F2},{conn.Origin.Y:F2},{conn.Origin.Z:F2})";
                // A connector with no physical neighbor is an open end and cannot lead to a
                // partner elbow.
                Element firstNb = GetSingleNeighbor(startElbow, conn);
                if (firstNb == null) { _diag.Add($"{dirTag}: 无物理邻居，跳过"); continue; }
                // The walk heads away from the target elbow; the returned path holds the middle
                // run and, if one was found within 15 steps, ends with the partner elbow.
                var chainC = WalkChain(firstNb, startElbow.Id, 15);
                Element elbowC = chainC.FirstOrDefault(IsElbow);
                if (elbowC == null)
                {
                    _diag.Add($"{dirTag}: 15步内无对侧弯头，路径: {DescribePath(chainC)}");
                    continue;
                }
                // Everything before the partner elbow is the middle run. For a path [pipe,
                // coupling, pipe, elbow] the middle run holds three elements, and for [elbow]
                // alone it is empty because the elbows touch.
                var midSeg = chainC.TakeWhile(e => !IsElbow(e)).ToList();

                // conn 是目标弯头的两个连接件之一，取另一个连接件的邻居
                Connector anotherConn = connList.First(x => !ReferenceEquals(x, conn));
                Element anotherFirst = GetSingleNeighbor(startElbow, anotherConn);
                // 对侧弯头外侧的直线段（排除中间段一侧）
                Element outerC = FindOuterLine(elbowC, midSeg.Count > 0 ? midSeg.Last().Id : startElbow.Id);
                if (anotherFirst == null || outerC == null)
                {
                    _diag.Add($"{dirTag}: 外侧线缺失(self={anotherFirst!=null},partner={outerC!=null})");
                    continue;
                }
                // Both outer pieces must be pipes, ducts or cable trays, because the anchor's
                // curve is rewritten and the mover's direction and endpoints are measured.
                if (!IsLineSegment(anotherFirst) || !IsLineSegment(outerC))
                {
                    _diag.Add($"{dirTag}: 外侧不是直线段"); continue;
                }
                // 平行校验：外侧两条应该是平行的直管
                XYZ dir1 = GetLineDirection(anotherFirst);
                XYZ dir2 = GetLineDirection(outerC);
                if (dir1 == null || dir2 == null) { _diag.Add($"{dirTag}: 外侧线无方向"); continue; }
                // |dot| ≥ 0.985 allows roughly a 10° misalignment, and the absolute value accepts
                // straights drawn in opposite directions as parallel.
                if (Math.Abs(dir1.DotProduct(dir2)) < 0.985)
                {
                    _diag.Add($"{dirTag}: 平行校验未过(dot={dir1.DotProduct(dir2):F3})"); continue;
                }
                // A middle element with more than two physical references, such as a tee with
                // three neighbors, means the jog carries a branch that deleting it would cut off.
                bool haveBranch = false;
                foreach (Element testE in midSeg)
                    if (CountTotalConnections(testE) > 2) { haveBranch = true; break; }
                if (haveBranch) { _diag.Add($"{dirTag}: 中间段存在分支构件，跳过"); continue; }

                _diag.Add($"{dirTag}: 配对成功");
                partnerElbow = elbowC;
                middleElements = midSeg;
                outerA = anotherFirst;
                outerB = outerC;
                break;
            }
            if (partnerElbow == null)
            {
                _diag.Add("失败: 目标弯头两个方向都配不出翻弯（需：对侧弯头 + 两侧外延直管平行）");
                return null;
            }
            _diag.Add($"配对成功: 目标弯头={DescribeElement(startElbow)} 伙伴={DescribeElement(partnerElbow)} 中间{middleElements.Count}段");
            // ElbowA is always the clicked-side elbow, and OuterA is the straight on its far side
            // from the partner, which ExecuteStraighten keeps as the anchor.
            return new StraightenResult
            {
                ElbowA = startElbow,
                ElbowB = partnerElbow,
                MiddleElements = middleElements,
                OuterA = outerA,
                OuterB = outerB
            };
        }

        /// <summary>
        /// 执行调直操作：删除翻弯，平移对侧网络，延长 anchor 并接回。
        /// 返回平移过的构件 ID
        /// </summary>
        private List<ElementId> ExecuteStraighten(Document doc, StraightenResult result)
        {
            // The anchor straight keeps its outer end fixed. The mover straight, both elbows and
            // the middle run are deleted, along with a straight far fitting if there is one. The
            // network beyond is moved perpendicular to the anchor axis, and the anchor is
            // stretched to where the mover's outer end projects onto it. All planning, including
            // the abort checks, happens before the first deletion.
            Element anchor = result.OuterA;   // 目标弯头另一侧的外延直管（anchor）
            Element mover = result.OuterB;   // C 侧外延直管
            Element targetElbow = result.ElbowA;
            Element farElbow = result.ElbowB;
            // Without two straight outer pieces no direction or shift can be computed; deletion
            // still happens, but the move, extension and reconnection are skipped through
            // hasGeometry.
            bool haveDir = anchor != null && mover != null
                           && IsLineSegment(anchor) && IsLineSegment(mover);

            XYZ anchorFixed = XYZ.Zero;   // anchor 外端（固定不动）
            XYZ moverEnd = XYZ.Zero;      // mover 外端
            XYZ dirA = XYZ.Zero;
            XYZ shift = XYZ.Zero;         // 对侧网络的平移向量
            bool hasGeometry = false;

            if (haveDir)
            {
                XYZ anchorNear = GetConnectorPosition(anchor, targetElbow.Id);
                anchorFixed = GetEndpointAwayFrom(anchor, targetElbow.Id);
                // dirA points from the anchor's fixed outer end toward the elbow-side end, which
                // is the direction in which the anchor will grow.
                dirA = (anchorNear - anchorFixed).Normalize();

                XYZ moverNear = GetConnectorPosition(mover, farElbow.Id);
                moverEnd = GetEndpointAwayFrom(mover, farElbow.Id);

                // 平移向量 = 两个接缝点之差去掉 anchor 轴向分量
                shift = anchorNear - moverNear;
                // Removing the axial component leaves only the sideways offset. With anchorNear
                // (0,0,0), dirA (1,0,0) and moverNear (0.5,0,1), the raw difference (-0.5,0,-1)
                // becomes (0,0,-1), so the far side drops 1 ft onto the anchor axis and the 0.5 ft
                // axial gap is closed by lengthening the anchor.
                shift -= dirA * dirA.DotProduct(shift);
                hasGeometry = true;
            }

            // farFitting = mover 另一端连着的管件
            Element farFitting = mover != null ? FindFarFitting(mover, farElbow.Id) : null;

            // 远端管件不是两连接件直通件（分叉或转向）时保留，否则删除
            bool keepFarFitting = false;
            // The fitting found is the first fitting on the mover other than the partner elbow,
            // normally the one at the mover's outer end.
            if (farFitting != null)
            {
                var farConns = GetConnectors(farFitting);
                // A fitting with a count other than two connectors (such as a tee) or one that
                // turns (an elbow) is kept, and the anchor is joined to it. A straight
                // two-connector fitting is deleted so the lengthened anchor runs through its
                // place.
                keepFarFitting = farConns.Count != 2 || ChangesDirection(farConns);
                _diag.Add("远端管件: " + DescribeElement(farFitting) + " → " + (keepFarFitting ? "保留(anchor插回)" : "删除"));
            }

            // 接回对象：保留的远端管件，或被删构件外侧的下一个构件
            Element nearestOuterB = null;
            // The reconnection target is the element that will sit at the anchor's new end: the
            // kept far fitting, the element beyond a deleted far fitting, or the element beyond
            // the mover. Null means the far side is an open end.
            if (mover != null)
            {
                if (farFitting != null)
                    nearestOuterB = keepFarFitting ? farFitting : FindNeighborOtherThan(farFitting, mover.Id);
                else
                    nearestOuterB = FindNeighborOtherThan(mover, farElbow.Id);
            }
            _diag.Add(nearestOuterB != null
                ? "接回对象: " + DescribeElement(nearestOuterB)
                : "接回对象: 无（对侧为开放端，无需接回）");

            // 待删集合：两个弯头、中间段、mover、不保留的远端管件
            var deleteIds = new HashSet<ElementId>();
            // This set is used only to decide which existing anchor connections still need
            // restoring; the actual delete list is built again below.
            deleteIds.Add(result.ElbowA.Id);
            deleteIds.Add(result.ElbowB.Id);
            foreach (Element e in result.MiddleElements) deleteIds.Add(e.Id);
            if (mover != null) deleteIds.Add(mover.Id);
            if (farFitting != null && !keepFarFitting) deleteIds.Add(farFitting.Id);

            // 记录 anchor 上原有的、不在待删集合里的连接及其位置，延长后再显式接回
            List<XYZ> keptJoinPositions = new List<XYZ>();
            List<Element> keptJoinTargets = new List<Element>();
            // Joins on the anchor's other connectors, usually at its fixed end, are recorded by
            // position before anything is deleted or moved, so TryConnectAtJoin can match
            // connectors by coordinate afterwards.
            if (anchor != null)
            {
                foreach (Connector anchorConn in GetConnectors(anchor))
                {
                    XYZ position;
                    bool isConnected;
                    // A connector whose origin or connection flag cannot be read is skipped rather
                    // than failing the whole command.
                    try { position = anchorConn.Origin; isConnected = anchorConn.IsConnected; }
                    catch { continue; }
                    if (!isConnected) continue;
                    Element target = null;
                    foreach (Connector tc in anchorConn.AllRefs)
                    {
                        Element t = tc.Owner;
                        if (t == null || t.Id == anchor.Id) continue;
                        if (IsInsulation(t) || IsLogical(t)) continue;
                        target = t;
                        break;
                    }
                    if (target == null) continue;
                    // Connections to elements about to be deleted, such as the target elbow, are
                    // not restored.
                    if (deleteIds.Contains(target.Id)) continue;
                    keptJoinPositions.Add(position);
                    keptJoinTargets.Add(target);
                }
                _diag.Add($"anchor 原有连接记账: {keptJoinPositions.Count} 处（排除待删构件后）");
            }

            // 平移规划（删除之前）：对侧网络过大或含固定构件时中止
            List<ElementId> shiftIds = null;
            // Shifts of 0.00328 ft or less, about 1 mm at 304.8 mm per foot, are treated as
            // already aligned, and nothing is moved.
            bool doShift = haveDir && shift.GetLength() > 0.00328;
            if (doShift)
            {
                // A kept far fitting is not passed in, so it is not excluded and becomes part of
                // the moved network; a deleted one is passed so the search starts beyond it.
                shiftIds = CollectNetworkBeyondMover(doc, result, anchor, mover, keepFarFitting ? null : farFitting);

                if (shiftIds == null)
                    throw new StraightenAbortedException(
                        "翻弯另一侧连接的网络超过 300 个构件，不宜整体平移。\n" +
                        "建议点击另一侧的弯头（让构件少的一侧平移贴齐），或手动处理。");

                // Both aborts throw before any deletion, and Execute's transaction is then rolled
                // back, so the model stays unchanged.
                if (shiftIds.Any(id => doc.GetElement(id)?.Pinned ?? false))
                    throw new StraightenAbortedException(
                        "翻弯另一侧网络中存在被固定（Pinned）的构件，无法整体平移。\n" +
                        "请先取消固定（解锁图元）再试。");
            }

            // anchor 新终点 = mover 外端（远端直通件随之删除时取其外端）在 anchor 轴线上的投影
            XYZ reachEnd = farFitting != null && !keepFarFitting
                ? GetConnectors(farFitting).OrderBy(c => c.Origin.DistanceTo(moverEnd)).Last().Origin
                : moverEnd;
            // Because shift has no component along dirA, moving the far network does not change
            // where its end projects on the anchor axis. With anchorFixed (0,0,0), dirA (1,0,0)
            // and reachEnd (8,0,1), along is 8 and the new end is (8,0,0).
            double along = dirA.DotProduct(reachEnd - anchorFixed);
            XYZ newEnd = anchorFixed + along * dirA;

            // 删除清单（保留 anchor）
            var keepSet = new HashSet<ElementId>();
            // The anchor is kept even if it also appears among the middle elements.
            if (anchor != null) keepSet.Add(anchor.Id);
            // This list has the same members as deleteIds, in order, with the anchor guarded out;
            // it drives the insulation sweep and the batch delete.
            var ids = new List<ElementId> { result.ElbowA.Id, result.ElbowB.Id };
            foreach (Element e in result.MiddleElements)
                if (!keepSet.Contains(e.Id)) ids.Add(e.Id);
            if (mover != null) ids.Add(mover.Id);
            if (farFitting != null && !keepFarFitting) ids.Add(farFitting.Id);

            _diag.Add("删除清单: " + string.Join(", ", ids.Select(id =>
            {
                Element de = doc.GetElement(id);
                return de != null ? $"{id}{DescribeElement(de)}" : $"{id}(已失效)";
            })));

            // 删除前先收集待删构件上的隔热层，单独删除
            HashSet<ElementId> insulationIds = new HashSet<ElementId>();
            // Insulation attached to any element being deleted is gathered through connector
            // references, skipping anything owned by the kept anchor.
            foreach (ElementId eid in ids)
            {
                Element te = doc.GetElement(eid);
                if (te == null) continue;
                foreach (Connector tc in GetConnectors(te))
                {
                    foreach (Connector ar in tc.AllRefs)
                    {
                        if (ar.Owner != null && IsInsulation(ar.Owner) && !keepSet.Contains(ar.Owner.Id))
                            insulationIds.Add(ar.Owner.Id);
                    }
                }
            }
            _diag.Add($"删除阶段: 主体{ids.Count}项 + 隔热层{insulationIds.Count}项");

            int insulationDeleted = 0;
            foreach (ElementId insId in insulationIds)
            {
                // IDs that no longer resolve are skipped so Delete is never called on a missing
                // element, and only real deletions are counted.
                if (doc.GetElement(insId) == null) continue;
                doc.Delete(insId);
                insulationDeleted++;
            }

            var deleteList = new List<ElementId>();
            // Only IDs that still resolve after the insulation pass are sent to the batch delete.
            foreach (ElementId did in ids)
                if (doc.GetElement(did) != null) deleteList.Add(did);
            doc.Delete(deleteList);
            _diag.Add($"删除完成: 隔热层{insulationDeleted}项 + 主体{deleteList.Count}项");

            // 平移对侧网络
            if (doShift && shiftIds != null)
            {
                // IDs in the planned network that no longer exist after deletion are dropped, so
                // MoveElements receives only live elements.
                var moveIds = shiftIds.Where(id => doc.GetElement(id) != null).ToList();
                if (moveIds.Count > 0)
                {
                    ElementTransformUtils.MoveElements(doc, moveIds, shift);
                    // The shift is logged in feet and also in millimetres by multiplying its
                    // length by 304.8.
                    _diag.Add($"平移执行: {moveIds.Count} 项, 向量({shift.X:F3},{shift.Y:F3},{shift.Z:F3})ft ≈ {shift.GetLength() * 304.8:F1}mm");
                }
                else
                {
                    _diag.Add("平移跳过: 对侧无可平移构件");
                }
            }

            // 改写 anchor 的直线曲线：固定端不动，另一端延长到新终点
            if (hasGeometry && doc.GetElement(anchor.Id) != null)
            {
                LocationCurve anchorLoc = anchor.Location as LocationCurve;
                Curve anchorCrv = anchorLoc?.Curve;
                // The curve is rewritten only when the new length is at least 0.001 ft, since a
                // zero-length line cannot be created.
                if (anchorCrv != null && anchorFixed.DistanceTo(newEnd) >= 0.001)
                {
                    // The curve direction is preserved: if the fixed end was endpoint 0 the new
                    // line starts there, otherwise the new end becomes endpoint 0.
                    bool anchorStartsAtFixed = anchorCrv.GetEndPoint(0).DistanceTo(anchorFixed) < 1e-6;
                    Autodesk.Revit.DB.Line newCurve = anchorStartsAtFixed
                        ? Autodesk.Revit.DB.Line.CreateBound(anchorFixed, newEnd)
                        : Autodesk.Revit.DB.Line.CreateBound(newEnd, anchorFixed);
                    _diag.Add("anchor 延长: 固定端在端点" + (anchorStartsAtFixed ? "0" : "1") + "，"
                        + $"旧端点1({anchorCrv.GetEndPoint(1).X:F3},{anchorCrv.GetEndPoint(1).Y:F3},{anchorCrv.GetEndPoint(1).Z:F3}) ⇒ "
                        + $"新终点({newEnd.X:F3},{newEnd.Y:F3},{newEnd.Z:F3})");
                    try
                    {
                        anchorLoc.Curve = newCurve;
                        _diag.Add("步骤: anchor新曲线写入完成");
                    }
                    catch (Exception ex)
                    {
                        _diag.Add("anchor 曲线写入失败: " + ex.Message);
                        // Rethrowing lets Execute's general catch report the error, and the
                        // uncommitted transaction is rolled back.
                        throw;
                    }
                }
                else
                {
                    _diag.Add("anchor 延长跳过: 终点重合或曲线缺失");
                }
            }

            // 接回：接回对象连到新终点；anchor 原有连接按原位置接回
            bool hasReconnectTargets = nearestOuterB != null || keptJoinPositions.Count > 0;
            // Reconnection needs a computed new end; the regenerate before it makes the moved
            // elements and stretched anchor expose updated connector positions.
            if (hasGeometry && hasReconnectTargets)
            {
                try { doc.Regenerate(); _diag.Add("步骤: Regenerate(接回前) 完成"); }
                catch (Exception ex) { _diag.Add("Regenerate(接回前)异常: " + ex.Message); }

                if (doc.GetElement(anchor.Id) != null)
                {
                    // After the shift, the reconnection target's connector should lie at newEnd;
                    // TryConnectAtJoin joins only connectors within 0.05 ft of that point.
                    if (nearestOuterB != null)
                        TryConnectAtJoin(doc, anchor, nearestOuterB, newEnd);
                    for (int i = 0; i < keptJoinPositions.Count; i++)
                        TryConnectAtJoin(doc, anchor, keptJoinTargets[i], keptJoinPositions[i]);
                }

                try { doc.Regenerate(); _diag.Add("步骤: Regenerate(接回后) 完成"); }
                catch (Exception ex) { _diag.Add("Regenerate(接回后)异常: " + ex.Message); }
            }

            // Callers always receive a list; it is empty when no shift was planned.
            return shiftIds ?? new List<ElementId>();
        }


        #region 辅助方法

        /// <summary>
        /// 创建从远端点到近端点的直线；两点重合时返回 null
        /// </summary>
        private Autodesk.Revit.DB.Line CreateLineToEndpoint(Element pipe, XYZ farEndpoint, XYZ nearEndpoint)
        {
            // Points closer than 0.001 ft yield null so callers can skip writing a degenerate
            // line.
            if (farEndpoint.DistanceTo(nearEndpoint) < 0.001) return null;
            return Autodesk.Revit.DB.Line.CreateBound(farEndpoint, nearEndpoint);
        }

        /// <summary>
        /// 连接状态快照（调试）：从点击构件出发 BFS，记录网络内每个构件及其物理邻居
        /// （最多 2000 个构件）
        /// </summary>
        private void SnapshotNetwork(Element start)
        {
            // Breadth-first walk from the clicked element that records each element with its
            // physical neighbors. Insulation is listed but not walked into, and the walk stops
            // once 2000 elements have been seen.
            const int cap = 2000;
            Queue<Element> q = new Queue<Element>();
            HashSet<ElementId> seen = new HashSet<ElementId> { start.Id };
            q.Enqueue(start);
            List<string> lines = new List<string>();
            while (q.Count > 0 && seen.Count < cap)
            {
                Element e = q.Dequeue();
                List<string> neigh = new List<string>();
                foreach (Connector c in GetConnectors(e))
                {
                    foreach (Connector r in c.AllRefs)
                    {
                        Element t = r.Owner;
                        if (t == null || t.Id == e.Id) continue;
                        if (IsLogical(t)) continue;
                        neigh.Add($"{t.Id}{(IsInsulation(t) ? "(保温)" : "")}");
                        if (!IsInsulation(t) && seen.Add(t.Id)) q.Enqueue(t);
                    }
                }
                lines.Add($"  {e.Id} {DescribeElement(e)} -> {(neigh.Count == 0 ? "无" : string.Join(", ", neigh))}");
            }
            _diag.Add("══ 网络快照(点击时) ══");
            _diag.AddRange(lines);
            if (seen.Count >= cap) _diag.Add($"  …网络超过 {cap} 构件，快照截断");
        }

        /// <summary>
        /// 显式接回：
        /// 在 anchor 与接回对象上分别取接缝坐标处的连接件，
        /// 先 IsConnected 判重，再 ConnectTo 显式接上
        /// </summary>
        private void TryConnectAtJoin(Document doc, Element anchor, Element joinTarget, XYZ point)
        {
            // Both elements may have been deleted or replaced by earlier steps, so each is looked
            // up again before use.
            if (doc.GetElement(anchor.Id) == null || doc.GetElement(joinTarget.Id) == null)
            {
                _diag.Add("显式接回跳过: anchor 或接回对象已不存在");
                return;
            }
            // Connectors are chosen by distance to the join point, not by type, so the side of the
            // anchor being joined is determined by the recorded coordinate.
            Connector cA = GetConnectorAtPosition(anchor, point);
            Connector cB = GetConnectorAtPosition(joinTarget, point);
            if (cA == null || cB == null)
            {
                _diag.Add($"显式接回失败: 接回点({point.X:F3},{point.Y:F3},{point.Z:F3}) "
                    + $"anchor连接件={(cA!=null)} 接回对象连接件={(cB!=null)}");
                return;
            }
            bool aConn, bConn;
            try { aConn = cA.IsConnected; bConn = cB.IsConnected; }
            catch (Exception exS) { _diag.Add($"显式接回失败: 连接件状态读取失败 {exS.Message}"); return; }
            // An already connected connector is left alone; ConnectTo is attempted only when both
            // sides are free.
            if (aConn || bConn)
            {
                _diag.Add($"显式接回跳过: 已有连接(anchor={aConn}, 对侧={bConn})");
                return;
            }
            try
            {
                cA.ConnectTo(cB);
                bool nowA = false, nowB = false;
                // The flags are read again after ConnectTo only for the log; a failed read leaves
                // them false.
                try { nowA = cA.IsConnected; nowB = cB.IsConnected; } catch { }
                _diag.Add($"显式接回: {anchor.Id} ↔ {joinTarget.Id} @({point.X:F3},{point.Y:F3},{point.Z:F3}) "
                    + $"类型[{cA.ConnectorType}/{cB.ConnectorType}] 复核a={nowA},b={nowB}");
            }
            catch (Exception ex)
            {
                _diag.Add("显式接回 ConnectTo 失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 按几何原点匹配连接件，而不是按连接件类型：
        /// 取 0.05 ft 以内距离最近的连接件
        /// </summary>
        private Connector GetConnectorAtPosition(Element e, XYZ point)
        {
            // The search radius starts at 0.05 ft, so only connectors nearer than that qualify;
            // with connectors at 0.03 ft and 0.01 ft from the point, the 0.01 ft one is returned.
            Connector best = null;
            double bestDist = 0.05;
            IList<Connector> conns;
            try { conns = GetConnectors(e); }
            catch { return null; }
            foreach (Connector c in conns)
            {
                XYZ o;
                try { o = c.Origin; }
                catch { continue; }
                double d = o.DistanceTo(point);
                if (d < bestDist) { bestDist = d; best = c; }
            }
            return best;
        }

        // 构件上经过 IsInsulation / IsLogical 的单端查找
        private Element FindNeighborOtherThan(Element e, ElementId excludeId)
        {
            // Only AnyEnd connectors are searched, and the first physical neighbor other than the
            // element itself and excludeId is returned.
            foreach (Connector c in GetConnectors(e))
            {
                if (c.ConnectorType != ConnectorType.AnyEnd) continue;
                foreach (Connector r in c.AllRefs)
                {
                    Element t = r.Owner;
                    if (t == null || t.Id == e.Id || t.Id == excludeId) continue;
                    if (IsInsulation(t)) continue;
                    if (IsLogical(t)) continue;
                    return t;
                }
            }
            return null;
        }

        private void LogJoinState(Document doc, StraightenResult result, List<ElementId> shiftIds)
        {
            // Records connectors of the anchor and of up to eight moved elements after
            // regeneration, so a failed join shows up in the file.
            _diag.Add("══ 提交前接回点状态(Regenerate后) ══");
            LogElementConnectors(doc, result.OuterA != null ? doc.GetElement(result.OuterA.Id) : null, "anchor");
            if (shiftIds != null)
            {
                int n = 0;
                foreach (ElementId id in shiftIds)
                {
                    Element e = doc.GetElement(id);
                    if (e == null) continue;
                    LogElementConnectors(doc, e, "对侧");
                    if (++n >= 8) { _diag.Add("  …对侧网络仅记录前8项"); break; }
                }
            }
        }

        private void LogElementConnectors(Document doc, Element e, string tag)
        {
            if (e == null) { _diag.Add($"{tag}: (元素不存在)"); return; }
            IList<Connector> cs;
            try { cs = GetConnectors(e); }
            catch (Exception ex) { _diag.Add($"  {tag} {e.Id} 连接件枚举失败: {ex.Message}"); return; }
            // Each connector property is read in its own try block, so one unreadable value prints
            // "?" instead of ending the log entry.
            _diag.Add($"  {tag} {e.Id} 连接件总数={cs.Count} Pinned={e.Pinned}");
            foreach (Connector c in cs)
            {
                string ct;
                try { ct = c.ConnectorType.ToString(); } catch { ct = "?"; }
                string dom;
                try { dom = c.Domain.ToString(); } catch { dom = "?"; }
                string org;
                try { org = $"({c.Origin.X:F3},{c.Origin.Y:F3},{c.Origin.Z:F3})"; } catch { org = "(Origin不可读)"; }
                string conn;
                try { conn = c.IsConnected.ToString(); } catch { conn = "?"; }
                _diag.Add("    [" + ct + "/" + dom + "] @" + org + " IsConnected=" + conn);
            }
        }

        private static string DiagPath()
        {
            // The file name is fixed, so each run overwrites the previous log.
            return System.IO.Path.Combine(System.IO.Path.GetTempPath(), @"MEPStraighten_diag.txt");
        }

        private void FlushDiag()
        {
            try
            {
                // A run that ends before the log list exists writes nothing; any file error is
                // swallowed so logging never changes the command result.
                if (_diag == null) return;
                var sb = new StringBuilder();
                sb.AppendLine($"══ 管线调直诊断 {DateTime.Now:yyyy-MM-dd HH:mm:ss} ══");
                foreach (string s in _diag) sb.AppendLine(s);
                File.WriteAllText(DiagPath(), sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// 判断元素是否为 MEP 元素
        /// </summary>
        private bool IsMEPElement(Element e)
        {
            // 只认真实的管道/风管/管件/部件；
            // 任何有 2 个及以上连接件的单个构件都不放过——弯头就是由两个连接件相接的
            if (IsLineSegment(e) || IsFitting(e))
                return true;
            // Elements that are neither straights nor fittings still count when they expose at
            // least two connectors.
            return GetConnectors(e).Count >= 2;
        }

        /// <summary>
        /// 直线段：管道、风管或桥架
        /// </summary>
        private bool IsLineSegment(Element e)
        {
            // Pipes and ducts are recognised by their class, and cable trays by category because
            // they are neither Pipe nor Duct.
            if (e is Pipe || e is Duct) return true;
            Category cat = e.Category;
            if (cat == null) return false;
            int catId = cat.Id.IntegerValue;
            return catId == (int)BuiltInCategory.OST_CableTray;
        }

        /// <summary>
        /// 管件：管道管件、风管管件或桥架配件（族实例）
        /// </summary>
        private bool IsFitting(Element e)
        {
            // Only family instances in the pipe, duct or cable-tray fitting categories count, so
            // equipment and accessories are excluded.
            if (!(e is FamilyInstance)) return false;
            Category cat = e.Category;
            if (cat == null) return false;
            int catId = cat.Id.IntegerValue;
            return catId == (int)BuiltInCategory.OST_PipeFitting
                || catId == (int)BuiltInCategory.OST_DuctFitting
                || catId == (int)BuiltInCategory.OST_CableTrayFitting;
        }

        /// <summary>
        /// 隔热层/内衬
        /// </summary>
        private bool IsInsulation(Element e)
        {
            // A null element or one without a category is not insulation.
            Category cat = e?.Category;
            if (cat == null) return false;
            int catId = cat.Id.IntegerValue;
            return catId == (int)BuiltInCategory.OST_DuctInsulations
                || catId == (int)BuiltInCategory.OST_PipeInsulations
                || catId == (int)BuiltInCategory.OST_DuctLinings;
        }

        /// <summary>
        /// 逻辑系统（非实物）
        /// </summary>
        private bool IsLogical(Element e)
        {
            // Systems show up in connector references but are not physical neighbors, so every
            // neighbor search skips them.
            return e is MEPSystem;
        }

        /// <summary>
        /// 弯头 = 管件 + 恰 2 个连接件 + 方向改变
        /// </summary>
        private bool IsElbow(Element e)
        {
            // A fitting qualifies only with exactly two connectors that are not parallel. A tee
            // (three connectors) and a straight coupling (parallel connectors) both fail.
            if (!IsFitting(e)) return false;
            var conns = GetConnectors(e);
            return conns.Count == 2 && ChangesDirection(conns);
        }

        /// <summary>
        /// 判断构件类型名称（诊断用，只作每次尝试的日志）
        /// </summary>
        private string GetTypeName(Element e)
        {
            if (e == null) return "null";
            var cat = e.Category;
            // Falls back to the .NET class name when the element has no category.
            return cat?.Name ?? e.GetType().Name;
        }

        /// <summary>
        /// 把路径上的构件描述成字符串，用于失败诊断
        /// </summary>
        private string DescribePath(List<Element> path)
        {
            return string.Join(" → ", path.Select(e => DescribeElement(e)));
        }

        private string DescribeElement(Element e)
        {
            // Used only for log text; fittings that fail the elbow test carry the reason, either
            // their connector count or their turn angle.
            string cat = GetTypeName(e);
            int n = GetConnectors(e).Count;
            string kind;
            if (IsElbow(e)) kind = "弯头✓";
            else if (IsFitting(e)) kind = "件(" + ElbowFailReason(e) + ")";
            else if (IsLineSegment(e)) kind = "管";
            else kind = "他";
            return $"{cat}[{kind},n={n}]";
        }

        private string ElbowFailReason(Element e)
        {
            var conns = GetConnectors(e);
            if (conns.Count != 2) return $"连接件数={conns.Count}";
            var angle = TurnAngleDeg(conns);
            return angle.HasValue ? $"转角={angle.Value:F1}°" : "无方向";
        }

        /// <summary>
        /// 两个连接件方向不平行（|cos| &lt; 0.985）即视为改变了方向
        /// </summary>
        private bool ChangesDirection(IList<Connector> conns)
        {
            // Compares the Z axes of the first two connectors only. A 90° elbow gives a dot
            // product of 0 and counts as turning, while a straight coupling gives |dot| 1 and does
            // not; the 0.985 cut-off is about 10°.
            if (conns.Count < 2) return false;
            XYZ d1 = conns[0].CoordinateSystem.BasisZ.Normalize();
            XYZ d2 = conns[1].CoordinateSystem.BasisZ.Normalize();
            return Math.Abs(d1.DotProduct(d2)) < 0.985;
        }

        /// <summary>
        /// 两方向转角(°)。仅用作诊断
        /// </summary>
        private double? TurnAngleDeg(IList<Connector> conns)
        {
            if (conns.Count < 2) return null;
            XYZ d1 = conns[0].CoordinateSystem.BasisZ.Normalize();
            XYZ d2 = conns[1].CoordinateSystem.BasisZ.Normalize();
            // The absolute dot is clamped to 1 before Acos, so rounding cannot produce NaN; the
            // result therefore lies between 0° and 90°.
            double d = Math.Max(-1, Math.Min(1, Math.Abs(d1.DotProduct(d2))));
            return Math.Acos(d) * 180.0 / Math.PI;
        }

        /// <summary>
        /// 获取连接件：族实例、管道、风管直接取，其他类型用反射取 ConnectorManager
        /// </summary>
        private IList<Connector> GetConnectors(Element e)
        {
            // Each call builds a new list, so Connector objects from two calls are different
            // instances; elements without any connector manager yield an empty list instead of
            // null.
            if (e is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null)
            {
                return fi.MEPModel.ConnectorManager.Connectors.Cast<Connector>().ToList();
            }
            if (e is Pipe pipe && pipe.ConnectorManager != null)
            {
                return pipe.ConnectorManager.Connectors.Cast<Connector>().ToList();
            }
            if (e is Duct duct && duct.ConnectorManager != null)
            {
                return duct.ConnectorManager.Connectors.Cast<Connector>().ToList();
            }
            // 使用反射获取其他类型的连接件
            var prop = e.GetType().GetProperty("ConnectorManager");
            if (prop != null)
            {
                var cm = prop.GetValue(e);
                if (cm != null)
                {
                    var connectorsProp = cm.GetType().GetProperty("Connectors");
                    var connectors = connectorsProp?.GetValue(cm);
                    if (connectors is System.Collections.IEnumerable coll)
                    {
                        return coll.Cast<Connector>().ToList();
                    }
                }
            }
            return new List<Connector>();
        }

        /// <summary>
        /// 统计一个构件所有实物连接件引用的构件数（不计保温/系统）
        /// </summary>
        private int CountTotalConnections(Element e)
        {
            // Counts references, not distinct elements; a pipe joined at both ends to physical
            // parts scores 2, and a tee in a middle run scores 3.
            int count = 0;
            foreach (Connector c in GetConnectors(e))
            {
                foreach (Connector r in c.AllRefs)
                {
                    if (r.Owner != null && r.Owner.Id != e.Id && !IsInsulation(r.Owner) && !IsLogical(r.Owner))
                        count++;
                }
            }
            return count;
        }

        private XYZ GetLineDirection(Element line)
        {
            var loc = line.Location as LocationCurve;
            var crv = loc?.Curve;
            if (crv == null) return null;
            XYZ delta = crv.GetEndPoint(1) - crv.GetEndPoint(0);
            // Direction runs from endpoint 0 to endpoint 1, so two parallel straights drawn in
            // opposite directions give opposite vectors.
            return delta.Normalize();
        }

        /// <summary>
        /// 获取管段的长度，返回 0 表示无法获取
        /// </summary>
        private double GetLineLength(Element line)
        {
            var loc = line.Location as LocationCurve;
            var crv = loc?.Curve;
            // Returns 0 when the element has no curve location.
            return crv?.Length ?? 0;
        }

        /// <summary>
        /// 找到管段上除通往弯头一侧以外所连接的管件
        /// </summary>
        private Element FindFarFitting(Element pipe, ElementId towardElbowId)
        {
            // Returns the first fitting found on any connector other than the one toward the
            // elbow; when nothing is attached there, it returns null.
            foreach (Connector c in GetConnectors(pipe))
            {
                foreach (Connector r in c.AllRefs)
                {
                    if (r.Owner == null) continue;
                    if (r.Owner.Id == pipe.Id) continue;
                    if (r.Owner.Id == towardElbowId) continue;
                    if (IsFitting(r.Owner)) return r.Owner;
                }
            }
            return null;
        }

        /// <summary>
        /// 收集翻弯对侧（mover / 远端管件外侧）需要整体平移的网络及其隔热层；
        /// 超过 300 个构件时返回 null
        /// </summary>
        private List<ElementId> CollectNetworkBeyondMover(Document doc, StraightenResult result, Element anchor, Element mover, Element farFitting)
        {
            // The excluded set keeps the search out of the anchor, the jog and a deleted far
            // fitting, so only the network beyond the mover is collected.
            var excluded = new HashSet<ElementId>();
            if (anchor != null) excluded.Add(anchor.Id);
            excluded.Add(result.ElbowA.Id);
            excluded.Add(result.ElbowB.Id);
            if (mover != null) excluded.Add(mover.Id);
            foreach (Element e in result.MiddleElements) excluded.Add(e.Id);
            if (farFitting != null) excluded.Add(farFitting.Id);

            var members = new HashSet<ElementId>();
            var q = new Queue<Element>();
            foreach (Element seed in new Element[] { mover, farFitting })
            {
                if (seed == null) continue;
                // The seeds' own neighbors start the queue; the seeds themselves are never
                // members.
                foreach (Element nb in GetFreeNeighbors(seed, excluded, members))
                    if (members.Add(nb.Id)) q.Enqueue(nb);
            }
            while (q.Count > 0)
            {
                Element cur = q.Dequeue();
                foreach (Element nb in GetFreeNeighbors(cur, excluded, members))
                {
                    if (members.Add(nb.Id))
                    {
                        // Reaching more than 300 members during the queue walk returns null, which
                        // ExecuteStraighten turns into an abort before anything is deleted.
                        if (members.Count > 300) return null;
                        q.Enqueue(nb);
                    }
                }
            }
            if (members.Count == 0) return new List<ElementId>();

            var ids = new List<ElementId>(members);
            var insulationIds = new List<ElementId>();
            foreach (ElementId id in members)
            {
                Element e = doc.GetElement(id);
                if (e == null) continue;
                foreach (Connector c in GetConnectors(e))
                {
                    foreach (Connector r in c.AllRefs)
                    {
                        Element t = r.Owner;
                        if (t != null && IsInsulation(t)) insulationIds.Add(t.Id);
                    }
                }
            }
            // Insulation on the members is added after the size check so it moves with its host;
            // the final list may therefore hold more than 300 IDs.
            foreach (ElementId insId in insulationIds)
                if (members.Add(insId)) ids.Add(insId);
            return ids;
        }

        /// <summary>
        /// 构件的物理邻居（不含排除集合、已收集集合、保温与系统）
        /// </summary>
        private List<Element> GetFreeNeighbors(Element e, HashSet<ElementId> excluded, HashSet<ElementId> members)
        {
            // The returned list may repeat an element reached through two connectors; callers
            // dedupe with members.Add.
            var list = new List<Element>();
            foreach (Connector c in GetConnectors(e))
            {
                foreach (Connector r in c.AllRefs)
                {
                    Element t = r.Owner;
                    if (t == null || t.Id == e.Id) continue;
                    if (excluded.Contains(t.Id) || members.Contains(t.Id)) continue;
                    if (IsInsulation(t) || IsLogical(t)) continue;
                    list.Add(t);
                }
            }
            return list;
        }

        /// <summary>
        /// 找到管件上除 excludeId 以外连接的下一根直线段
        /// </summary>
        private Element FindNextPipe(Element fitting, ElementId excludeId)
        {
            // Returns the first straight attached to the fitting through any connector, other than
            // excludeId.
            foreach (Connector c in GetConnectors(fitting))
            {
                foreach (Connector r in c.AllRefs)
                {
                    if (r.Owner != null && r.Owner.Id != fitting.Id && r.Owner.Id != excludeId && IsLineSegment(r.Owner))
                        return r.Owner;
                }
            }
            return null;
        }

        /// <summary>
        /// 取原点与给定点距离小于 0.01 ft 的第一个连接件
        /// </summary>
        private Connector GetConnectorAt(Element e, XYZ point)
        {
            foreach (Connector c in GetConnectors(e))
            {
                // Returns the first connector within 0.01 ft in enumeration order, not the nearest
                // one.
                if (c.Origin.DistanceTo(point) < 0.01) return c;
            }
            return null;
        }

        /// <summary>
        /// 两个管段对齐到翻弯处的中点
        /// 先找到两件的 4 个端点，确认两两最近的是哪对，
        /// 再取它们的中点作为连接处，
        /// 让两根管段的“翻弯侧”端点都移到这个共用中点上
        /// </summary>
        private void ConnectBothToMidpoint(Element a, Element b)
        {
            // Moves the facing ends of two straights to a shared midpoint. With a ending at
            // (0,0,0) and b starting at (0,0,1), both near ends become (0,0,0.5) and the far ends
            // stay put.
            var locA = a.Location as LocationCurve;
            var locB = b.Location as LocationCurve;
            Curve crvA = locA?.Curve, crvB = locB?.Curve;
            if (crvA == null || crvB == null) return;
            XYZ a0 = crvA.GetEndPoint(0), a1 = crvA.GetEndPoint(1);
            XYZ b0 = crvB.GetEndPoint(0), b1 = crvB.GetEndPoint(1);

            // 四个端点里先找"离得最近"那对 —— 真正的翻弯连接点
            double dA0B0 = a0.DistanceTo(b0), dA0B1 = a0.DistanceTo(b1);
            double dA1B0 = a1.DistanceTo(b0), dA1B1 = a1.DistanceTo(b1);
            double dMin = Math.Min(Math.Min(dA0B0, dA0B1), Math.Min(dA1B0, dA1B1));
            XYZ A_near, B_near, A_away, B_away;
            // Exact equality with dMin picks the first pair in this order when two distances are
            // equal.
            if (dMin == dA0B0) { A_near = a0; B_near = b0; A_away = a1; B_away = b1; }
            else if (dMin == dA0B1) { A_near = a0; B_near = b1; A_away = a1; B_away = b0; }
            else if (dMin == dA1B0) { A_near = a1; B_near = b0; A_away = a0; B_away = b1; }
            else { A_near = a1; B_near = b1; A_away = a0; B_away = b0; }

            XYZ mid = 0.5 * (A_near + B_near);
            Autodesk.Revit.DB.Line newA = CreateLineToEndpoint(a, A_away, mid);
            Autodesk.Revit.DB.Line newB = CreateLineToEndpoint(b, B_away, mid);
            if (newA != null) ((LocationCurve)a.Location).Curve = newA;
            if (newB != null) ((LocationCurve)b.Location).Curve = newB;
        }

        /// <summary>
        /// 统计某构件所在网络能到达的元素数量（达到 cap 即停止）
        /// （用于平移安全检查：对侧网络过大时不移，避免改动看不见的范围）
        /// </summary>
        private int CountNetworkSize(Element start, ElementId excludeId)
        {
            // The cap is checked only before each dequeue, so the count returned can exceed 100 by
            // the neighbors found on the last pass.
            const int cap = 100; // 超过 cap 就不关心精确数量
            var q = new Queue<Element>();
            var seen = new HashSet<ElementId> { start.Id };
            q.Enqueue(start);
            while (q.Count > 0 && seen.Count < cap)
            {
                Element e = q.Dequeue();
                foreach (Connector c in GetConnectors(e))
                {
                    foreach (Connector r in c.AllRefs)
                    {
                        Element t = r.Owner;
                        if (t == null || t.Id == e.Id || t.Id == excludeId) continue;
                        if (IsLogical(t)) continue; // 排除逻辑系统，防止容量误判
                        if (IsInsulation(t)) continue;
                        if (seen.Add(t.Id)) q.Enqueue(t);
                    }
                }
            }
            return seen.Count;
        }

        /// <summary>
        /// 取与 towardId 元素相连的那个连接件的坐标
        /// </summary>
        private XYZ GetConnectorPosition(Element elem, ElementId towardId)
        {
            // Returns the origin of the connector whose references include towardId; if none does,
            // endpoint 0 of the curve or the zero point is returned.
            foreach (Connector c in GetConnectors(elem))
            {
                foreach (Connector r in c.AllRefs)
                {
                    if (r.Owner?.Id == towardId) return c.Origin;
                }
            }
            // 兜底：无法确认方向时退回端点 0
            var crv = (elem.Location as LocationCurve)?.Curve;
            return crv?.GetEndPoint(0) ?? XYZ.Zero;
        }

        /// <summary>
        /// 获取管段上远离 towardId 连接处的那个端点
        /// </summary>
        private XYZ GetEndpointAwayFrom(Element line, ElementId towardId)
        {
            var crv = (line.Location as LocationCurve)?.Curve;
            if (crv == null) return XYZ.Zero;
            XYZ e0 = crv.GetEndPoint(0), e1 = crv.GetEndPoint(1);
            XYZ towardPos = GetConnectorPosition(line, towardId);
            // The endpoint farther from the connector that faces towardId is treated as the outer
            // end.
            return e0.DistanceTo(towardPos) < e1.DistanceTo(towardPos) ? e1 : e0;
        }
        /// <summary>
        /// 找到管件上除 excludeId 以外连接的直线段
        /// </summary>
        private Element FindOuterLine(Element fitting, ElementId excludeId)
        {
            // The fitting itself is never returned because it is not a straight; only excludeId
            // and non-straights are skipped.
            foreach (Connector c in GetConnectors(fitting))
            {
                foreach (Connector r in c.AllRefs)
                {
                    if (r.Owner == null || r.Owner.Id == excludeId) continue;
                    if (IsLineSegment(r.Owner)) return r.Owner;
                }
            }
            return null;
        }

        /// <summary>
        /// 按连接关系从一个构件沿网络继续往前走，直到遇到弯头、链路断开或达到步数上限
        /// </summary>
        private List<Element> WalkChain(Element current, ElementId cameFromId, int maxSteps)
        {
            // 包含弯头在内，这样翻弯结构里“弯头之间的距离”可以按实际步数算
            var path = new List<Element>();
            // The starting element is always the first entry, and an elbow ends the path as its
            // last entry. At a junction the first reference other than the previous element is
            // taken. For a start pipe, then a coupling, then an elbow, the path has three entries.
            Element cur = current;
            ElementId from = cameFromId;
            for (int i = 0; i < maxSteps; i++)
            {
                path.Add(cur);
                if (IsElbow(cur))
                {
                    break; // 刚好遇到弯头了，正是我们要的目标
                }
                // At a junction, the first reference other than the element it came from is taken.
                Element next = GetNextInChain(cur, from);
                if (next == null) break;
                from = cur.Id;
                cur = next;
            }
            return path;
        }

        /// <summary>
        /// 返回一个连接件上第一个物理连接的构件（不含 owner 自身、保温与系统）
        /// </summary>
        private Element GetSingleNeighbor(Element owner, Connector conn)
        {
            // Returns the first reference that is a real part other than the owner, or null for an
            // unconnected or system-only connector.
            foreach (Connector r in conn.AllRefs)
            {
                if (r.Owner != null && r.Owner.Id != owner.Id && !IsInsulation(r.Owner) && !IsLogical(r.Owner))
                    return r.Owner;
            }
            return null;
        }

        /// <summary>
        /// 沿串线从 current 走向下一件（不回到 cameFromId）
        /// </summary>
        private Element GetNextInChain(Element current, ElementId cameFromId)
        {
            // Scans all connectors in order and returns the first physical neighbor that is
            // neither the current element nor the previous one.
            foreach (Connector c in GetConnectors(current))
            {
                foreach (Connector r in c.AllRefs)
                {
                    if (r.Owner != null && r.Owner.Id != current.Id && r.Owner.Id != cameFromId && !IsInsulation(r.Owner) && !IsLogical(r.Owner))
                    {
                        return r.Owner;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 显示警告消息
        /// </summary>
        private Result Warn(string msg)
        {
            // Returning Cancelled after the dialog tells Revit the command made no change.
            TaskDialog.Show("管线拉直", msg);
            return Result.Cancelled;
        }
        #endregion

        /// <summary>
        /// Carries a user-readable reason out of ExecuteStraighten so Execute can show it as a
        /// warning instead of an error.
        /// </summary>
        private class StraightenAbortedException : Exception
        {
            public StraightenAbortedException(string msg) : base(msg)
            {
            }
        }

        /// <summary>
        /// ElbowA is the clicked-side elbow and ElbowB its partner; MiddleElements lie between them
        /// in walk order. OuterA is the straight beyond ElbowA that is kept, and OuterB the
        /// straight beyond ElbowB that is deleted.
        /// </summary>
        private class StraightenResult
        {
            public Element ElbowA;
            public Element ElbowB;
            public List<Element> MiddleElements;
            public Element OuterA;
            public Element OuterB;
        }
    }
}
