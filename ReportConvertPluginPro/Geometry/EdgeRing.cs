/*
 * Turns a Revit filled region's boundary loops into flat XY segment lists, sorts them into outer
 * rings with their holes, can union regions that share whole segments, and answers point, distance
 * and rectangle queries against them; Z is dropped throughout. RegionBoundary instances come only
 * from ExtractRegions or MergeAdjacent, and both compute the cached bounding box that every
 * containment query tests first. ContainmentChecker takes such a list and reports an element as
 * inside when each of its sample points falls inside some region: linear elements are sampled
 * along their curve with a radius margin, point elements at bounding-box corners.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ReportConvertPluginPro.Geometry;

/// <summary>
/// XY 平面上的线段（离散化边界的一条边）。
/// </summary>
public struct Edge
{
    /// <summary>
    /// Start and end coordinates in Revit internal length units; segments of one tessellated curve
    /// chain end to start.
    /// </summary>
    public double X1, Y1, X2, Y2;
    public Edge(double x1, double y1, double x2, double y2)
    {
        X1 = x1; Y1 = y1; X2 = x2; Y2 = y2;
    }
}

/// <summary>
/// 区域边界：外边 + 可能的子孔
/// </summary>
public class RegionBoundary
{
    /// <summary>
    /// Holds the segments of the outer ring in tessellation order, or, after MergeGroup, an
    /// unordered set of segments; the parity test in PointInPolygon only needs each boundary
    /// segment to appear once.
    /// </summary>
    public List<Edge> OuterEdges { get; private set; }
    public List<List<Edge>> Holes { get; private set; }
    /// <summary>
    /// The cached box covers OuterEdges only, because holes lie inside the outer ring; it is filled
    /// by ComputeBounds and goes stale if OuterEdges is replaced afterwards.
    /// </summary>
    private double _minX, _minY, _maxX, _maxY;

    /// <summary>
    /// Private, so regions only come from the static builders, which set OuterEdges and call
    /// ComputeBounds before returning.
    /// </summary>
    private RegionBoundary()
    {
        OuterEdges = new List<Edge>();
        Holes = new List<List<Edge>>();
    }

    /// <summary>
    /// 从一个 FilledRegion 提取所有围合区域（含子孔）
    /// </summary>
    public static List<RegionBoundary> ExtractRegions(
        FilledRegion fr)
    {
        // A region without boundary loops yields an empty list rather than a region with no edges.
        IList<CurveLoop> loops = fr.GetBoundaries();
        if (loops == null || loops.Count == 0)
            return new List<RegionBoundary>();

        // 离散化所有环
        var allEdges = new List<List<Edge>>();
        foreach (var loop in loops)
            allEdges.Add(TessellateLoop(loop));

        // With one loop there is nothing to nest, so it becomes the sole outer ring with no holes.
        if (allEdges.Count == 1)
        {
            var rb = new RegionBoundary { OuterEdges = allEdges[0] };
            rb.ComputeBounds();
            return new List<RegionBoundary> { rb };
        }

        // 多环：计算每个环的重心，判断包含关系
        int n = allEdges.Count;
        // The probe point is the mean of all segment endpoints; in a closed ring each vertex is
        // counted twice. Example: square (0,0),(2,0),(2,2),(0,2) gives sx = 8, c = 8, so cx = 1
        // and likewise cy = 1.
        var centroids = new (double cx, double cy)[n];
        for (int i = 0; i < n; i++)
        {
            double sx = 0, sy = 0; int c = 0;
            foreach (var e in allEdges[i]) { sx += e.X1 + e.X2; sy += e.Y1 + e.Y2; c += 2; }
            centroids[i] = (sx / c, sy / c);
        }

        // parent[i] ends as the index of the smallest larger ring whose polygon holds ring i's
        // probe point.
        int[] parent = new int[n];
        for (int i = 0; i < n; i++) parent[i] = -1; // -1 = 外环

        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++)
            {
                if (i == j) continue;
                // Only a larger ring can enclose: the probe point of an outer ring around a
                // centred hole lies inside that hole.
                if (LoopArea(allEdges[j]) > LoopArea(allEdges[i]) &&
                    PointInPolygon(centroids[i].cx, centroids[i].cy, allEdges[j]))
                {
                    // When a ring's centroid lies inside several others, the one with the smallest
                    // area becomes its parent. Rings at an even depth (left at -1, or an island in
                    // a hole) become outers, and each ring is added as a hole of its direct parent
                    // only.
                    if (parent[i] == -1) parent[i] = j;
                    else
                    {
                        // 已被多层包含，选面积较小的父环
                        if (LoopArea(allEdges[j]) < LoopArea(allEdges[parent[i]]))
                            parent[i] = j;
                    }
                }
            }
        }

        // Example: outer A holds hole B, which holds island C; then parent[B] = A and parent[C] =
        // B, giving depths 0, 1 and 2, so A becomes a region with hole B, and C becomes a separate
        // region with no holes.
        var result = new List<RegionBoundary>();
        for (int i = 0; i < n; i++)
        {
            int depth = 0;
            // Walks the parent chain to the top; depth counts how many rings enclose ring i.
            for (int p = parent[i]; p != -1; p = parent[p]) depth++;
            if (depth % 2 == 0)
            {
                var rb = new RegionBoundary();
                rb.OuterEdges = allEdges[i];
                // Only rings whose direct parent is i are added, so an island's own holes are
                // attached to the island, not to this ring.
                for (int j = 0; j < n; j++)
                    if (parent[j] == i) rb.Holes.Add(allEdges[j]);
                rb.ComputeBounds();
                result.Add(rb);
            }
        }
        return result;
    }

    /// <summary>
    /// Shoelace sum over the segments, halved; the absolute value makes clockwise and
    /// counter-clockwise rings equal. Example: unit square (0,0)→(1,0)→(1,1)→(0,1) sums 0 + 1 + 1 +
    /// 0 = 2, giving area 1.
    /// </summary>
    private static double LoopArea(List<Edge> edges)
    {
        double a = 0;
        foreach (var e in edges) a += e.X1 * e.Y2 - e.X2 * e.Y1;
        return Math.Abs(a) * 0.5;
    }

    /// <summary>
    /// With no outer segments the minimums stay at double.MaxValue and the maximums at
    /// double.MinValue, so BoundsContainsPoint and IntersectsBounds reject everything.
    /// </summary>
    private void ComputeBounds()
    {
        _minX = _minY = double.MaxValue;
        _maxX = _maxY = double.MinValue;
        foreach (var e in OuterEdges)
        {
            _minX = Math.Min(_minX, Math.Min(e.X1, e.X2));
            _maxX = Math.Max(_maxX, Math.Max(e.X1, e.X2));
            _minY = Math.Min(_minY, Math.Min(e.Y1, e.Y2));
            _maxY = Math.Max(_maxY, Math.Max(e.Y1, e.Y2));
        }
    }

    public void GetBounds(out double minX, out double minY, out double maxX, out double maxY)
    {
        minX = _minX; minY = _minY; maxX = _maxX; maxY = _maxY;
    }

    /// <summary>
    /// 点是否在包围盒内（快速预判）
    /// </summary>
    public bool BoundsContainsPoint(double x, double y)
    {
        // Inclusive on all sides, so a point on the box edge passes to the exact test.
        return x >= _minX && x <= _maxX && y >= _minY && y <= _maxY;
    }

    /// <summary>
    /// 包围盒是否相交
    /// </summary>
    public bool IntersectsBounds(double minX, double minY, double maxX, double maxY)
    {
        // Axis-aligned overlap test; boxes that only touch along an edge or corner count as
        // intersecting.
        return maxX >= _minX && minX <= _maxX && maxY >= _minY && minY <= _maxY;
    }

    /// <summary>
    /// 两个区域是否共享一条或多条重合边。
    /// 通过比较离散化后的外边集合进行判断。
    /// </summary>
    public bool SharesEdgeWith(RegionBoundary other)
    {
        // Compares every segment pair, so cost grows with the product of the two segment counts;
        // only segments whose endpoints match within 1e-6 count, and collinear overlaps with
        // different endpoints do not.
        foreach (var a in OuterEdges)
        {
            foreach (var b in other.OuterEdges)
                if (EdgesCoincident(a, b, 1e-6))
                    return true;
        }
        return false;
    }

    /// <summary>
    /// Each coordinate is compared separately against eps, in the same direction or reversed, since
    /// neighbouring rings usually run a shared side in opposite directions.
    /// </summary>
    private static bool EdgesCoincident(Edge a, Edge b, double eps)
    {
        // 判断两条边是否以相同顺序或反向完全重合
        return (Math.Abs(a.X1 - b.X1) < eps && Math.Abs(a.Y1 - b.Y1) < eps
             && Math.Abs(a.X2 - b.X2) < eps && Math.Abs(a.Y2 - b.Y2) < eps)
            || (Math.Abs(a.X1 - b.X2) < eps && Math.Abs(a.Y1 - b.Y2) < eps
             && Math.Abs(a.X2 - b.X1) < eps && Math.Abs(a.Y2 - b.Y1) < eps);
    }

    /// <summary>
    /// 合并所有有公共边的区域，返回合并后的列表。
    /// 合并时去除公共边后合并外环，孔洞全部保留。
    /// </summary>
    public static List<RegionBoundary> MergeAdjacent(List<RegionBoundary> regions)
    {
        int n = regions.Count;
        // Zero or one region is returned as a new list holding the same region objects.
        if (n <= 1) return new List<RegionBoundary>(regions);

        // 并查集
        int[] parent = new int[n];
        // Union-find over region indices: every region starts as its own root, and each shared
        // segment joins two sets.
        for (int i = 0; i < n; i++) parent[i] = i;

        // 建立相邻关系（共享边）
        for (int i = 0; i < n; i++)
            for (int j = i + 1; j < n; j++)
                if (regions[i].SharesEdgeWith(regions[j]))
                    Union(parent, i, j);

        // 按连通分量收集
        var groups = new Dictionary<int, List<int>>();
        // Regions linked through a chain of neighbours (A–B, B–C) land in one group even if A and
        // C share nothing.
        for (int i = 0; i < n; i++)
        {
            int root = Find(parent, i);
            if (!groups.ContainsKey(root)) groups[root] = new List<int>();
            groups[root].Add(i);
        }

        var result = new List<RegionBoundary>();
        foreach (var group in groups.Values)
        {
            if (group.Count == 1)
            {
                // A lone region is passed through as the same object, not copied.
                result.Add(regions[group[0]]);
                continue;
            }

            // 合并同组的外环和孔洞
            result.Add(MergeGroup(regions, group));
        }
        return result;
    }

    /// <summary>
    /// 合并同组多个区域：外环取并集（去重公共边），孔洞取并集
    /// </summary>
    private static RegionBoundary MergeGroup(List<RegionBoundary> regions, List<int> indices)
    {
        // 收集所有外环边及所属区域索引，过滤掉内部公共边
        var allEdges = new List<(Edge edge, int regionIdx)>();
        // Each segment is tagged with its region index so that segments of the same region are
        // never paired with each other.
        foreach (int idx in indices)
            foreach (var e in regions[idx].OuterEdges)
                allEdges.Add((e, idx));

        // 找出公共边（同一条边在两个不同区域的外环中出现）
        // 使用边数组方式避免 struct + HashSet 问题
        var isInternal = new bool[allEdges.Count];
        // Both copies of a shared segment are marked so the common side disappears from the merged
        // outline. Example: two unit squares meeting at x = 1 give 8 segments, 2 are marked, and
        // the 6 left trace the 2×1 rectangle.
        for (int i = 0; i < allEdges.Count; i++)
        {
            // An already-marked segment is not used to start a new search, though it can still be
            // matched as j.
            if (isInternal[i]) continue;
            for (int j = i + 1; j < allEdges.Count; j++)
            {
                if (allEdges[i].regionIdx != allEdges[j].regionIdx &&
                    EdgesCoincident(allEdges[i].edge, allEdges[j].edge, 1e-6))
                {
                    isInternal[i] = true;
                    isInternal[j] = true;
                }
            }
        }

        var mergedOuter = new List<Edge>();
        for (int i = 0; i < allEdges.Count; i++)
            if (!isInternal[i]) mergedOuter.Add(allEdges[i].edge);

        // 合并孔洞：所有孔洞环都收集，由 ContainsPoint 逐个判断
        var mergedHoles = new List<List<Edge>>();
        // Hole lists are copied, so the merged region does not share hole lists with its sources.
        foreach (int idx in indices)
        {
            foreach (var hole in regions[idx].Holes)
                mergedHoles.Add(new List<Edge>(hole));
        }

        var rb = new RegionBoundary();
        rb.OuterEdges = mergedOuter;
        rb.Holes = mergedHoles;
        rb.ComputeBounds();
        return rb;
    }

    // 并查集辅助
    private static int Find(int[] parent, int i)
    {
        // Path halving: each visited node is pointed at its grandparent, which shortens later
        // lookups.
        while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; }
        return i;
    }
    private static void Union(int[] parent, int i, int j)
    {
        int ri = Find(parent, i), rj = Find(parent, j);
        // The root of i is hung under the root of j; joining two members of one set changes
        // nothing.
        if (ri != rj) parent[ri] = rj;
    }

    /// <summary>
    /// Consecutive tessellation points of each curve become one segment, dropping Z; a curve
    /// returning fewer than two points adds no segment.
    /// </summary>
    private static List<Edge> TessellateLoop(CurveLoop loop)
    {
        var edges = new List<Edge>();
        foreach (Curve curve in loop)
        {
            IList<XYZ> tess = curve.Tessellate();
            for (int i = 0; i < tess.Count - 1; i++)
                edges.Add(new Edge(tess[i].X, tess[i].Y,
                                   tess[i + 1].X, tess[i + 1].Y));
        }
        return edges;
    }

    /// <summary>
    /// 判断 XY 点是否在区域内
    /// </summary>
    public bool ContainsPoint(double x, double y)
    {
        // The box test rejects far points cheaply; a point on the outer boundary counts as inside,
        // but one on a hole boundary counts as in the hole and is excluded.
        if (!BoundsContainsPoint(x, y)) return false;
        if (!PointInPolygon(x, y, OuterEdges)) return false;
        // 孔洞内则不算
        foreach (var hole in Holes)
            if (PointInPolygon(x, y, hole)) return false;
        return true;
    }

    /// <summary>
    /// 点到区域边界的最短距离
    /// </summary>
    public double MinDistanceToBoundary(double x, double y)
    {
        // Covers hole boundaries too, so the margin test in ContainmentChecker keeps points away
        // from holes; with no segments the result stays double.MaxValue.
        double min = double.MaxValue;
        foreach (var e in OuterEdges)
            min = Math.Min(min, DistToSeg(x, y, e.X1, e.Y1, e.X2, e.Y2));
        foreach (var hole in Holes)
            foreach (var e in hole)
                min = Math.Min(min, DistToSeg(x, y, e.X1, e.Y1, e.X2, e.Y2));
        return min;
    }

    // ---------- 静态辅助 ----------

    private static bool PointInPolygon(double x, double y, List<Edge> edges)
    {
        // 先判断是否恰好在任意一条边上
        foreach (var e in edges)
        {
            if (DistToSeg(x, y, e.X1, e.Y1, e.X2, e.Y2) < 1e-9)
                return true;
        }

        // Even-odd ray cast towards +X: each boundary segment crossing the horizontal line through
        // the point to its right flips the state.
        bool inside = false;
        foreach (var e in edges)
        {
            // The half-open test (Y > y) counts a vertex lying on the ray once, and skips
            // horizontal segments, which also avoids dividing by zero on the next line.
            if ((e.Y1 > y) == (e.Y2 > y)) continue;
            double intX = e.X1 + (y - e.Y1) / (e.Y2 - e.Y1) * (e.X2 - e.X1);
            // Example: square from 0 to 2 and point (1,1): the x = 0 side crosses at 0, not right
            // of 1; the x = 2 side crosses at 2, so the state flips once and the point is inside.
            if (x < intX) inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Projects the point onto the segment line and clamps the parameter to the segment.
    /// </summary>
    private static double DistToSeg(double px, double py,
                                      double x1, double y1, double x2, double y2)
    {
        double dx = x2 - x1, dy = y2 - y1;
        double len2 = dx * dx + dy * dy;
        // A near-zero-length segment is treated as a single point.
        if (len2 < 1e-20)
        {
            double ex = px - x1, ey = py - y1;
            return Math.Sqrt(ex * ex + ey * ey);
        }
        // Example: segment (0,0)-(4,0) and point (5,3): t = 20 / 16 = 1.25, clamped to 1,
        // projection (4,0), distance √10 ≈ 3.16.
        double t = ((px - x1) * dx + (py - y1) * dy) / len2;
        if (t < 0) t = 0; if (t > 1) t = 1;
        double projX = x1 + t * dx;
        double projY = y1 + t * dy;
        double ex2 = px - projX, ey2 = py - projY;
        return Math.Sqrt(ex2 * ex2 + ey2 * ey2);
    }

    /// <summary>
    /// 矩形是否与本区域相交
    /// </summary>
    public bool IntersectsRect(double minX, double minY, double maxX, double maxY)
    {
        // The tests run from cheapest to costliest, and the first hit returns true.
        if (!IntersectsBounds(minX, minY, maxX, maxY)) return false;
        // 四角在内则必然相交
        if (ContainsPoint(minX, minY) || ContainsPoint(minX, maxY)
         || ContainsPoint(maxX, minY) || ContainsPoint(maxX, maxY))
            return true;
        // 中心在内则相交
        if (ContainsPoint((minX + maxX) / 2, (minY + maxY) / 2))
            return true;
        // Covers a region small enough to sit inside the rectangle without containing any
        // rectangle corner or its centre.
        GetBounds(out double bminX, out double bminY, out double bmaxX, out double bmaxY);
        if (bminX >= minX && bmaxX <= maxX && bminY >= minY && bmaxY <= maxY)
            return true; // 区域完全在矩形内（fully inside）
        (double x, double y)[] corners = {
            (minX, minY), (maxX, minY), (maxX, maxY), (minX, maxY),
        };
        foreach (var c in corners)
            if (ContainsPoint(c.x, c.y)) return true;
        // 兜底：边交叉检测
        Edge[] rectEdges = {
            new Edge(minX, minY, maxX, minY),
            new Edge(maxX, minY, maxX, maxY),
            new Edge(maxX, maxY, minX, maxY),
            new Edge(minX, maxY, minX, minY),
        };
        // Only the outer ring's segments are tested here, not hole segments.
        foreach (var re in rectEdges)
            foreach (var oe in OuterEdges)
                if (EdgesIntersect(re, oe)) return true;
        return false;
    }

    private static bool EdgesIntersect(Edge a, Edge b)
    {
        // d and e give the side of a's two endpoints relative to b, f and g the side of b's
        // endpoints relative to a; opposite signs on both pairs mean a proper crossing.
        double d = Cross(b.X2 - b.X1, b.Y2 - b.Y1, a.X1 - b.X1, a.Y1 - b.Y1);
        double e = Cross(b.X2 - b.X1, b.Y2 - b.Y1, a.X2 - b.X1, a.Y2 - b.Y1);
        double f = Cross(a.X2 - a.X1, a.Y2 - a.Y1, b.X1 - a.X1, b.Y1 - a.Y1);
        double g = Cross(a.X2 - a.X1, a.Y2 - a.Y1, b.X2 - a.X1, b.Y2 - a.Y1);

        // 跨立（strict inside/outside）
        if ((d > 1e-9 && e < -1e-9 || d < -1e-9 && e > 1e-9)
          && (f > 1e-9 && g < -1e-9 || f < -1e-9 && g > 1e-9)) return true;

        // 点在线段上（触线也算相交）
        if (Math.Abs(d) < 1e-9 && PointOnSegment(b.X1, b.Y1, b.X2, b.Y2, a.X1, a.Y1)) return true;
        // Near-zero values mean that endpoint is collinear with the other segment; PointOnSegment
        // then decides whether it lies within that segment's extent.
        if (Math.Abs(e) < 1e-9 && PointOnSegment(b.X1, b.Y1, b.X2, b.Y2, a.X2, a.Y2)) return true;
        if (Math.Abs(f) < 1e-9 && PointOnSegment(a.X1, a.Y1, a.X2, a.Y2, b.X1, b.Y1)) return true;
        if (Math.Abs(g) < 1e-9 && PointOnSegment(a.X1, a.Y1, a.X2, a.Y2, b.X2, b.Y2)) return true;

        return false;
    }

    /// <summary>
    /// Z component of the 2D cross product: positive when the second vector turns counter-clockwise
    /// from the first, zero when they are collinear.
    /// </summary>
    private static double Cross(double x1, double y1, double x2, double y2)
        => x1 * y2 - y1 * x2;

    /// <summary>
    /// Checks only the segment's bounding box with 1e-9 slack, which is enough because callers use
    /// it only after a collinearity test.
    /// </summary>
    private static bool PointOnSegment(double x1, double y1, double x2, double y2,
                                       double px, double py)
    {
        return Math.Min(x1, x2) - 1e-9 <= px && px <= Math.Max(x1, x2) + 1e-9
            && Math.Min(y1, y2) - 1e-9 <= py && py <= Math.Max(y1, y2) + 1e-9;
    }
}

/// <summary>
/// 构件是否完全在区域内部的判断器
/// </summary>
public class ContainmentChecker
{
    /// <summary>
    /// Held by reference; a point counts as inside if any one of these regions accepts it.
    /// </summary>
    private List<RegionBoundary> _regions;

    public ContainmentChecker(List<RegionBoundary> regions)
    {
        _regions = regions;
    }

    /// <summary>
    /// 判断元素是否完全在某区域内（线性构件沿曲线采样并考虑半径，点构件用包围盒角点+定位点）
    /// </summary>
    public bool IsCompletelyInside(Element elem)
    {
        // Elements with any other kind of location are never reported as inside.
        var loc = elem.Location;
        if (loc is LocationCurve lc)
            return CheckLinear(elem, lc);
        if (loc is LocationPoint lp)
            return CheckPoint(elem, lp.Point);
        return false;
    }

    private bool CheckLinear(Element elem, LocationCurve curve)
    {
        // The radius serves as the inward margin for interior samples and the reach of the end
        // half circles.
        double r = GetElementRadius(elem);
        var ep0 = curve.Curve.GetEndPoint(0);
        var ep1 = curve.Curve.GetEndPoint(1);

        // Uses horizontal extent only, so a vertical element is tested at its start point alone,
        // with no margin.
        double cdx = ep1.X - ep0.X;
        double cdy = ep1.Y - ep0.Y;
        double dLen = Math.Sqrt(cdx * cdx + cdy * cdy);
        if (dLen < 1e-6)
            return AnyRegionContains(ep0.X, ep0.Y, 0);

        // ---- 几何完整性检查 ----
        // 对曲线采样，中间点要求距边界至少 r；端点(0和N-1) 改用半圆扫描。
        double curveLen = curve.Curve.Length;
        // Sample spacing is 2r held between 0.5 and 5. Example: r = 0.164 gives 2r = 0.328, raised
        // to 0.5; a curve of length 10 then gets n = 21 samples.
        double step = Math.Max(0.5, Math.Min(r * 2, 5));
        int n = Math.Max(2, (int)(curveLen / step) + 1);

        for (int i = 0; i < n; i++)
        {
            // Normalized parameter from 0 to 1, matching Evaluate and ComputeDerivatives with
            // normalized set to true.
            double t = (double)i / (n - 1);
            var pt = curve.Curve.Evaluate(t, true);

            if (i == 0 || i == n - 1)
            {
                // 在端点处以曲线切线方向为中心做半圆采样
                double bx = curve.Curve.ComputeDerivatives(t, true).BasisX.X;
                // BasisX of the derivatives is the tangent at t; only its XY part is used.
                double by = curve.Curve.ComputeDerivatives(t, true).BasisX.Y;
                double bl = Math.Sqrt(bx * bx + by * by);
                // A tangent with no XY part, e.g. a vertical end, fails the element outright.
                if (bl < 1e-9) return false;
                bx /= bl; by /= bl;
                // At the start the tangent points along the curve and at the end it is reversed,
                // so both half circles open towards the curve's interior, with their ±90° points
                // on the two sides at distance r.
                if (i == n - 1) { bx = -bx; by = -by; } // 末端取反向
                if (!CheckEndpointHalfCircle(pt.X, pt.Y, r, bx, by))
                    return false;
            }
            else
            {
                // Interior samples must lie in a region and at least r from that same region's
                // boundary.
                if (!AnyRegionContains(pt.X, pt.Y, r))
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// 在端点 (cx,cy) 处以半径 r、以方向 (vx,vy) 为中心做半圆扫描(7个方向 -90°~+90°)，
    /// 检查所有方向上点是否都在区域内。
    /// </summary>
    private bool CheckEndpointHalfCircle(double cx, double cy, double r,
                                          double vx, double vy)
    {
        // Seven directions at 30° steps: −90°, −60°, −30°, 0°, 30°, 60°, 90°.
        const int dirs = 7;
        for (int d = 0; d < dirs; d++)
        {
            double angle = -Math.PI / 2 + Math.PI * d / (dirs - 1);
            double cosA = Math.Cos(angle);
            double sinA = Math.Sin(angle);
            // 将方向向量旋转 angle 后取半径 r 处的点
            double px = cx + r * (cosA * vx - sinA * vy);
            double py = cy + r * (cosA * vy + sinA * vx);

            // The swept points only need to be inside; no margin applies to them.
            if (!AnyRegionContains(px, py, 0))
                return false;
        }
        return true;
    }

    /// <summary>
    /// bb.Min and bb.Max are two opposite corners; the other two are built from them, and only X
    /// and Y of each point are tested.
    /// </summary>
    private bool CheckPoint(Element elem, XYZ point)
    {
        // 使用构件 BoundingBox 四角+中心作为判断依据。
        // 若 BoundingBox 为 null，退回单点判断。
        var bb = elem.get_BoundingBox(null);
        XYZ[] pts;
        if (bb != null)
        {
            pts = new[]
            {
                bb.Min,
                bb.Max,
                new XYZ(bb.Min.X, bb.Max.Y, point.Z),
                new XYZ(bb.Max.X, bb.Min.Y, point.Z),
                point,
            };
        }
        else
        {
            pts = new[] { point };
        }

        foreach (var p in pts)
            if (!AnyRegionContains(p.X, p.Y, 0)) return false;
        return true;
    }

    /// <summary>
    /// The margin is measured in the region that contains the point; a point near the seam between
    /// two separate, unmerged regions fails the margin in both.
    /// </summary>
    private bool AnyRegionContains(double x, double y, double margin)
    {
        foreach (var r in _regions)
        {
            if (r.ContainsPoint(x, y))
            {
                if (margin <= 0 || r.MinDistanceToBoundary(x, y) >= margin)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 获取构件半径：优先尝试管径 / 2，否则用固定值（约 50mm）
    /// </summary>
    public static double GetElementRadius(Element elem)
    {
        // Parameters are tried in order and the first present value is halved; values are in Revit
        // internal feet, and the fallback 0.164 ft is about 50 mm.
        var p = elem.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
        if (p != null && p.HasValue)
            return p.AsDouble() / 2.0;

        p = elem.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
        if (p != null && p.HasValue)
            return p.AsDouble() / 2.0;

        p = elem.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
        if (p != null && p.HasValue)
            return p.AsDouble() / 2.0;

        p = elem.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
        if (p != null && p.HasValue)
            return p.AsDouble() / 2.0;

        return 0.164; // 约 50mm
    }

    /// <summary>
    /// 获取构件的近似包围盒（线：使用端点+半径；构件：使用 BoundingBox）
    /// </summary>
    public static (double minX, double minY, double maxX, double maxY, double minZ, double maxZ)
        GetApproxBounds(Element elem)
    {
        // For curve elements the box spans only the two endpoints, padded by the radius in all
        // three axes.
        var loc = elem.Location;
        if (loc is LocationCurve lc)
        {
            var ep0 = lc.Curve.GetEndPoint(0);
            var ep1 = lc.Curve.GetEndPoint(1);
            double r = GetElementRadius(elem);
            // Padding never drops below 0.5 ft, even for thin elements.
            if (r < 0.5) r = 0.5;
            double minX = Math.Min(ep0.X, ep1.X) - r;
            double minY = Math.Min(ep0.Y, ep1.Y) - r;
            double maxX = Math.Max(ep0.X, ep1.X) + r;
            double maxY = Math.Max(ep0.Y, ep1.Y) + r;
            double minZ = Math.Min(ep0.Z, ep1.Z) - r;
            double maxZ = Math.Max(ep0.Z, ep1.Z) + r;
            return (minX, minY, maxX, maxY, minZ, maxZ);
        }
        if (loc is LocationPoint lp)
        {
            var bb = elem.get_BoundingBox(null);
            if (bb != null)
                return (bb.Min.X, bb.Min.Y, bb.Max.X, bb.Max.Y, bb.Min.Z, bb.Max.Z);
            // Without a bounding box the result is a zero-size box at the location point.
            return (lp.Point.X, lp.Point.Y, lp.Point.X, lp.Point.Y, lp.Point.Z, lp.Point.Z);
        }
        var bb2 = elem.get_BoundingBox(null);
        if (bb2 != null)
            return (bb2.Min.X, bb2.Min.Y, bb2.Max.X, bb2.Max.Y, bb2.Min.Z, bb2.Max.Z);
        // An element with neither a usable location nor a bounding box gets an all-zero box.
        return (0, 0, 0, 0, 0, 0);
    }
}
