/*
 * Moves pipe and duct segments the user picks into a system type the user chooses. Execute gathers
 * the picked segments and the system types of the kinds picked, and lets the user choose one in
 * SfSystemPickerWindow, with the list ordered by SfRecentSystems. It records that choice, then
 * runs FixOneElement on each segment and adds one line per segment to the final report. A segment
 * with an unconnected connector goes to FixEndpoint. FixEndpoint draws a short piece off that free
 * end, sets the target system type on it, regenerates and deletes the piece again. A segment
 * connected at every end goes to FixMiddle, which breaks it into two pieces, fixes each through
 * FixEndpoint and bridges them with a new segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace SystemFixer
{
    /// <summary>
    /// Manual transaction mode lets FixEndpoint and FixMiddle open, commit and roll back their own
    /// transaction for each step, one after another.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Command : IExternalCommand
    {
        /// <summary>
        /// Returns Cancelled when nothing is picked, no system type is found, the picker closes
        /// unconfirmed or the pick is escaped. Any other exception is shown and gives Failed.
        /// Succeeded is returned once the report is shown, even if no segment was fixed.
        /// </summary>
        public Result Execute(ExternalCommandData cmdData, ref string message, ElementSet elements)
        {
            UIDocument uiDoc = cmdData.Application.ActiveUIDocument;
            Document   doc   = uiDoc.Document;

            try
            {
                // 1) 选管段
                IList<Reference> refs = uiDoc.Selection.PickObjects(
                    ObjectType.Element, new SfMEPSelectionFilter(),
                    "框选缺少系统的风管/水管，点 Finish");

                var badElements = refs.Select(r => doc.GetElement(r)).ToList();
                if (badElements.Count == 0)
                {
                    TaskDialog.Show("系统修复", "未选择任何管段");
                    return Result.Cancelled;
                }

                // 2) 按所选管段收集系统类型，弹系统选择
                bool hasDuct = badElements.Any(el => el is Duct
                    || (el.Category != null && el.Category.Id.IntegerValue == -2008130));
                // Elements of the category tested above count on the duct side. Picking both kinds
                // offers duct and piping system types in one list.
                bool hasPipe = badElements.Any(el => el is Pipe);

                // When neither flag is set no category is queried, and the empty list ends the
                // command here.
                var allSystems = CollectAllSystems(doc, hasDuct, hasPipe);
                if (allSystems.Count == 0)
                {
                    TaskDialog.Show("系统修复", "模型中没有找到系统类型");
                    return Result.Cancelled;
                }

                // The recent list is loaded before the picker so OrderByRecent can reorder the
                // offered types. The chosen Uid is passed to Save before any repair runs.
                var recent   = SfRecentSystems.Load();
                var ordered  = SfRecentSystems.OrderByRecent(allSystems, recent);
                var picker   = new SfSystemPickerWindow(
                    ordered, "框选 " + badElements.Count + " 个管段 — 选择目标系统类型");
                // Making Revit's main window the owner ties the WPF dialog to Revit. EnsureHandle
                // creates the window handle before ShowDialog shows it.
                new WindowInteropHelper(picker)
                {
                    Owner = cmdData.Application.MainWindowHandle
                }.EnsureHandle();
                picker.ShowDialog();
                // Only OK or a double-click with an item selected sets Confirmed, so Selected is
                // non-null past this point. 选参照 and 取消 both end the command as cancelled.
                if (!picker.Confirmed) return Result.Cancelled;

                var targetSys = picker.Selected;

                // 3) 先记选中系统
                SfRecentSystems.Save(targetSys.Uid, recent);

                // 4) 逐个修复
                var report = new System.Text.StringBuilder();
                report.AppendLine("目标系统类型：" + targetSys.Name
                    + " (ID=" + targetSys.Id.IntegerValue + ")");
                report.AppendLine("坏管总数：" + badElements.Count);
                report.AppendLine();

                // FixOneElement returns most failures as text, so a failing segment normally just
                // adds its line and the loop moves on.
                int succeed = 0;
                for (int i = 0; i < badElements.Count; i++)
                {
                    var bad    = badElements[i];
                    string res = FixOneElement(doc, bad, targetSys);
                    report.AppendLine("[" + (i + 1) + "/" + badElements.Count
                        + "] ID=" + bad.Id.IntegerValue + ": " + res);
                    // Only results starting with 成功 are counted; 未生效 and 失败 lines are listed but
                    // not counted. Example: 3 picked segments with 2 successes end the report with
                    // "成功 2 / 3".
                    if (res.StartsWith("成功")) succeed++;
                }

                report.AppendLine();
                report.AppendLine("成功 " + succeed + " / " + badElements.Count);
                TaskDialog.Show("系统修复 — 结果", report.ToString());
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Pressing Escape during PickObjects throws this exception, which ends the command
                // without a dialog.
                return Result.Cancelled;
            }
            catch (Exception e)
            {
                TaskDialog.Show("系统修复", "错误：" + e.Message);
                return Result.Failed;
            }
        }

        // =================================================================
        //  对单根坏管执行修复
        // =================================================================
        private string FixOneElement(Document doc, Element bad, SfSysInfo targetSys)
        {
            // The first unconnected connector decides the path. A segment with any free end is
            // repaired from that end, and only a segment connected at every end is broken apart by
            // FixMiddle.
            var connectors = GetConnectors(bad);
            if (connectors.Count == 0) return "失败 — 无接头";

            var freeConnector = connectors.FirstOrDefault(c => !c.IsConnected);

            if (freeConnector != null)
                return FixEndpoint(doc, bad, freeConnector, targetSys);

            return FixMiddle(doc, bad, targetSys);
        }

        // =================================================================
        //  端部接头断开：先在外面创建短管，再切入坏管
        //  短管切换系统后 → 坏管再被拉入同一系统 → 两段都是正确类型
        // =================================================================
        private string FixEndpoint(Document doc, Element bad,
                                   Connector badFree, SfSysInfo targetSys)
        {
            // 1) 法线方向
            XYZ normal;
            // BasisZ of the free connector gives the direction in which the short piece is drawn
            // away from the open end. A connector whose coordinate system cannot be read makes the
            // repair fail here.
            try { normal = badFree.CoordinateSystem.BasisZ; }
            catch { return "失败 — 无法获取接头方向"; }

            // 2) 元素参数
            ElementId typeId  = bad.GetTypeId();
            if (typeId == ElementId.InvalidElementId) return "失败 — TypeId 无效";

            ElementId levelId = GetLevelId(bad, doc);
            if (levelId == ElementId.InvalidElementId) return "失败 — LevelId 无效";

            // 500 mm in feet, Revit's internal length unit: 500 / 304.8 ≈ 1.64 ft. shortEnd lies
            // that far beyond the free connector along its normal.
            const double shortLen = 500.0 / 304.8;
            XYZ shortEnd = badFree.Origin + normal * shortLen;

            // 3) Tx1: 创建短管（只用原始坏管的信息，不碰目标系统）
            ElementId shortId  = ElementId.InvalidElementId;
            string     sysName = null;
            {
                Transaction tx = null;
                try
                {
                    // The short piece is created from the bad segment's own type, level and free
                    // connector, so it starts at that connector. sysName keeps the system it got
                    // on creation, used only in the 未生效 message.
                    tx = new Transaction(doc, "系统修复-创短管");
                    tx.Start();

                    Element shortPipe;
                    if (bad is Pipe)
                        shortPipe = Pipe.Create(doc, typeId, levelId, badFree, shortEnd);
                    else
                        shortPipe = Duct.Create(doc, typeId, levelId, badFree, shortEnd);

                    shortId = shortPipe.Id;
                    sysName = GetMEPSystem(shortPipe)?.Name ?? "(null)";
                    tx.Commit();
                }
                catch (Exception e1)
                {
                    // Errors from the rollback itself are swallowed so the Tx1 message is what
                    // gets returned. finally disposes the transaction on every path.
                    try { tx?.RollBack(); } catch { }
                    return "失败 — Tx1: " + e1.Message;
                }
                finally { tx?.Dispose(); }
            }

            // 4) Tx2: 切换系统 + 验证 + 删短管（灰管在此切入目标系统）
            Transaction tx2 = null;
            try
            {
                // Setting the type, regenerating, reading back both systems and deleting the short
                // piece all happen in this one transaction. The short piece is therefore removed
                // in the same commit that applies the change.
                tx2 = new Transaction(doc, "系统修复-切换");
                tx2.Start();

                var freshShort = doc.GetElement(shortId);
                if (freshShort == null) return "失败 — 短管已消失";

                // The bad segment's system name is read before the change so the result can show
                // whether it actually moved.
                var badSysBefore = GetMEPSystem(bad)?.Name ?? "(null)";

                // 切换短管系统 + 校验
                var sp = FindSysTypeParam(freshShort);
                // If no matching parameter exists or Set throws, nothing is changed and the
                // outcome appears as 未生效 below.
                if (sp != null)
                {
                    try { sp.Set(targetSys.Id); }
                    catch { }
                }

                // Regenerate updates the model before the systems are read back, so both readings
                // reflect the new system type.
                doc.Regenerate();

                string verifiedShort = GetMEPSystem(freshShort)?.Name ?? "(null)";
                string verifiedBad   = GetMEPSystem(bad)?.Name ?? "(null)";

                // 删除短管
                doc.Delete(shortId);

                tx2.Commit();

                // Success needs the bad segment to end in a system that is not (null) and differs
                // from before. The short piece's result appears only in the 未生效 text. Example:
                // before "(null)", after a named system gives 成功; the same name before and after
                // gives 未生效.
                if (verifiedBad != "(null)" && verifiedBad != badSysBefore)
                    return "成功 ✅ 末端 (灰管: " + badSysBefore + " → " + verifiedBad + ")";
                else
                    return "未生效 末端 (短管: " + sysName + " → " + verifiedShort
                        + ", 灰管: " + badSysBefore + " → " + verifiedBad + ")";
            }
            catch (Exception e2)
            {
                try { tx2?.RollBack(); } catch { }
                return "失败 — Tx2: " + e2.Message;
            }
            finally { tx2?.Dispose(); }
        }

        // =================================================================
        //  中部两侧断开：打断 → 修 A + C 各自的空闲端 → 重连
        // =================================================================
        private string FixMiddle(Document doc, Element bad, SfSysInfo targetSys)
        {
            // A segment without a curve location cannot be broken, so it fails before any
            // transaction starts.
            var curve = (bad.Location as LocationCurve)?.Curve;
            if (curve == null) return "失败 — 无法获取位置曲线";

            // 缓存必要信息（后面无法再读取已删元素）
            ElementId badId  = bad.Id;
            ElementId badType = bad.GetTypeId();
            ElementId badLevel = GetLevelId(bad, doc);
            // badId is reused later to fetch segment A, the piece that keeps the original element
            // after the breaks.
            bool isPipe = bad is Pipe;

            // 取坏管上的两个打断点
            var pt1 = curve.Evaluate(0.2, normalized: true);
            var pt2 = curve.Evaluate(0.8, normalized: true);

            // 精确到曲线上
            var params1 = curve.Project(pt1);
            var params2 = curve.Project(pt2);
            XYZ p1 = params1.XYZPoint;
            XYZ p2 = params2.XYZPoint;

            // Tx1: 打断两次，删除中间段(B)，留下A和C两段
            ElementId cId = ElementId.InvalidElementId;
            Transaction tx = null;
            try
            {
                tx = new Transaction(doc, "系统修复-打断");
                tx.Start();

                // 第一次打断 (在p1)
                ElementId partId;
                if (isPipe)
                    partId = PlumbingUtils.BreakCurve(doc, badId, p1);
                else
                    partId = MechanicalUtils.BreakCurve(doc, badId, p1);

                // 从partId元素获取曲线，投影第二个打断点
                var partCurve = (doc.GetElement(partId).Location as LocationCurve)?.Curve;
                // The second point is projected onto the piece returned by the first break,
                // because that piece is what gets broken next. If its curve cannot be read, the
                // earlier p2 is used.
                XYZ p2Proj = partCurve?.Project(pt2)?.XYZPoint ?? p2;

                // 第二次打断 (在p2投影点)，新段为C
                if (isPipe)
                    cId = PlumbingUtils.BreakCurve(doc, partId, p2Proj);
                else
                    cId = MechanicalUtils.BreakCurve(doc, partId, p2Proj);

                // Deleting partId leaves only A (badId) and C (cId), each with an open end where
                // the deleted piece was joined.
                doc.Delete(partId);

                tx.Commit();
            }
            catch (Exception e)
            {
                try { tx?.RollBack(); } catch { }
                return "失败 — 打断: " + e.Message;
            }
            finally { tx?.Dispose(); }

            // 重新获取A
            var A = doc.GetElement(badId);
            // A is fetched again by badId after the commit. A missing A, or one with no free
            // connector, stops before C is touched.
            if (A == null) return "失败 — 打断后找不到A段";

            var connA = GetConnectors(A);
            var freeA = connA.FirstOrDefault(c => !c.IsConnected);
            if (freeA == null) return "失败 — A段无空闲接头";

            // FixEndpoint opens and commits its own transactions. That is why Tx1 had to be
            // committed before this call.
            string resA = FixEndpoint(doc, A, freeA, targetSys);

            // 获取C
            var C = doc.GetElement(cId);
            // Failures on the C side still return text that includes A's result, so the report
            // shows what was already changed.
            if (C == null) return "A已修复(" + resA + "), 找不到C段";

            var connC = GetConnectors(C);
            var freeC = connC.FirstOrDefault(c => !c.IsConnected);
            if (freeC == null) return "A已修复(" + resA + "), C段无空闲接头";

            string resC = FixEndpoint(doc, C, freeC, targetSys);

            // 重连A和C
            Transaction tx2 = null;
            string resMerge;
            try
            {
                // The reconnect looks up A and C again and bridges their free connectors with a
                // new segment of the original type and level. It then sets the target system type
                // on that segment, as FixEndpoint does on its short piece.
                tx2 = new Transaction(doc, "系统修复-重连");
                tx2.Start();

                var aFresh = doc.GetElement(badId);
                var cFresh = doc.GetElement(cId);

                // First throws when an end has no free connector. The catch below reports that as
                // a failed reconnect.
                var aConn = GetConnectors(aFresh).First(c => !c.IsConnected);
                var cConn = GetConnectors(cFresh).First(c => !c.IsConnected);

                Element newPipe;
                if (isPipe)
                    newPipe = Pipe.Create(doc, badType, badLevel, aConn, cConn);
                else
                    newPipe = Duct.Create(doc, badType, badLevel, aConn, cConn);

                // 应用目标系统
                var sp = FindSysTypeParam(newPipe);
                if (sp != null)
                {
                    try { sp.Set(targetSys.Id); }
                    catch { }
                }
                doc.Regenerate();

                tx2.Commit();
                resMerge = "已重连";
            }
            catch (Exception e)
            {
                try { tx2?.RollBack(); } catch { }
                // 重连失败但至少A和C各自修了，输出间隙大小帮助排查
                var aF = doc.GetElement(badId);
                var cF = doc.GetElement(cId);
                var aC = aF != null
                    ? GetConnectors(aF).FirstOrDefault(x => !x.IsConnected)
                    : null;
                var cC = cF != null
                    ? GetConnectors(cF).FirstOrDefault(x => !x.IsConnected)
                    : null;
                double gapFt = (aC != null && cC != null)
                    ? aC.Origin.DistanceTo(cC.Origin) : -1;
                double gapMm = gapFt * 304.8;
                resMerge = "重连失败(间隙=" + gapMm.ToString("F1") + "mm): " + e.Message;
            }
            finally { tx2?.Dispose(); }

            // Counted as a success only when both pieces were fixed and joined again.
            return (resMerge == "已重连" && resA.StartsWith("成功") && resC.StartsWith("成功") ? "成功 ✅ " : "")
                + "打断→两段修复+" + resMerge
                + " (A=" + badId.IntegerValue + ":" + resA
                + ", C=" + cId.IntegerValue + ":" + resC + ")";
        }

        // =================================================================
        //  工具函数
        // =================================================================
        /// <summary>取元素所在标高 Id</summary>
        private ElementId GetLevelId(Element e, Document doc)
        {
            // 优先: 标高参数 (ElementId)
            var param = e.get_Parameter((BuiltInParameter)(-1114000));
            // The parameter with this raw id is used only when it stores a valid ElementId.
            // Otherwise the element's LevelId is tried, then the first Level the collector finds.
            // InvalidElementId comes back only when neither gives a level.
            if (param != null && param.StorageType == StorageType.ElementId)
            {
                var levelId = param.AsElementId();
                if (levelId != ElementId.InvalidElementId) return levelId;
            }

            // Fallback: e.LevelId
            if (e.LevelId != ElementId.InvalidElementId) return e.LevelId;

            // Fallback: 文档里第一个 Level
            var level = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .FirstElement();
            if (level != null) return level.Id;

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Only pipes and ducts report a system. Any other element gives null, which the callers
        /// print as (null).
        /// </summary>
        private MEPSystem GetMEPSystem(Element e)
        {
            if (e is Pipe p) return p.MEPSystem;
            if (e is Duct d) return d.MEPSystem;
            return null;
        }

        /// <summary>
        /// Matches on the parameter's display name in Chinese or English. The first ElementId
        /// parameter containing either phrase is used, and null is returned when none does.
        /// </summary>
        private Parameter FindSysTypeParam(Element e)
        {
            foreach (Parameter p in e.Parameters)
            {
                if ((p.Definition.Name.Contains("系统类型")
                    || p.Definition.Name.Contains("System Type"))
                    && p.StorageType == StorageType.ElementId)
                    return p;
            }
            return null;
        }

        /// <summary>
        /// Gathers element types in the duct-system and piping-system categories as requested,
        /// skipping repeated UniqueIds. Id is what gets set on the parameter, Uid goes to the
        /// recent list, and Name is shown in the picker.
        /// </summary>
        private List<SfSysInfo> CollectAllSystems(Document doc, bool includeDuct, bool includePipe)
        {
            var seen   = new HashSet<string>();
            var result = new List<SfSysInfo>();

            var cats = new List<ElementId>();
            if (includeDuct)
            {
                var ductCat = Category.GetCategory(doc, BuiltInCategory.OST_DuctSystem);
                if (ductCat != null) cats.Add(ductCat.Id);
            }

            if (includePipe)
            {
                var pipeCat = Category.GetCategory(doc, BuiltInCategory.OST_PipingSystem);
                if (pipeCat != null) cats.Add(pipeCat.Id);
            }

            foreach (var catId in cats)
            {
                var col = new FilteredElementCollector(doc)
                    .OfCategoryId(catId)
                    .WhereElementIsElementType();

                foreach (Element e in col)
                {
                    if (!seen.Add(e.UniqueId)) continue;
                    result.Add(new SfSysInfo
                    {
                        Id   = e.Id,
                        Uid  = e.UniqueId,
                        Name = e.Name
                    });
                }
            }
            return result;
        }

        /// <summary>取元素的全部接头</summary>
        private IList<Connector> GetConnectors(Element e)
        {
            // FamilyInstance
            if (e is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null)
                return fi.MEPModel.ConnectorManager.Connectors.Cast<Connector>().ToList();

            // Pipe
            if (e is Pipe p && p.ConnectorManager != null)
                return p.ConnectorManager.Connectors.Cast<Connector>().ToList();

            // Duct
            if (e is Duct d && d.ConnectorManager != null)
                return d.ConnectorManager.Connectors.Cast<Connector>().ToList();

            // 反射 fallback
            object cm = e.GetType().GetProperty("ConnectorManager")?.GetValue(e);
            // The reflection path covers other element types that expose ConnectorManager and
            // Connectors properties. An element with none of these yields an empty list, which
            // FixOneElement reports as 无接头.
            if (cm != null)
            {
                object cons = cm.GetType().GetProperty("Connectors")?.GetValue(cm);
                if (cons is System.Collections.IEnumerable items)
                    return items.Cast<Connector>().ToList();
            }
            return new List<Connector>();
        }
    }
}
