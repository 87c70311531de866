/*
 * Decides which element IDs from a collision report lie within a work area and offers helpers for
 * matching report columns to linked models. A work area comes from one of three factories (view
 * crop box, scope box or merged filled regions), each giving a plan-view box in _aabb; the
 * filled-region factory also keeps its polygons. Evaluation resolves each ID, takes approximate
 * bounds from ContainmentChecker, rejects elements whose bounds miss the box, and with polygons
 * present runs rectangle, location-curve, location-point or box-centre tests. EvaluateColumnIds
 * works in a linked document when TryGetLinkDoc finds one, mapping bounds through the link
 * transform first. Most failures during evaluation default to "inside".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ReportConvertPluginPro.Geometry;

namespace ReportConvertPluginPro.Services
{
    /// <summary>
    /// 工作范围评估器 —— v1.15 全判据体系核心。
    /// 按构件 ID 评估构件是否与工作范围有交集。
    /// </summary>
    public class WorkAreaEvaluator
    {
        /// <summary>
        /// Host document; evaluation looks elements up here unless EvaluateColumnIds is given a
        /// link document.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Assigned by every factory before it returns; the private constructor leaves it unset, so
        /// instances come only from the factories.
        /// </summary>
        private AreaBox _aabb;
        /// <summary>
        /// Empty for view and scope-box work areas, which makes the box alone decide membership.
        /// </summary>
        private List<RegionBoundary> _polygons;

        /// <summary>
        /// 检查碰撞记录中的构件 ID 在当前模型及其链接模型中是否存在碰撞。
        /// 1. 同一模型内：同一行 A列ID==B列ID（自碰撞）
        /// 2. 跨模型：本模型的 ID 在链接模型中也存在且类别不同
        /// 返回所有发现的碰撞描述。
        /// </summary>
        public static List<string> CheckIdCollisions(Document doc, List<CollisionRecord> records)
        {
            var result = new List<string>();
            // Returns an empty list rather than throwing on missing input.
            if (doc == null || records == null || records.Count == 0) return result;

            // The whole scan is guarded, so a failure part-way returns the messages collected up
            // to that point.
            try
            {
                // 收集所有链接模型文档
                var linkDocs = new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>()
                    .Select(li => { try { return li.GetLinkDocument(); } catch { return null; } })
                    .Where(d => d != null)
                    .ToList();

                // 1. 自碰撞检查：同一行 A列ID == B列ID（无需链接模型）
                var checkedIds = new HashSet<int>();

                // Self-collision pass: a record whose A and B IDs are equal and positive is
                // reported once per ID, using checkedIds to drop repeats; the cross-model tag is
                // added only because at least one link document loaded.
                foreach (var r in records)
                {
                    if (r == null) continue;
                    if (r.ElementIdA.HasValue && r.ElementIdB.HasValue
                        && r.ElementIdA.Value == r.ElementIdB.Value && r.ElementIdA.Value > 0)
                    {
                        int id = r.ElementIdA.Value;
                        if (checkedIds.Add(id))
                        {
                            var elem = doc.GetElement(new ElementId(id));
                            // The category comes from the host document, so an ID that exists only
                            // in a link shows the not-found text.
                            string myCat = elem?.Category?.Name ?? "未找到";
                            result.Add("ID " + id + "：同一行A列B列ID相同" + (linkDocs.Count > 0 ? "（跨模型碰撞）" : "") + "，本模型类别=" + myCat);
                        }
                    }
                }

                // 2. 有链接模型时：检查本模型 ID 是否在链接模型中也存在碰撞
                if (linkDocs.Count == 0) return result;

                // Cross-model pass with its own seen-set, so an ID already reported as a
                // self-collision is still checked here; each positive ID from either column is
                // examined once.
                var crossCheckedIds = new HashSet<int>();
                foreach (var r in records)
                {
                    if (r == null) continue;
                    foreach (var idVal in new[] { r.ElementIdA, r.ElementIdB })
                    {
                        if (!idVal.HasValue || idVal.Value <= 0) continue;
                        int id = idVal.Value;
                        if (crossCheckedIds.Contains(id)) continue;
                        crossCheckedIds.Add(id);

                        var myElem = doc.GetElement(new ElementId(id));
                        // IDs that do not exist in the host are skipped; this pass only compares
                        // host elements with link elements.
                        if (myElem == null) continue;

                        // 在链接模型中查找相同 ID 的构件
                        foreach (var linkDoc in linkDocs)
                        {
                            try
                            {
                                // The first link document holding the same ID ends the search
                                // through the break, whether or not the categories differ, so
                                // later links are never compared for that ID.
                                var linkElem = linkDoc.GetElement(new ElementId(id));
                                if (linkElem != null)
                                {
                                    // 对比构件类别
                                    string myCat = myElem.Category?.Name ?? "未知";
                                    string linkCat = linkElem.Category?.Name ?? "未知";
                                    // Same category counts as no clash; for example ID 501 being a
                                    // wall in both documents adds nothing, while wall in the host
                                    // and pipe in the link adds one line.
                                    if (myCat != linkCat)
                                    {
                                        result.Add("ID " + id + "：本模型=" + myCat + "，链接模型=" + linkCat);
                                    }
                                    break;
                                }
                            }
                            catch { /* 跳过无法访问的链接文档 */ }
                        }
                    }
                }
            }
            catch { /* 检查失败时返回已收集的结果 */ }

            return result;
        }

        /// <summary>
        /// 判断指定列是否应视为宿主构件。
        /// 判据：模型字段以 .rvt 结尾的为链接构件，不视为宿主（false）；
        /// 否则视为宿主（true）。
        /// </summary>
        public static bool IsColumnHost(List<CollisionRecord> records, bool isColumnA)
        {
            // With no records the column is treated as host.
            if (records == null) return true;
            // Only the first record with a non-empty model value decides; for example ModelA "
            // Structure.rvt" trims to a name ending in .rvt, so the result is false and every
            // later record is ignored.
            foreach (var r in records)
            {
                if (r == null) continue;
                string modelVal = (isColumnA ? r.ModelA : r.ModelB);
                if (string.IsNullOrEmpty(modelVal)) continue;
                // 模型字段含 .rvt → 是链接构件，视为非宿主
                return !modelVal.Trim().EndsWith(".rvt", StringComparison.OrdinalIgnoreCase);
            }
            // No record named a model for this column, so it falls back to host.
            return true; // 缺省视为宿主
        }

        /// <summary>
        /// 按模型名称查找链接模型文档及其变换矩阵。
        /// </summary>
        public static bool TryGetLinkDoc(Document doc, string modelName, out Document linkDoc, out Transform transform)
        {
            // Outs are cleared first so every false return leaves both null.
            linkDoc = null;
            transform = null;
            if (doc == null || string.IsNullOrEmpty(modelName)) return false;
            try
            {
                // The .rvt suffix is stripped from both sides before comparing, so "Arch.rvt" and
                // "Arch" compare as "Arch".
                string cleanModel = modelName.Trim();
                if (cleanModel.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
                    cleanModel = cleanModel.Substring(0, cleanModel.Length - 4);

                IEnumerable<RevitLinkInstance> linkInstances = new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>();
                foreach (var li in linkInstances)
                {
                    string linkName = null;
                    try { linkName = li.Name; } catch { }
                    if (string.IsNullOrEmpty(linkName)) continue;
                    string cleanLink = linkName.Trim();
                    if (cleanLink.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
                        cleanLink = cleanLink.Substring(0, cleanLink.Length - 4);
                    // Loose match: equal names, or either name containing the other, with ordinal
                    // case-sensitive comparison; the first instance in collector order that
                    // matches and has a loaded document wins, so "Arch" also matches a link named
                    // "Arch-MEP".
                    if (cleanLink == cleanModel || cleanLink.Contains(cleanModel)
                        || cleanModel.Contains(cleanLink))
                    {
                        try { linkDoc = li.GetLinkDocument(); }
                        catch { linkDoc = null; }
                        // A matching instance whose link document is not loaded is passed over,
                        // and the search continues with the next instance.
                        if (linkDoc == null) continue;
                        // The transform may stay null while the method still returns true;
                        // EvaluateColumnIds treats a null transform as no mapping.
                        try { transform = li.GetTotalTransform(); }
                        catch { transform = null; }
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        #region 构造

        /// <summary>
        /// Starts with no polygons; each factory then sets _aabb and, for filled regions, the
        /// polygon list.
        /// </summary>
        private WorkAreaEvaluator(Document doc)
        {
            _doc = doc;
            _polygons = new List<RegionBoundary>();
        }

        /// <summary>从视图裁剪范围创建（视图内全部构件参与）。</summary>
        public static WorkAreaEvaluator FromViewRange(Document doc, View view)
        {
            // Only X and Y are taken from the view box; Z is passed as 0, 0, false in every case
            // here.
            var ev = new WorkAreaEvaluator(doc);
            try
            {
                // A null view is thrown on purpose so the catch below produces the same unbounded
                // box as a missing crop.
                if (view == null) throw new ArgumentNullException(nameof(view));
                BoundingBoxXYZ bb = view.get_BoundingBox(null);
                if (bb == null)
                {
                    // 无裁剪 → 无限制
                    ev._aabb = new AreaBox(double.MinValue, double.MinValue, double.MaxValue, double.MaxValue, 0, 0, false);
                    return ev;
                }
                // Box from the view's bounding box, queried with no view argument.
                ev._aabb = new AreaBox(bb.Min.X, bb.Min.Y, bb.Max.X, bb.Max.Y, 0, 0, false);
            }
            catch
            {
                // Any failure reading the view gives an unbounded box, so every found element
                // passes the box test.
                ev._aabb = new AreaBox(double.MinValue, double.MinValue, double.MaxValue, double.MaxValue, 0, 0, false);
            }
            return ev;
        }

        /// <summary>从范围框创建。</summary>
        public static WorkAreaEvaluator FromScopeBox(Document doc, Element scopeBox)
        {
            var ev = new WorkAreaEvaluator(doc);
            BoundingBoxXYZ bb = null;
            // A null scope box or a failing query both lead to the unbounded box below.
            try { bb = scopeBox?.get_BoundingBox(null); } catch { bb = null; }
            if (bb != null)
                ev._aabb = new AreaBox(bb.Min.X, bb.Min.Y, bb.Max.X, bb.Max.Y, 0, 0, false);
            else
                ev._aabb = new AreaBox(double.MinValue, double.MinValue, double.MaxValue, double.MaxValue, 0, 0, false);
            return ev;
        }

        /// <summary>从去重后的填充区域创建。</summary>
        public static WorkAreaEvaluator FromFilledRegions(Document doc, List<FilledRegion> regions)
        {
            // Unlike ExclusionEvaluator, extraction and merging are not guarded here, so a null
            // list or a failing region raises to the caller.
            var ev = new WorkAreaEvaluator(doc);
            var polygons = new List<RegionBoundary>();
            foreach (var r in regions)
                polygons.AddRange(RegionBoundary.ExtractRegions(r));
            polygons = RegionBoundary.MergeAdjacent(polygons);
            ev._polygons = polygons;

            // 计算合并后的 AABB
            if (polygons.Count == 0)
            {
                // No polygons after merging gives an unbounded box and an empty polygon list, so
                // every element that still exists counts as inside.
                ev._aabb = new AreaBox(double.MinValue, double.MinValue, double.MaxValue, double.MaxValue, 0, 0, false);
            }
            else
            {
                // Seeds are inverted so the first polygon sets all four; for bounds [0,10]x[0,5]
                // and [8,20]x[-2,3] the union is [0,20]x[-2,5].
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                foreach (var poly in polygons)
                {
                    poly.GetBounds(out double pMinX, out double pMinY, out double pMaxX, out double pMaxY);
                    if (pMinX < minX) minX = pMinX;
                    if (pMinY < minY) minY = pMinY;
                    if (pMaxX > maxX) maxX = pMaxX;
                    if (pMaxY > maxY) maxY = pMaxY;
                }
                ev._aabb = new AreaBox(minX, minY, maxX, maxY, 0, 0, false);
            }
            return ev;
        }
        #endregion

        #region 评估

        /// <summary>
        /// 批量评估构件是否"与工作范围有交集"。
        /// 返回交集的 ElementId 集合。
        /// </summary>
        public HashSet<int> Evaluate(HashSet<int> elementIds, out int notFoundCount)
        {
            notFoundCount = 0;
            var result = new HashSet<int>();
            if (elementIds == null || elementIds.Count == 0 || _doc == null)
                return result;

            // Iterates a copy of the set.
            var idList = elementIds.ToList();

            foreach (int intId in idList)
            {
                Element elem = null;
                try { elem = _doc.GetElement(new ElementId(intId)); }
                catch { elem = null; }
                // Missing or unreadable elements are counted and left out of the result.
                if (elem == null) { notFoundCount++; continue; }

                bool inWorkArea = false;
                double elemMinX, elemMinY, elemMaxX, elemMaxY, elemMinZ, elemMaxZ;
                try
                {
                    // Approximate bounds in the document's own coordinates; the same frame the
                    // work-area box uses when both come from the host.
                    var bounds = ContainmentChecker.GetApproxBounds(elem);
                    elemMinX = bounds.minX; elemMinY = bounds.minY; elemMaxX = bounds.maxX; elemMaxY = bounds.maxY; elemMinZ = bounds.minZ; elemMaxZ = bounds.maxZ;
                }
                catch
                {
                    // If bounds cannot be read, the element gets an all-covering box, so it passes
                    // the box test and is decided by the polygon checks.
                    elemMinX = elemMinY = elemMinZ = double.MinValue;
                    elemMaxX = elemMaxY = elemMaxZ = double.MaxValue;
                }

                try
                {
                    // 第1层：AABB 快速筛选
                    if (!_aabb.IntersectsAABB(elemMinX, elemMinY, elemMaxX, elemMaxY, elemMinZ, elemMaxZ))
                    {
                        // Layered test: a box miss rejects outright; a box hit with no polygons
                        // accepts; otherwise CheckPolygonIntersect decides.
                        inWorkArea = false;
                    }
                    else if (_polygons == null || _polygons.Count == 0)
                    {
                        // AABB 内视为工作范围内
                        inWorkArea = true;
                    }
                    else
                    {
                        // 第2层：多边形检测
                        inWorkArea = CheckPolygonIntersect(elemMinX, elemMinY, elemMaxX, elemMaxY, elem);
                    }
                }
                catch { inWorkArea = true; } // 防御性默认

                // An exception in any of the checks is caught and counted as inside, so errors
                // widen the result rather than shrink it.
                if (inWorkArea)
                    result.Add(intId);
            }

            return result;
        }

        /// <summary>
        /// 评估构件交集，返回交集的 ElementId 集合和未找到（已删除的）构件 ID 集合。
        /// </summary>
        public HashSet<int> EvaluateWithNotFound(HashSet<int> elementIds, out HashSet<int> notFoundIds, out int notFoundCount)
        {
            // Same steps as Evaluate, but also returns which IDs were missing; since the input is
            // a set, notFoundCount always equals notFoundIds.Count.
            notFoundIds = new HashSet<int>();
            notFoundCount = 0;
            var result = new HashSet<int>();
            if (elementIds == null || elementIds.Count == 0 || _doc == null)
                return result;

            var idList = elementIds.ToList();

            foreach (int intId in idList)
            {
                Element elem = null;
                try { elem = _doc.GetElement(new ElementId(intId)); }
                catch { elem = null; }
                // Missing IDs are both recorded and counted, then skipped.
                if (elem == null) { notFoundIds.Add(intId); notFoundCount++; continue; }

                bool inWorkArea = false;
                double elemMinX, elemMinY, elemMaxX, elemMaxY, elemMinZ, elemMaxZ;
                try
                {
                    var bounds = ContainmentChecker.GetApproxBounds(elem);
                    elemMinX = bounds.minX; elemMinY = bounds.minY; elemMaxX = bounds.maxX; elemMaxY = bounds.maxY; elemMinZ = bounds.minZ; elemMaxZ = bounds.maxZ;
                }
                catch
                {
                    elemMinX = elemMinY = elemMinZ = double.MinValue;
                    elemMaxX = elemMaxY = elemMaxZ = double.MaxValue;
                }

                try
                {
                    // Box test, then polygon test, as in Evaluate, with failures counting as
                    // inside.
                    if (!_aabb.IntersectsAABB(elemMinX, elemMinY, elemMaxX, elemMaxY, elemMinZ, elemMaxZ))
                    {
                        inWorkArea = false;
                    }
                    else if (_polygons == null || _polygons.Count == 0)
                    {
                        inWorkArea = true;
                    }
                    else
                    {
                        inWorkArea = CheckPolygonIntersect(elemMinX, elemMinY, elemMaxX, elemMaxY, elem);
                    }
                }
                catch { inWorkArea = true; }

                if (inWorkArea)
                    result.Add(intId);
            }

            return result;
        }

        /// <summary>
        /// 评估报告中一列（A 列或 B 列）构件是否在工作范围内。
        /// 1. 从链接模型（若有）或本模型获取构件
        /// 2. 应用链接变换矩阵到构件边界
        /// 3. AABB + 多边形交叉检测
        /// </summary>
        public HashSet<int> EvaluateColumnIds(HashSet<int> elementIds, Document linkDoc, Transform linkTransform, out HashSet<int> notFoundIds)
        {
            // No missing count is returned; callers take notFoundIds.Count instead.
            notFoundIds = new HashSet<int>();
            var result = new HashSet<int>();
            if (elementIds == null || elementIds.Count == 0) return result;

            // With no link document the host document is searched, so a host column passes null
            // for both linkDoc and linkTransform.
            var targetDoc = linkDoc ?? _doc;
            if (targetDoc == null) return result;

            foreach (int intId in elementIds)
            {
                Element elem = null;
                try { elem = targetDoc.GetElement(new ElementId(intId)); }
                catch { elem = null; }
                if (elem == null) { notFoundIds.Add(intId); continue; }

                double elemMinX, elemMinY, elemMaxX, elemMaxY, elemMinZ, elemMaxZ;
                try
                {
                    // Bounds are read in the searched document's coordinates and, for a
                    // non-identity link transform, mapped into host coordinates before any test
                    // against the work area.
                    var bounds = ContainmentChecker.GetApproxBounds(elem);
                    elemMinX = bounds.minX; elemMinY = bounds.minY; elemMaxX = bounds.maxX; elemMaxY = bounds.maxY; elemMinZ = bounds.minZ; elemMaxZ = bounds.maxZ;
                }
                catch
                {
                    elemMinX = elemMinY = elemMinZ = double.MinValue;
                    elemMaxX = elemMaxY = elemMaxZ = double.MaxValue;
                }

                // 应用链接变换矩阵到构件边界
                if (linkTransform != null && !linkTransform.IsIdentity)
                    TransformBounds(ref elemMinX, ref elemMinY, ref elemMaxX, ref elemMaxY, ref elemMinZ, ref elemMaxZ, linkTransform);

                bool inWorkArea = false;
                try
                {
                    if (!_aabb.IntersectsAABB(elemMinX, elemMinY, elemMaxX, elemMaxY, elemMinZ, elemMaxZ))
                        inWorkArea = false;
                    else if (_polygons == null || _polygons.Count == 0)
                        inWorkArea = true;
                    else
                        inWorkArea = CheckPolygonIntersect(elemMinX, elemMinY, elemMaxX, elemMaxY, elem, linkTransform);
                }
                catch { inWorkArea = true; }

                if (inWorkArea) result.Add(intId);
            }

            return result;
        }

        /// <summary>
        /// 应用坐标变换到构件边界盒，返回变换后的极小外接 AABB。
        /// </summary>
        private static void TransformBounds(ref double minX, ref double minY, ref double maxX, ref double maxY,
            ref double minZ, ref double maxZ, Transform t)
        {
            // Null or identity transforms leave the bounds unchanged.
            if (t == null || t.IsIdentity) return;
            // 变换 8 个角点
            var corners = new[] {
                new[]{minX,minY,minZ}, new[]{maxX,minY,minZ},
                new[]{minX,maxY,minZ}, new[]{maxX,maxY,minZ},
                new[]{minX,minY,maxZ}, new[]{maxX,minY,maxZ},
                new[]{minX,maxY,maxZ}, new[]{maxX,maxY,maxZ}
            };
            // All eight corners are mapped and a new enclosing box is taken, so rotation grows the
            // box; the unit square [0,1]x[0,1] turned 45 degrees about the origin becomes x in
            // [-0.707,0.707] and y in [0,1.414].
            double nMinX = double.MaxValue, nMinY = double.MaxValue, nMinZ = double.MaxValue;
            double nMaxX = double.MinValue, nMaxY = double.MinValue, nMaxZ = double.MinValue;
            foreach (var c in corners)
            {
                XYZ p = t.OfPoint(new XYZ(c[0], c[1], c[2]));
                if (p.X < nMinX) nMinX = p.X; if (p.Y < nMinY) nMinY = p.Y; if (p.Z < nMinZ) nMinZ = p.Z;
                if (p.X > nMaxX) nMaxX = p.X; if (p.Y > nMaxY) nMaxY = p.Y; if (p.Z > nMaxZ) nMaxZ = p.Z;
            }
            // Written back through the ref parameters, replacing the caller's values.
            minX = nMinX; minY = nMinY; minZ = nMinZ;
            maxX = nMaxX; maxY = nMaxY; maxZ = nMaxZ;
        }

        private bool CheckPolygonIntersect(double minX, double minY, double maxX, double maxY, Element elem, Transform linkTransform = null)
        {
            // Callers reach this only with a non-empty list; a null list counts as inside.
            if (_polygons == null) return true;

            try
            {
                // 构件外接矩形与多边形相交检测
                foreach (var poly in _polygons)
                {
                    if (poly == null) continue;
                    try
                    {
                        // Any polygon that overlaps the element's bounding rectangle decides at
                        // once; a polygon that throws is skipped.
                        if (poly.IntersectsRect(minX, minY, maxX, maxY))
                            return true;
                    }
                    catch { }
                }
            }
            catch { }

            // 额外检测：如果构件有 LocationCurve，采样曲线上的点
            try
            {
                var loc = elem?.Location;
                var curveLoc = loc as LocationCurve;
                if (curveLoc != null && curveLoc.Curve != null)
                {
                    var p0 = curveLoc.Curve.GetEndPoint(0);
                    var p1 = curveLoc.Curve.GetEndPoint(1);
                    if (linkTransform != null && !linkTransform.IsIdentity)
                    {
                        p0 = linkTransform.OfPoint(p0);
                        p1 = linkTransform.OfPoint(p1);
                    }
                    // Thirteen points (t = 0, 1/12, ..., 1) on the straight line between the
                    // curve's endpoints; for endpoints (0,0) and (12,6) they are (0,0), (1,0.5),
                    // ..., (12,6), and a point inside any polygon accepts the element.
                    int samples = 12;
                    for (int i = 0; i <= samples; i++)
                    {
                        double t = (double)i / samples;
                        double px = p0.X + (p1.X - p0.X) * t;
                        double py = p0.Y + (p1.Y - p0.Y) * t;
                        foreach (var poly in _polygons)
                        {
                            if (poly == null) continue;
                            try
                            {
                                if (poly.ContainsPoint(px, py))
                                    return true;
                            }
                            catch { }
                        }
                    }
                }
                else
                {
                    // 点构件：检查位置点
                    var locPt = loc as LocationPoint;
                    if (locPt != null && locPt.Point != null)
                    {
                        // Point-based elements are tested by their single location point, mapped
                        // through the link transform when one applies.
                        var pt = locPt.Point;
                        if (linkTransform != null && !linkTransform.IsIdentity)
                            pt = linkTransform.OfPoint(pt);
                        foreach (var poly in _polygons)
                        {
                            if (poly == null) continue;
                            try
                            {
                                if (poly.ContainsPoint(pt.X, pt.Y))
                                    return true;
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        // 最后尝试：AABB 中心点
                        double cx = (minX + maxX) / 2;
                        // Elements with neither a curve nor a point location are tested by the
                        // centre of their box; with the all-covering fallback box this is (0,0),
                        // since double.MinValue plus double.MaxValue is zero.
                        double cy = (minY + maxY) / 2;
                        foreach (var poly in _polygons)
                        {
                            if (poly == null) continue;
                            try
                            {
                                if (poly.ContainsPoint(cx, cy))
                                    return true;
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }

            // Reached only when no rectangle or point test hit any polygon.
            return false;
        }
        #endregion

        #region 工具

        /// <summary>工作范围存在性校验。</summary>
        public bool Validate()
        {
            // 有 AABB 裁剪 或 有多边形
            return !(_aabb.MinX == double.MinValue && _aabb.MaxX == double.MaxValue && !_aabb.LimitZ)
                   || (_polygons != null && _polygons.Count > 0);
        }

        /// <summary>获取工作范围描述。</summary>
        public string GetAabbDescription()
        {
            // The unbounded case is recognised only by the X sentinels set by the factories.
            if (_aabb.MinX == double.MinValue && _aabb.MaxX == double.MaxValue)
                return "无限制";
            // Values are shown to one decimal, so MinX 3.14159 prints as 3.1.
            string desc = $"X[{_aabb.MinX:F1},{_aabb.MaxX:F1}] Y[{_aabb.MinY:F1},{_aabb.MaxY:F1}]";
            if (_aabb.LimitZ)
                desc += $" Z[{_aabb.MinZ:F1},{_aabb.MaxZ:F1}]";
            else
                desc += " Z不限";
            // The polygon count is appended only for filled-region work areas that kept polygons.
            if (_polygons != null && _polygons.Count > 0)
                desc += $" (含{_polygons.Count}个多边形)";
            return desc;
        }
        #endregion
    }
}
