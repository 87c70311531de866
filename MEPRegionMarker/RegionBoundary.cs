/*
 * Converts filled regions into 2D polygon data and answers point queries against it.
 * ExtractRegions tessellates each boundary loop into XY segments and nests the loops by area and
 * containment. It yields one RegionBoundary per top-level loop, with that loop's direct children
 * as holes. MergeAdjacent then fuses regions that share identical edges and drops the shared
 * segments, so a merged region's outer edges are an unordered set rather than a closed chain.
 * ContainsPoint and MinDistanceToBoundary use only that edge set, through an even-odd ray cast and
 * segment distance, with a cached box of the outer edges as a quick reject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace MEPRegionMarker
{
    /// <summary>一条线段（2D平面坐标）</summary>
    public struct Edge
    {
        /// <summary>
        /// The two end points of one segment in plan; Z is dropped when edges are built.
        /// </summary>
        public double X1, Y1, X2, Y2;
        public Edge(double x1, double y1, double x2, double y2)
        {
            X1 = x1; Y1 = y1; X2 = x2; Y2 = y2;
        }
    }

    /// <summary>填充区域的完整边界数据（外边界 + 孔洞）</summary>
    public class RegionBoundary
    {
        /// <summary>外边界的所有线段</summary>
        public List<Edge> OuterEdges { get; private set; }

        /// <summary>孔洞列表，每个孔洞是一组线段</summary>
        public List<List<Edge>> Holes { get; private set; }

        /// <summary>
        /// Axis-aligned box of the outer edges, filled by ComputeBounds; every path that builds a
        /// region calls it after setting OuterEdges.
        /// </summary>
        private double _minX, _minY, _maxX, _maxY;

        private RegionBoundary()
        {
            OuterEdges = new List<Edge>();
            Holes = new List<List<Edge>>();
        }

        public static List<RegionBoundary> ExtractRegions(FilledRegion fr)
        {
            IList<CurveLoop> boundaries = fr.GetBoundaries();
            if (boundaries == null || boundaries.Count == 0)
                return new List<RegionBoundary>();

            List<List<Edge>> loopEdges = new List<List<Edge>>();
            foreach (CurveLoop loop in boundaries)
                loopEdges.Add(TessellateLoop(loop));

            // A single loop becomes the outer boundary with no holes, and the area-based nesting
            // is skipped.
            if (loopEdges.Count == 1)
            {
                var b = new RegionBoundary { OuterEdges = loopEdges[0] };
                b.ComputeBounds();
                return new List<RegionBoundary> { b };
            }

            int n = loopEdges.Count;
            var centers = new (double x, double y)[n];
            for (int i = 0; i < n; i++)
            {
                // The probe point is the mean of all segment end points; each vertex is shared by
                // two segments, so this equals the vertex average.
                double sx = 0, sy = 0;
                int cnt = 0;
                foreach (var e in loopEdges[i]) { sx += e.X1 + e.X2; sy += e.Y1 + e.Y2; cnt += 2; }
                centers[i] = (sx / cnt, sy / cnt);
            }

            int[] parentIdx = new int[n];
            for (int i = 0; i < n; i++) parentIdx[i] = -1;
            // Each loop's parent is the smallest-area loop among those that are larger and contain
            // its probe point. This compares all n² pairs and recomputes areas on each comparison.
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    if (i == j) continue;
                    // Only a larger loop can enclose: the probe point of an outer loop around a
                    // centred hole lies inside that hole.
                    if (LoopArea(loopEdges[j]) > LoopArea(loopEdges[i]) &&
                        PointInPolygon(centers[i].x, centers[i].y, loopEdges[j]))
                    {
                        if (parentIdx[i] == -1 || LoopArea(loopEdges[j]) < LoopArea(loopEdges[parentIdx[i]]))
                            parentIdx[i] = j;
                    }
                }
            }

            var result = new List<RegionBoundary>();
            for (int i = 0; i < n; i++)
            {
                // Loops without a parent become regions, and loops whose parent is that region
                // become its holes; a loop nested inside a hole ends up in neither list.
                if (parentIdx[i] == -1)
                {
                    var rb = new RegionBoundary();
                    rb.OuterEdges = loopEdges[i];
                    for (int j = 0; j < n; j++) if (parentIdx[j] == i) rb.Holes.Add(loopEdges[j]);
                    rb.ComputeBounds();
                    result.Add(rb);
                }
            }
            return result;
        }

        private static double LoopArea(List<Edge> edges)
        {
            double sum = 0;
            // Shoelace sum, made absolute so the winding direction does not matter. For the unit
            // square (0,0),(1,0),(1,1),(0,1) the terms are 0, 1, 1, 0, giving a sum of 2 and an
            // area of 1.
            foreach (var e in edges) sum += e.X1 * e.Y2 - e.X2 * e.Y1;
            return Math.Abs(sum) * 0.5;
        }

        private void ComputeBounds()
        {
            // The extreme starting values mean a region with no outer edges keeps an inverted box,
            // so BoundsContainsPoint is false for every point.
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

        public bool BoundsContainsPoint(double x, double y)
            => x >= _minX && x <= _maxX && y >= _minY && y <= _maxY;

        /// <summary>
        /// Box overlap test; boxes that only touch count as intersecting.
        /// </summary>
        public bool IntersectsBounds(double minX, double minY, double maxX, double maxY)
            => maxX >= _minX && minX <= _maxX && maxY >= _minY && minY <= _maxY;

        public bool SharesEdgeWith(RegionBoundary other)
        {
            // Only whole segments whose end points match within eps, in either direction, count as
            // shared; segments that partly overlap or are split differently do not.
            const double eps = 1e-6;
            foreach (var a in OuterEdges)
            {
                foreach (var b in other.OuterEdges)
                {
                    if (EdgesCoincident(a, b, eps)) return true;
                }
            }
            return false;
        }

        private static bool EdgesCoincident(Edge a, Edge b, double eps)
        {
            return (Math.Abs(a.X1 - b.X1) < eps && Math.Abs(a.Y1 - b.Y1) < eps &&
                    Math.Abs(a.X2 - b.X2) < eps && Math.Abs(a.Y2 - b.Y2) < eps) ||
                   (Math.Abs(a.X1 - b.X2) < eps && Math.Abs(a.Y1 - b.Y2) < eps &&
                    Math.Abs(a.X2 - b.X1) < eps && Math.Abs(a.Y2 - b.Y1) < eps);
        }

        public static List<RegionBoundary> MergeAdjacent(List<RegionBoundary> regions)
        {
            int n = regions.Count;
            if (n <= 1) return new List<RegionBoundary>(regions);

            int[] parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;

            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    // Union-find makes adjacency transitive: if A shares an edge with B and B with
                    // C, all three merge even when A and C share nothing.
                    if (regions[i].SharesEdgeWith(regions[j]))
                        Union(parent, i, j);
                }
            }

            var groups = new Dictionary<int, List<int>>();
            for (int i = 0; i < n; i++)
            {
                int root = Find(parent, i);
                if (!groups.ContainsKey(root)) groups[root] = new List<int>();
                groups[root].Add(i);
            }

            var result = new List<RegionBoundary>();
            foreach (var group in groups.Values)
            {
                // A group of one keeps the original object, while a larger group gets a new merged
                // region; output order follows the dictionary's enumeration.
                if (group.Count == 1)
                    result.Add(regions[group[0]]);
                else
                    result.Add(MergeGroup(regions, group));
            }
            return result;
        }

        private static RegionBoundary MergeGroup(List<RegionBoundary> regions, List<int> indices)
        {
            var allEdges = new List<(Edge e, int owner)>();
            for (int i = 0; i < indices.Count; i++)
            {
                foreach (var e in regions[indices[i]].OuterEdges)
                    allEdges.Add((e, indices[i]));
            }

            // Any edge that coincides with an edge of a different region is dropped along with all
            // its matches, since it lies inside the union; duplicates within one region are kept.
            var eliminated = new bool[allEdges.Count];
            for (int i = 0; i < allEdges.Count; i++)
            {
                if (eliminated[i]) continue;
                for (int j = i + 1; j < allEdges.Count; j++)
                {
                    if (allEdges[i].owner != allEdges[j].owner &&
                        EdgesCoincident(allEdges[i].e, allEdges[j].e, 1e-6))
                    {
                        eliminated[i] = true;
                        eliminated[j] = true;
                    }
                }
            }

            // Surviving edges stay in list order and are not joined into a loop, because the ray
            // cast and distance checks only need the set.
            var newOuterEdges = new List<Edge>();
            for (int i = 0; i < allEdges.Count; i++)
                if (!eliminated[i]) newOuterEdges.Add(allEdges[i].e);

            var newHoles = new List<List<Edge>>();
            // Holes from every member are copied into new lists, so the merged region does not
            // share hole lists with its sources.
            foreach (int idx in indices)
            {
                foreach (var hole in regions[idx].Holes)
                    newHoles.Add(new List<Edge>(hole));
            }

            var merged = new RegionBoundary();
            merged.OuterEdges = newOuterEdges;
            merged.Holes = newHoles;
            merged.ComputeBounds();
            return merged;
        }

        private static int Find(int[] parent, int i)
        {
            // Path halving: each step points a node at its grandparent, which shortens later
            // lookups.
            while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; }
            return i;
        }

        private static void Union(int[] parent, int i, int j)
        {
            int ri = Find(parent, i), rj = Find(parent, j);
            // The root of i is hung under the root of j, with no rank or size balancing.
            if (ri != rj) parent[ri] = rj;
        }

        private static List<Edge> TessellateLoop(CurveLoop loop)
        {
            var edges = new List<Edge>();
            foreach (Curve curve in loop)
            {
                // Consecutive tessellation points become segments with Z ignored, so a straight
                // line gives a single segment.
                IList<XYZ> pts = curve.Tessellate();
                for (int i = 0; i < pts.Count - 1; i++)
                {
                    edges.Add(new Edge(pts[i].X, pts[i].Y, pts[i + 1].X, pts[i + 1].Y));
                }
            }
            return edges;
        }

        /// <summary>点是否在区域内部（考虑孔洞）</summary>
        public bool ContainsPoint(double x, double y)
        {
            // A point on an outer edge counts as inside, but a point on a hole edge is treated as
            // inside the hole and rejected.
            if (!BoundsContainsPoint(x, y)) return false;
            if (!PointInPolygon(x, y, OuterEdges)) return false;
            foreach (var hole in Holes)
                if (PointInPolygon(x, y, hole)) return false;
            return true;
        }

        /// <summary>点到区域所有边界的最小距离</summary>
        public double MinDistanceToBoundary(double x, double y)
        {
            // Hole edges count as well as outer edges, since both bound the area; the result is
            // double.MaxValue when there are no edges.
            double minD = double.MaxValue;
            foreach (var e in OuterEdges)
                minD = Math.Min(minD, DistToSeg(x, y, e.X1, e.Y1, e.X2, e.Y2));
            foreach (var hole in Holes)
                foreach (var e in hole)
                    minD = Math.Min(minD, DistToSeg(x, y, e.X1, e.Y1, e.X2, e.Y2));
            return minD;
        }

        private static bool PointInPolygon(double x, double y, List<Edge> edges)
        {
            // Any point within 1e-9 of an edge is reported as inside, so boundary points never
            // reach the ray cast.
            foreach (var e in edges)
                if (DistToSeg(x, y, e.X1, e.Y1, e.X2, e.Y2) < 1e-9)
                    return true;

            bool inside = false;
            foreach (var e in edges)
            {
                // Even-odd ray toward +X. The half-open test counts a vertex on the ray once,
                // skips horizontal edges, and guarantees Y2 != Y1 in the division. Example: unit
                // square with point (0.5, 0.5); only the edge at x = 1 lies to the right, giving
                // one crossing, so the point is inside.
                if ((e.Y1 > y) != (e.Y2 > y))
                {
                    double xIntersect = e.X1 + (y - e.Y1) / (e.Y2 - e.Y1) * (e.X2 - e.X1);
                    if (x < xIntersect) inside = !inside;
                }
            }
            return inside;
        }

        private static double DistToSeg(double px, double py,
            double x1, double y1, double x2, double y2)
        {
            double dx = x2 - x1, dy = y2 - y1;
            double lenSq = dx * dx + dy * dy;
            // A zero-length segment falls back to the distance to its single point.
            if (lenSq < 1e-20)
            {
                double ex = px - x1, ey = py - y1;
                return Math.Sqrt(ex * ex + ey * ey);
            }
            // Projects the point onto the segment and clamps t to [0,1]. For segment (0,0)-(2,0)
            // and point (3,1), t = 6/4 = 1.5 is clamped to 1, the closest point is (2,0), and the
            // distance is √2.
            double t = ((px - x1) * dx + (py - y1) * dy) / lenSq;
            if (t < 0) t = 0; if (t > 1) t = 1;
            double cx = x1 + t * dx, cy = y1 + t * dy;
            double ex2 = px - cx, ey2 = py - cy;
            return Math.Sqrt(ex2 * ex2 + ey2 * ey2);
        }
    }
}
