/*
 * Runs as a Revit external command: it shows the ID dialog, resolves the typed element ids in the
 * active document and applies the result to the chosen 3D view. A section box comes from the
 * elements' bounding boxes alone, or from their lowest reference level plus the dialog's top and
 * bottom offsets, and is set in its own transaction. Optional temporary isolation follows in a
 * second one. Finally the view is made active and the found elements are selected; the helpers
 * only read the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ID生三维
{
    /// <summary>
    /// Manual transaction mode means every model change here is wrapped in a transaction the
    /// command opens itself.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            Document doc = uiApp.ActiveUIDocument.Document;

            // 1. 弹窗
            IdTo3DWindow win = new IdTo3DWindow(doc);
            // ShowDialog blocks until the window closes; only its OK path returns true, and only
            // that path fills IdTokens, the view id and the offsets read below.
            bool? ok = win.ShowDialog();

            if (ok != true)
                return Result.Cancelled;

            // 2. 解析ID
            List<Element> elementsFound = new List<Element>();
            List<int> invalidIds = new List<int>();
            // A token is kept only if it parses to a positive int that resolves to an element; a
            // positive id with no element goes to invalidIds. Example: "123, abc, 0" keeps element
            // 123 if it exists and drops the other two tokens.
            foreach (string token in win.IdTokens)
            {
                int id;
                if (int.TryParse(token.Trim(), out id) && id > 0)
                {
                    var eid = new ElementId(id);
                    Element el = doc.GetElement(eid);
                    if (el != null)
                        elementsFound.Add(el);
                    else
                        invalidIds.Add(id);
                }
                else
                {
                    int parsedId;
                    int.TryParse(token.Trim(), out parsedId);
                    if (parsedId > 0) invalidIds.Add(parsedId);
                }
            }

            // The command stops only when nothing resolved; with partial matches it continues with
            // the elements found.
            if (elementsFound.Count == 0)
            {
                TaskDialog.Show("ID 生三维", "输入的 ID 均找不到对应构件。");
                return Result.Failed;
            }

            // 3. 获取目标视图
            View3D target3DView = doc.GetElement(win.SelectedViewId) as View3D;
            // The cast yields null when the id does not resolve to a View3D, which ends the
            // command.
            if (target3DView == null)
            {
                TaskDialog.Show("ID 生三维", "目标三维视图无效。");
                return Result.Failed;
            }

            // 4. 收集ElementId列表
            List<ElementId> elementIds = elementsFound.Select(el => el.Id).ToList();

            // 5. 设置剖面框（从标高+偏移起算）
            {
                string diagInfo = "";
                BoundingBoxXYZ sectionBox = null;

                // Both branches produce a box: checked uses level-based heights, unchecked uses
                // the elements' own extents with the XY margin. Either way the target view gets a
                // section box whenever any element has a bounding box.
                if (win.UseSectionBox)
                {
                    sectionBox = BuildSectionBox(doc, elementsFound, win.TopOffsetMm, win.BottomOffsetMm, out diagInfo);
                }
                else
                {
                    sectionBox = BuildSimpleBB(elementsFound);
                }

                // Null means no element had a bounding box or, for the level-based box, no level
                // was found; the view's section box is then left as it was.
                if (sectionBox != null)
                {
                    using (Transaction t = new Transaction(doc, "设置剖面框"))
                    {
                        t.Start();
                        target3DView.SetSectionBox(sectionBox);
                        t.Commit();
                    }
                }
            }

            // 6. 隔离临时显示模式
            if (win.IsolateElements)
            {
                using (Transaction t = new Transaction(doc, "隔离临时显示"))
                {
                    t.Start();
                    target3DView.IsolateElementsTemporary(elementIds);
                    t.Commit();
                }
            }

            // 7. 激活视图并选中构件
            UIDocument uidoc = uiApp.ActiveUIDocument;
            // The active view is reassigned only when it is not already the target.
            if (uidoc.ActiveView?.Id != target3DView.Id)
            {
                uidoc.ActiveView = target3DView;
            }

            uidoc.Selection.SetElementIds(elementIds);

            return Result.Succeeded;
        }

        /// <summary>
        /// 构建简单剖面框（构件包围盒，XY 外扩 330mm）
        /// </summary>
        private static BoundingBoxXYZ BuildSimpleBB(List<Element> elements)
        {
            // 330 mm in feet (330 / 304.8 ≈ 1.083 ft), since Revit's internal lengths are feet;
            // only X and Y get this margin, Z stays at the elements' extents.
            double feetMargin = 330.0 / 304.8;
            // Extremes start inverted so the first bounding box sets them; elements whose
            // model-space box (get_BoundingBox(null)) is null are skipped.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

            foreach (Element el in elements)
            {
                BoundingBoxXYZ bb = el.get_BoundingBox(null);
                if (bb != null)
                {
                    minX = Math.Min(minX, bb.Min.X);
                    minY = Math.Min(minY, bb.Min.Y);
                    minZ = Math.Min(minZ, bb.Min.Z);
                    maxX = Math.Max(maxX, bb.Max.X);
                    maxY = Math.Max(maxY, bb.Max.Y);
                    maxZ = Math.Max(maxZ, bb.Max.Z);
                }
            }

            // minX still above maxX means no element contributed a box.
            if (minX > maxX) return null;

            BoundingBoxXYZ b = new BoundingBoxXYZ();
            b.Transform = Transform.Identity;
            b.Min = new XYZ(minX - feetMargin, minY - feetMargin, minZ);
            b.Max = new XYZ(maxX + feetMargin, maxY + feetMargin, maxZ);
            return b;
        }

        /// <summary>
        /// 构建剖面框：从构件参照标高向上延伸（向上为正）
        /// 底部起始 = 最低参照标高 + 底偏移
        /// 顶部终止 = 最低参照标高 + 顶偏移
        /// 构件BB与计算边界取 min/max，确保不裁剪构件
        /// </summary>
        private static BoundingBoxXYZ BuildSectionBox(Document doc, List<Element> elements,
                                                      double topOffsetMm, double bottomOffsetMm,
                                                      out string diagInfo)
        {
            // Offsets convert from mm to feet, e.g. 6000 mm / 304.8 ≈ 19.685 ft.
            double topFt = topOffsetMm / 304.8;
            double bottomFt = bottomOffsetMm / 304.8;
            double feetMargin = 330.0 / 304.8;

            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            double lowestLevel = double.MaxValue;

            // diag builds a readable trace of every input and derived value, handed back through
            // diagInfo.
            var diag = new System.Collections.Generic.List<string>();
            diag.Add($"顶偏移: {topOffsetMm}mm = {topFt:F4}ft");
            diag.Add($"底偏移: {bottomOffsetMm}mm = {bottomFt:F4}ft");
            diag.Add($"外扩: 330mm = {feetMargin:F4}ft");
            diag.Add("");

            // 获取 Revit 项目基点的 Z 偏移量
            double worldOffsetZ = GetWorldOffsetZ(doc);
            diag.Add($"项目基点Z偏移: {worldOffsetZ:F4}ft ≈ {worldOffsetZ * 304.8:F0}mm");
            diag.Add("");

            foreach (Element elem in elements)
            {
                BoundingBoxXYZ bb = elem.get_BoundingBox(null);
                // These 0 defaults only feed the trace line when the element has no bounding box.
                double bbMinZ = bb?.Min.Z ?? 0;
                double bbMaxZ = bb?.Max.Z ?? 0;

                if (bb != null)
                {
                    minX = Math.Min(minX, bb.Min.X);
                    minY = Math.Min(minY, bb.Min.Y);
                    minZ = Math.Min(minZ, bb.Min.Z);
                    maxX = Math.Max(maxX, bb.Max.X);
                    maxY = Math.Max(maxY, bb.Max.Y);
                    maxZ = Math.Max(maxZ, bb.Max.Z);
                }

                // NaN means no level was found; such an element still widens the extents but adds
                // nothing to lowestLevel.
                double elev = GetElementLevelElevation(doc, elem);
                string elevStr;
                if (!double.IsNaN(elev))
                {
                    // The level elevation plus the base-point Z offset is taken as the world
                    // height; the lowest value over all elements is the datum for both offsets.
                    double worldZ = elev + worldOffsetZ;
                    lowestLevel = Math.Min(lowestLevel, worldZ);
                    elevStr = $"标高(项目)={elev:F4}ft → 世界={worldZ:F4}ft(≈{worldZ * 304.8:F0}mm)";
                }
                else
                {
                    elevStr = "*** 未找到标高，已丢弃 ***";
                }

                diag.Add($"ID={elem.Id.IntegerValue} {elevStr}  BB_Z=[{bbMinZ:F2}, {bbMaxZ:F2}]ft");
            }

            if (minX > maxX)
            {
                diagInfo = string.Join("\n", diag) + "\nERROR: 无有效包围盒";
                return null;
            }

            // lowestLevel is still at its double.MaxValue start only when no element produced a
            // level.
            if (lowestLevel > 1e100)
            {
                diag.Add("");
                diag.Add("ERROR: 所有构件均未找到参照标高，无法计算剖面框。");
                diagInfo = string.Join("\n", diag);
                return null;
            }

            // 底/顶边界：最低标高 + 偏移
            double userMinZ = lowestLevel + bottomFt;
            double userMaxZ = lowestLevel + topFt;
            // The offset range is widened, never narrowed, to the elements' own Z extents so no
            // element is cut. Example: datum 10 ft, bottom 0, top 6000 mm give [10, 29.685];
            // elements spanning [12, 35] ft yield a final Z range of [10, 35].
            double clampedMinZ = Math.Min(userMinZ, minZ);
            double clampedMaxZ = Math.Max(userMaxZ, maxZ);

            // xy 外扩
            minX -= feetMargin;
            minY -= feetMargin;
            maxX += feetMargin;
            maxY += feetMargin;

            diag.Add("");
            diag.Add($"最低参照标高: {lowestLevel:F4}ft ≈ {lowestLevel * 304.8:F0}mm");
            diag.Add($"用户Z范围(标高+偏移): [{userMinZ:F4}, {userMaxZ:F4}]ft");
            diag.Add($"构件BB Z范围: [{minZ:F4}, {maxZ:F4}]ft");
            diag.Add($"最终剖面框 Z: [{clampedMinZ:F4}, {clampedMaxZ:F4}]ft");
            double boxHeight = clampedMaxZ - clampedMinZ;
            diag.Add($"剖面框高度: {boxHeight:F4}ft ≈ {boxHeight * 304.8:F0}mm");
            diag.Add($"剖面框 XY: [{minX:F2},{minY:F2}] ~ [{maxX:F2},{maxY:F2}]");
            diagInfo = string.Join("\n", diag);

            var box = new BoundingBoxXYZ();
            box.Transform = Transform.Identity;
            box.Min = new XYZ(minX, minY, clampedMinZ);
            box.Max = new XYZ(maxX, maxY, clampedMaxZ);
            return box;
        }

        /// <summary>
        /// 获取 Revit 项目基点的 Z 偏移量。
        /// 优先通过 BasePoint.GetProjectBasePoint 获取，回退使用 ActiveProjectLocation 的变换。
        /// </summary>
        private static double GetWorldOffsetZ(Document doc)
        {
            // A failing source falls through to the next one; if both fail the result is 0, so
            // level elevations are used unshifted.
            try
            {
                // BasePoint.GetProjectBasePoint 直接返回项目基点对象，其 Position 即基点在内部坐标系的位置
                BasePoint pBase = BasePoint.GetProjectBasePoint(doc);
                if (pBase != null)
                    return pBase.Position.Z;
            }
            catch { }

            try
            {
                // 回退：通过 ActiveProjectLocation.GetTransform()
                ProjectLocation loc = doc.ActiveProjectLocation;
                Transform trans = loc.GetTransform();
                // The fallback takes the Z of the active project location's transform origin.
                return trans.Origin.Z;
            }
            catch { }

            return 0.0;
        }

        /// <summary>
        /// 获取构件关联的标高（Level.Elevation）。
        /// 优先通过 LevelId 直接查找 Level，回退尝试标高参数，找不到则返回 NaN。
        /// </summary>
        private static double GetElementLevelElevation(Document doc, Element elem)
        {
            // 方式1: 直接通过 Element.LevelId（设备/附件/管件最可靠）
            ElementId levelId = elem.LevelId;
            // Sources are tried in order and the first Level found wins, so the element's own
            // LevelId takes precedence over any parameter.
            if (levelId != null && levelId != ElementId.InvalidElementId)
            {
                Level level = doc.GetElement(levelId) as Level;
                if (level != null)
                    return level.Elevation;
            }

            // 方式2: MEPCurve.ReferenceLevel（管道/风管/线管）
            MEPCurve mepCurve = elem as MEPCurve;
            if (mepCurve != null)
            {
                // An exception while reading ReferenceLevel is swallowed and the parameter lookups
                // run instead.
                try
                {
                    Level refLevel = mepCurve.ReferenceLevel;
                    if (refLevel != null && refLevel.Id != ElementId.InvalidElementId)
                        return refLevel.Elevation;
                }
                catch { }
            }

            // 方式3: BuiltInParameter 标高参数
            BuiltInParameter[] paramIds = new BuiltInParameter[]
            {
                BuiltInParameter.FAMILY_BASE_LEVEL_PARAM,
                BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM,
                BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM,
                BuiltInParameter.SCHEDULE_TOP_LEVEL_PARAM,
                BuiltInParameter.SCHEDULE_LEVEL_PARAM,
                BuiltInParameter.RBS_START_LEVEL_PARAM,
                BuiltInParameter.RBS_REFERENCE_LEVEL_PARAM,
                BuiltInParameter.RBS_SYSTEM_REFERENCE_LEVEL_PARAM,
                BuiltInParameter.INSTANCE_ELEVATION_PARAM,
            };

            // A parameter is followed only when it stores an ElementId that resolves to a Level;
            // any other parameter is skipped.
            foreach (BuiltInParameter bip in paramIds)
            {
                Parameter param = elem.get_Parameter(bip);
                if (param != null && param.StorageType == StorageType.ElementId)
                {
                    ElementId lid = param.AsElementId();
                    if (lid != null && lid != ElementId.InvalidElementId)
                    {
                        Level level = doc.GetElement(lid) as Level;
                        if (level != null)
                            return level.Elevation;
                    }
                }
            }

            // 方式4: 查找常见名称参数（如"参照标高"、"Reference Level"等）
            string[] commonNames = new string[] { "参照标高", "Reference Level", "Base Level",
                                                  "Associated Level", "标高", "Level" };
            // Chinese and English display names are tried in this order, under the same ElementId
            // and Level checks.
            foreach (string name in commonNames)
            {
                Parameter param = elem.LookupParameter(name);
                if (param != null && param.StorageType == StorageType.ElementId)
                {
                    ElementId lid = param.AsElementId();
                    if (lid != null && lid != ElementId.InvalidElementId)
                    {
                        Level level = doc.GetElement(lid) as Level;
                        if (level != null)
                            return level.Elevation;
                    }
                }
            }

            // 无有效标高 → 返回 NaN（剖面框只处理有标高的构件）
            return double.NaN;
        }
    }
}
