/*
 * Defines the XML model for exported mapping data: connector points and full-length pipe or duct
 * segments, each tagged with a system name, UID and category. It also holds the Revit helpers that
 * read connectors, systems, levels and system types. SmSegmentMatcher works in two steps:
 * BuildIndex buckets the exported segments into a 1 m grid, and Match reads that grid to test one
 * straight pipe or duct against nearby segments by perpendicular offset and overlap, returning a
 * hit or leaving a note. SmNetworkGrouper splits a list of elements into connected groups by
 * walking connectors through fittings and accessories. Record coordinates are in feet and
 * tolerances in millimetres, converted through MmToFeet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Plumbing;

namespace SysMapper
{
    // 系统条目（标签用）
    public class SmSysInfo
    {
        /// <summary>
        /// XmlIgnore keeps the ElementId out of the XML, so only Uid and Name survive a save and
        /// load.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public ElementId Id    { get; set; }

        [System.Xml.Serialization.XmlElement]
        public string Uid { get; set; }

        [System.Xml.Serialization.XmlElement]
        public string Name { get; set; }
    }

    // 导出数据（xml 根元素）
    [System.Xml.Serialization.XmlRoot("SysMapperData")]
    public class SmExportData
    {
        /// <summary>
        /// These defaults are set by the constructor, so when XmlSerializer reads a file that lacks
        /// Version or ToleranceMm, the property keeps "2.0" or 5.0.
        /// </summary>
        [System.Xml.Serialization.XmlElement] public string Version          { get; set; } = "2.0";
        [System.Xml.Serialization.XmlElement] public string SourceFile        { get; set; }
        [System.Xml.Serialization.XmlElement] public string ExportedAt        { get; set; }
        [System.Xml.Serialization.XmlElement] public double ToleranceMm       { get; set; } = 5.0;
        [System.Xml.Serialization.XmlElement] public int    SrcTotalCount     { get; set; }
        [System.Xml.Serialization.XmlElement] public int    SrcNoSystemCount  { get; set; }
        [System.Xml.Serialization.XmlElement] public int    SrcNoConnCount    { get; set; }
        [System.Xml.Serialization.XmlElement] public int    SrcNoSysTypeCount { get; set; }

        /// <summary>
        /// Serialized as a Connectors element with one Record child per item. The initializer means
        /// a file without this element still yields an empty list, not null.
        /// </summary>
        [System.Xml.Serialization.XmlArray("Connectors")]
        [System.Xml.Serialization.XmlArrayItem("Record")]
        public List<SmConnectorRecord> Connectors { get; set; } = new List<SmConnectorRecord>();

        // v2.x：管线（Pipe/Duct）的全长骨架段
        [System.Xml.Serialization.XmlArray("Segments")]
        [System.Xml.Serialization.XmlArrayItem("Seg")]
        public List<SmSegmentRecord> Segments { get; set; } = new List<SmSegmentRecord>();
    }

    /// <summary>
    /// One exported connector point: coordinates, system name and category are written as
    /// attributes, and the UID as a child element.
    /// </summary>
    public class SmConnectorRecord
    {
        [System.Xml.Serialization.XmlAttribute] public double X          { get; set; }
        [System.Xml.Serialization.XmlAttribute] public double Y          { get; set; }
        [System.Xml.Serialization.XmlAttribute] public double Z          { get; set; }
        [System.Xml.Serialization.XmlAttribute] public string SystemName { get; set; }
        [System.Xml.Serialization.XmlElement]   public string SystemUid  { get; set; }
        [System.Xml.Serialization.XmlAttribute] public string Category   { get; set; }
    }

    // v2.x：管线骨架段记录（位置曲线端点，英尺坐标）
    public class SmSegmentRecord
    {
        /// <summary>
        /// Match builds the segment line from (X1,Y1,Z1) to (X2,Y2,Z2) in feet, and compares
        /// Category with the "Pipe"/"Duct" strings from CategoryOf.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute] public double X1         { get; set; }
        [System.Xml.Serialization.XmlAttribute] public double Y1         { get; set; }
        [System.Xml.Serialization.XmlAttribute] public double Z1         { get; set; }
        [System.Xml.Serialization.XmlAttribute] public double X2         { get; set; }
        [System.Xml.Serialization.XmlAttribute] public double Y2         { get; set; }
        [System.Xml.Serialization.XmlAttribute] public double Z2         { get; set; }
        [System.Xml.Serialization.XmlAttribute] public string SystemName { get; set; }
        [System.Xml.Serialization.XmlElement]   public string SystemUid  { get; set; }
        [System.Xml.Serialization.XmlAttribute] public string Category   { get; set; }
    }

    // 选择过滤器：管路/风管
    public class SmMEPSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Only pipes and ducts pass. AllowReference accepts every reference, so this element test
        /// is the only restriction.
        /// </summary>
        public bool AllowElement(Element e) => e is Pipe || e is Duct;
        public bool AllowReference(Reference r, XYZ point) => true;
    }

    // MEP 辅助方法
    public static class SmMEPHelper
    {
        /// <summary>
        /// Multiply millimetres by this to get feet, and divide feet by it to get millimetres; for
        /// example, 10 mm is about 0.0328 ft.
        /// </summary>
        public const double MmToFeet = 1.0 / 304.8;  // 1 mm = 1/304.8 ft

        // 获取元素所有连接器
        public static System.Collections.Generic.IList<Connector> GetConnectors(Element e)
        {
            // Family instances are tried first through MEPModel. The null-conditional lets an
            // instance without an MEPModel fall through to the reflection path.
            if (e is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null)
                return fi.MEPModel.ConnectorManager.Connectors.Cast<Connector>().ToList();

            if (e is Pipe p && p.ConnectorManager != null)
                return p.ConnectorManager.Connectors.Cast<Connector>().ToList();

            if (e is Duct d && d.ConnectorManager != null)
                return d.ConnectorManager.Connectors.Cast<Connector>().ToList();

            // 回落：反射
            var cm = (e.GetType().GetProperty("ConnectorManager")?.GetValue(e));
            // Reflection reaches any other element type that exposes a ConnectorManager property
            // with an enumerable Connectors property.
            if (cm != null)
            {
                var conns = cm.GetType().GetProperty("Connectors")?.GetValue(cm);
                if (conns is System.Collections.IEnumerable en)
                    return en.Cast<Connector>().ToList();
            }

            // An empty list rather than null lets callers such as GroupNetworks loop over the
            // result without a null check.
            return new System.Collections.Generic.List<Connector>();
        }

        // 获取管路/风管所属 MEPSystem
        public static MEPSystem GetMEPSystem(Element e)
        {
            // Only pipes and ducts report a system; any other element yields null.
            if (e is Pipe p) return p.MEPSystem;
            if (e is Duct d) return d.MEPSystem;
            return null;
        }

        // 查找参数
        public static Parameter FindSysTypeParam(Element e)
        {
            // Returns the first ElementId-typed parameter, in the element's parameter order, whose
            // name contains either the Chinese or the English label. It returns null when none
            // matches.
            foreach (Parameter param in e.Parameters)
            {
                if ((param.Definition.Name.Contains("系统类型") ||
                     param.Definition.Name.Contains("System Type")) &&
                    param.StorageType == StorageType.ElementId)
                    return param;
            }
            return null;
        }

        // 取元素所在标高 Id（为给新建元素指定初始标高用）
        public static ElementId GetLevelId(Element e, Document doc)
        {
            // 标高参数
            Parameter lp = e.get_Parameter((BuiltInParameter)(-1114000));
            // The fallback order is the built-in parameter value, then the element's own LevelId,
            // then the first Level in the document, and finally InvalidElementId if the project
            // has no levels.
            if (lp != null && lp.StorageType == StorageType.ElementId)
            {
                ElementId lid = lp.AsElementId();
                if (lid != ElementId.InvalidElementId) return lid;
            }
            if (e.LevelId != ElementId.InvalidElementId) return e.LevelId;
            // 兜底：取项目里第一个标高
            Element anyLevel = new FilteredElementCollector(doc)
                .OfClass(typeof(Level)).FirstElement();
            return anyLevel != null ? anyLevel.Id : ElementId.InvalidElementId;
        }

        // 按 UID 或名称查找 MEPSystemType（Pipe/Duct 各有对应类型类）
        public static Element FindSystemType(Document doc, string systemUid, string systemName)
        {
            try
            {
                // Looks the UID up as a UniqueId. Any exception, such as one from a null UID, is
                // swallowed so the name search below still runs.
                Element found = doc.GetElement(systemUid);
                if (found != null) return found;
            }
            catch { }

            // 按名称唯一匹配；重名不匹配
            var cats = new BuiltInCategory[] { BuiltInCategory.OST_DuctSystem,
                                               BuiltInCategory.OST_PipingSystem };
            // Counts matches across duct and piping system types together. If a duct type and a
            // piping type both carry the same name, hits becomes 2 and nothing is returned.
            Element hit = null;
            int hits = 0;
            foreach (var biC in cats)
            {
                // A category missing from the document is skipped instead of failing.
                Category cat = Category.GetCategory(doc, biC);
                if (cat == null) continue;
                foreach (Element el in new FilteredElementCollector(doc)
                    .OfCategoryId(cat.Id).WhereElementIsElementType())
                {
                    if (el.Name != systemName) continue;
                    hit = el;
                    hits++;
                }
            }
            return hits == 1 ? hit : null;   // 0 个或多个同名都不取
        }
    }

    // v2.x：骨架 3D 网格 + 正交点-段匹配器（灰模骨架匹配用）。
    // 纯探测：不写、不改选中态、不弹窗。
    public static class SmSegmentMatcher
    {
        public const double PerpTolMm = 10.0;    // 端点到骨架线垂直距离容差
        public const double MinOverlapMm = 50.0; // 沿线方向最小重叠
        public const double AmbiguityMm = 2.0;   // 歧义判定偏移差阈值

        /// <summary>
        /// Grid cell edge in millimetres, shared by BuildIndex and Match so that their cell keys
        /// line up.
        /// </summary>
        private const double CellMm = 1000.0;    // 网格单元

        /// <summary>
        /// Result of a successful match. MaxPerpMm is the larger of the two endpoint offsets,
        /// OverlapMm is the shared length along the segment, and Note is filled in only on success.
        /// </summary>
        public class Hit
        {
            public SmSegmentRecord Segment;
            public double MaxPerpMm;
            public double OverlapMm;
            public string Note;
        }

        // 构建骨架 3D 网格（单元 1m）：每条段按包围盒落入所覆盖单元
        public static Dictionary<System.ValueTuple<int, int, int>, List<SmSegmentRecord>>
            BuildIndex(List<SmSegmentRecord> segments)
        {
            // 304.8 mm per foot, used to turn feet coordinates into millimetres before dividing by
            // the cell size.
            const double toMm = 1.0 / SmMEPHelper.MmToFeet;   // 每英尺多少毫米
            var grid = new Dictionary<System.ValueTuple<int, int, int>, List<SmSegmentRecord>>();
            // A null list gives an empty grid, so Match later reports that no segments are nearby.
            if (segments == null) return grid;

            foreach (SmSegmentRecord s in segments)
            {
                // Each segment is added to every cell of its bounding box. For example, X from 0
                // to 10 ft is 0 to 3048 mm, giving cells 0 through 3. Floor sends negatives down,
                // so -0.5 ft (-152.4 mm) lands in cell -1.
                int i0 = (int)System.Math.Floor(System.Math.Min(s.X1, s.X2) * toMm / CellMm);
                int i1 = (int)System.Math.Floor(System.Math.Max(s.X1, s.X2) * toMm / CellMm);
                int j0 = (int)System.Math.Floor(System.Math.Min(s.Y1, s.Y2) * toMm / CellMm);
                int j1 = (int)System.Math.Floor(System.Math.Max(s.Y1, s.Y2) * toMm / CellMm);
                int k0 = (int)System.Math.Floor(System.Math.Min(s.Z1, s.Z2) * toMm / CellMm);
                int k1 = (int)System.Math.Floor(System.Math.Max(s.Z1, s.Z2) * toMm / CellMm);
                for (int i = i0; i <= i1; i++)
                    for (int j = j0; j <= j1; j++)
                        for (int k = k0; k <= k1; k++)
                        {
                            var key = new System.ValueTuple<int, int, int>(i, j, k);
                            if (!grid.TryGetValue(key, out List<SmSegmentRecord> list))
                                grid[key] = list = new List<SmSegmentRecord>();
                            list.Add(s);
                        }
            }
            return grid;
        }

        // 为灰模几何段（location curve 必须为 Line）找骨架匹配。
        // 命中阈值：两端点到候选骨架线垂直距离 ≤ 10 mm 且沿骨架方向重叠 ≥ 50 mm；
        // 多候选取最小偏移，次优偏移差 < 2 mm 判歧义（拒绝匹配）。
        // 邻域：灰模两端点所在单元的 27 邻。
        // 典型负例："非直线段，跳过骨架匹配"（弧线/曲线段）、
        // "无位置曲线"、"邻域内无骨架段"、"骨架候选…均不贴合"——这些都是灰模
        // 与骨架没有可判定关系时的正常落败。
        public static Hit Match(Element grey, Document doc,
            Dictionary<System.ValueTuple<int, int, int>, List<SmSegmentRecord>> grid,
            out string outNote)
        {
            outNote = null;
            // Elements whose Location is not a LocationCurve give a null curve and fail with a
            // note.
            Curve curve = (grey.Location as LocationCurve)?.Curve;
            if (curve == null) { outNote = "无位置曲线"; return null; }
            if (!(curve is Line)) { outNote = "非直线段，跳过骨架匹配"; return null; }

            XYZ a1 = curve.GetEndPoint(0);
            XYZ a2 = curve.GetEndPoint(1);
            // Null for anything other than a pipe or duct, which turns off the category check
            // below.
            string catGrey = CategoryOf(grey);

            // 邻域候选：灰模两端点各自 27 邻格子并集（去重）
            const double toMm = 1.0 / SmMEPHelper.MmToFeet;
            // The same record can sit in several cells and in both endpoint neighbourhoods. The
            // set, keyed on the record reference, keeps each candidate once.
            var seen = new HashSet<SmSegmentRecord>();
            var cand = new List<SmSegmentRecord>();
            foreach (XYZ pt in new[] { a1, a2 })
            {
                // Uses the same floor-of-millimetres-over-cell formula as BuildIndex, then scans
                // the 3×3×3 block of cells around it.
                int ci = (int)System.Math.Floor(pt.X * toMm / CellMm);
                int cj = (int)System.Math.Floor(pt.Y * toMm / CellMm);
                int ck = (int)System.Math.Floor(pt.Z * toMm / CellMm);
                for (int di = -1; di <= 1; di++)
                    for (int dj = -1; dj <= 1; dj++)
                        for (int dk = -1; dk <= 1; dk++)
                        {
                            var key = new System.ValueTuple<int, int, int>(ci + di, cj + dj, ck + dk);
                            if (!grid.TryGetValue(key, out List<SmSegmentRecord> bucket)) continue;
                            foreach (SmSegmentRecord rseg in bucket)
                            {
                                if (seen.Add(rseg)) cand.Add(rseg);
                            }
                        }
            }
            if (cand.Count == 0) { outNote = "邻域内无骨架段"; return null; }

            double tolFt = PerpTolMm * SmMEPHelper.MmToFeet;
            double minOvFt = MinOverlapMm * SmMEPHelper.MmToFeet;
            Hit best = null, second = null;

            foreach (SmSegmentRecord seg in cand)
            {
                // The category filter applies only when both sides have a category, so a record
                // with an empty Category can match either a pipe or a duct.
                if (!string.IsNullOrEmpty(seg.Category) && !string.IsNullOrEmpty(catGrey)
                    && seg.Category != catGrey)
                    continue;

                XYZ s1 = new XYZ(seg.X1, seg.Y1, seg.Z1);
                XYZ s2 = new XYZ(seg.X2, seg.Y2, seg.Z2);
                XYZ d = s2 - s1;
                double len = d.GetLength();
                // A zero-length segment has no direction and would divide by zero when computing
                // u.
                if (len < 1e-9) continue;
                XYZ u = d / len;

                // Distances are measured to the infinite line through the segment, not to the
                // segment itself. The overlap test below limits the match to the segment's actual
                // extent.
                double p1 = PerpDist(a1, s1, u);
                double p2 = PerpDist(a2, s1, u);
                double maxPerp = System.Math.Max(p1, p2);
                if (maxPerp > tolFt) continue;

                // 沿骨架线方向 u 的重叠长度（投影区间交集）
                double t1 = (a1 - s1).DotProduct(u);
                double t2 = (a2 - s1).DotProduct(u);
                double minT = System.Math.Min(t1, t2);
                double maxT = System.Math.Max(t1, t2);
                // Intersects the grey element's projected range [minT,maxT] with [0,len]. For
                // example, len 10 ft and t values -1 and 3 give min(3,10) - max(-1,0) = 3 ft,
                // about 914 mm, which passes. Disjoint ranges give a negative value and are
                // rejected.
                double overlap = System.Math.Min(maxT, len) - System.Math.Max(minT, 0.0);
                if (overlap < minOvFt) continue;

                var cur = new Hit
                {
                    Segment = seg,
                    MaxPerpMm = maxPerp / SmMEPHelper.MmToFeet,
                    OverlapMm = overlap / SmMEPHelper.MmToFeet
                };
                // second is the nearest candidate of another UID than best. With equal MaxPerpMm
                // the earlier candidate stays best, so the result depends on candidate order when
                // offsets tie.
                if (best == null || cur.MaxPerpMm < best.MaxPerpMm)
                {
                    // The old best becomes second only when its UID differs, so two candidates
                    // from the same system never cause an ambiguity.
                    if (best != null && best.Segment.SystemUid != cur.Segment.SystemUid) second = best;
                    best = cur;
                }
                else if (cur.Segment.SystemUid != best.Segment.SystemUid
                         && (second == null || cur.MaxPerpMm < second.MaxPerpMm))
                {
                    second = cur;
                }
            }

            // Reached when every candidate failed the category, length, offset or overlap checks.
            if (best == null) { outNote = $"骨架候选{cand.Count}个均不贴合"; return null; }
            // 歧义判定：两个不同 UID 候选的最大偏移差 < 2 mm → 拒绝匹配
            if (second != null
                && second.Segment.SystemUid != best.Segment.SystemUid
                && System.Math.Abs(second.MaxPerpMm - best.MaxPerpMm) < AmbiguityMm)
            {
                // For example, offsets of 1.0 mm and 2.5 mm differ by 1.5 mm, which is under 2 mm,
                // so the match is rejected. A second offset of 3.5 mm would let the best one
                // stand.
                outNote = $"骨架候选歧义(「{best.Segment.SystemName}」{best.MaxPerpMm:F2}mm "
                        + $"vs 「{second.Segment.SystemName}」{second.MaxPerpMm:F2}mm)，拒绝匹配";
                return null;
            }

            // On success outNote stays null and the description goes on the hit instead.
            best.Note = $"骨架匹配 偏移{best.MaxPerpMm:F2}mm 重叠{best.OverlapMm:F0}mm";
            return best;
        }

        // 点到带方向轴线的垂直距离（返回英尺）
        private static double PerpDist(XYZ p, XYZ a, XYZ dir)
        {
            // Projects p onto the axis and measures the distance to that foot point. dir must be
            // unit length, which Match ensures by dividing by len.
            XYZ v = p - a;
            double t = v.DotProduct(dir);
            XYZ foot = a + dir * t;
            return p.DistanceTo(foot);
        }

        /// <summary>
        /// Produces the category strings that Match compares against SmSegmentRecord.Category.
        /// </summary>
        public static string CategoryOf(Element e)
        {
            if (e is Pipe) return "Pipe";
            if (e is Duct) return "Duct";
            return null;
        }
    }

    // 网络组收集器：以灰模种子元素起，沿已连接的连接器做 BFS，
    // 收集同一网络的全部灰模；管件/附件可穿透。
    public static class SmNetworkGrouper
    {
        // 可穿透类别：管件、管路附件、风管管件、风管附件
        private static bool IsTraversable(Element e)
        {
            // Elements without a category are never passed through.
            Category c = e.Category;
            if (c == null) return false;
            var biC = (BuiltInCategory)c.Id.IntegerValue;
            return biC == BuiltInCategory.OST_PipeFitting
                || biC == BuiltInCategory.OST_PipeAccessory
                || biC == BuiltInCategory.OST_DuctFitting
                || biC == BuiltInCategory.OST_DuctAccessory;
        }

        // 按连接关系把灰模分组；每组只含灰模元素，穿透元素不计入
        public static List<List<Element>> GroupNetworks(Document doc, List<Element> greyElems)
        {
            // visited is shared across all seeds, so an element already reached from an earlier
            // seed is not seeded again, and each given element ends up in at most one group.
            var greySet = new HashSet<ElementId>(greyElems.Select(e => e.Id));
            var groups = new List<List<Element>>();
            var visited = new HashSet<ElementId>();

            foreach (Element seed in greyElems)
            {
                if (visited.Contains(seed.Id)) continue;

                var group = new List<Element>();
                var queue = new Queue<ElementId>();
                queue.Enqueue(seed.Id);
                // Ids are marked when enqueued, not when dequeued, so an element reachable through
                // several connectors is queued only once.
                visited.Add(seed.Id);

                while (queue.Count > 0)
                {
                    ElementId id = queue.Dequeue();
                    Element el = doc.GetElement(id);
                    // Ids that no longer resolve to an element are dropped without stopping the
                    // walk.
                    if (el == null) continue;
                    // Fittings and accessories are expanded so the walk continues through them,
                    // but only the given elements are added to the group.
                    if (greySet.Contains(id)) group.Add(el);

                    foreach (Connector conn in SmMEPHelper.GetConnectors(el))
                    {
                        if (!conn.IsConnected) continue;
                        foreach (Connector other in conn.AllRefs.Cast<Connector>())
                        {
                            Element owner = other.Owner;
                            if (owner == null) continue;
                            ElementId oid = owner.Id;
                            if (visited.Contains(oid)) continue;
                            // Neighbours that are neither given elements nor traversable are not
                            // queued, so the walk stops there. They are also not marked visited.
                            if (greySet.Contains(oid) || IsTraversable(owner))
                            {
                                visited.Add(oid);
                                queue.Enqueue(oid);
                            }
                        }
                    }
                }

                // A group is empty only when the seed itself no longer resolves, and such groups
                // are dropped.
                if (group.Count > 0) groups.Add(group);
            }
            return groups;
        }
    }
}
