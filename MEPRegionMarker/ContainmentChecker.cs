/*
 * Decides whether an MEP element lies entirely inside at least one of a set of region boundaries,
 * working in plan (XY) only. IsCompletelyInside chooses a check from the element's location.
 * Curve-based elements are sampled along their length, with a radius clearance in the middle and a
 * half-circle test at each end. Point-based elements are checked by their bounding-box corners and
 * location point. Every sample goes through AnyRegionContains, which asks each RegionBoundary for
 * containment and, when a margin is given, for distance to its edges. The region list is supplied
 * once at construction and only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace MEPRegionMarker
{
    /// <summary>
    /// 判定管线/构件是否完全落在填充区域内部（线性采样 + 端点半圆扫描）
    /// 
    /// 线性管线：沿曲线均匀采样，每个内部采样点检查半径范围覆盖（圆圈），
    /// 端点处检查半圆扇形。
    /// 所有采样点均需在已标记的填充区域边界距离内。
    /// 
    /// 点构件：检查包围盒角点、定位点是否全部在区域内。
    /// </summary>
    public class ContainmentChecker
    {
        /// <summary>
        /// Each sample passes if any single region holds it, so a run may cross several separate
        /// regions as long as every individual sample fits inside one of them.
        /// </summary>
        private List<RegionBoundary> _regions;

        public ContainmentChecker(List<RegionBoundary> regions)
        {
            _regions = regions;
        }

        /// <summary>
        /// 构件是否完全落在填充区域内部
        /// </summary>
        public bool IsCompletelyInside(Element elem)
        {
            // Curve locations are tried first; an element with neither a curve nor a point
            // location is reported as not inside.
            LocationCurve loc = elem.Location as LocationCurve;
            if (loc != null)
                return CheckLinear(elem, loc);

            LocationPoint pt = elem.Location as LocationPoint;
            if (pt != null)
                return CheckPoint(elem, pt.Point);

            return false;
        }

        private bool CheckLinear(Element elem, LocationCurve curve)
        {
            double r = GetElementRadius(elem);
            XYZ p1 = curve.Curve.GetEndPoint(0);
            XYZ p2 = curve.Curve.GetEndPoint(1);
            double dx = p2.X - p1.X, dy = p2.Y - p1.Y;
            // A curve whose two ends coincide in XY, such as a vertical run, is judged by its
            // first end point alone, with no radius clearance.
            if (Math.Sqrt(dx * dx + dy * dy) < 1e-6)
                return AnyRegionContains(p1.X, p1.Y, 0);

            double len = curve.Curve.Length;
            // Sample spacing is the diameter clamped to 0.5..5.0. Example: r = 0.25 and length 3
            // give step 0.5 and 7 samples at t = 0, 1/6, ..., 1; samples 1..5 need clearance r and
            // the two ends get the half-circle test.
            double step = Math.Max(0.5, Math.Min(r * 2, 5.0));
            int numSamples = Math.Max(2, (int)(len / step) + 1);
            for (int i = 0; i < numSamples; i++)
            {
                double t = i / (double)(numSamples - 1);
                // The true flag makes t a normalized parameter, so 0 and 1 are the two ends of the
                // curve.
                XYZ pt = curve.Curve.Evaluate(t, true);

                if (i == 0 || i == numSamples - 1)
                {
                    XYZ tangent = curve.Curve.ComputeDerivatives(t, true).BasisX;
                    double tx = tangent.X, ty = tangent.Y;
                    double tl = Math.Sqrt(tx * tx + ty * ty);
                    // A tangent with no XY component gives no direction for the half circle, so
                    // the element is rejected.
                    if (tl < 1e-9) return false;
                    tx /= tl; ty /= tl;
                    // At the far end the tangent points away from the pipe, so it is flipped; both
                    // ends then pass a direction pointing back into the pipe body.
                    if (i == numSamples - 1)
                        { tx = -tx; ty = -ty; }
                    if (!CheckEndpointHalfCircle(pt.X, pt.Y, r, tx, ty))
                        return false;
                }
                else
                {
                    if (!AnyRegionContains(pt.X, pt.Y, r))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 检查端点半圆扇形（XY 平面）上的采样点是否全部在区域内。
        /// </summary>
        /// <param name="cx">端点中心 X</param>
        /// <param name="cy">端点中心 Y</param>
        /// <param name="r">管道半径</param>
        /// <param name="vx">端点切线方向 X（指向管道内部）</param>
        /// <param name="vy">端点切线方向 Y（指向管道内部）</param>
        private bool CheckEndpointHalfCircle(double cx, double cy, double r, double vx, double vy)
        {
            int numRays = 7; // -90°..+90°, 间隔 30°
            for (int a = 0; a < numRays; a++)
            {
                // Each point is (vx, vy) rotated by the angle and scaled to r: angle 0 lands r
                // further into the pipe, and ±90° land on its two sides. These points are tested
                // with no clearance.
                double angle = -Math.PI / 2 + Math.PI * a / (numRays - 1);
                double cosA = Math.Cos(angle), sinA = Math.Sin(angle);

                // XY 平面上的半圆采样点
                double x1 = cx + r * (cosA * vx - sinA * vy);
                double y1 = cy + r * (cosA * vy + sinA * vx);
                if (!AnyRegionContains(x1, y1, 0)) return false;
            }
            return true;
        }

        private bool CheckPoint(Element elem, XYZ point)
        {
            // get_BoundingBox(null) gives the model extents; the XY of its four corners plus the
            // location point must all fall inside. Without a box, only the location point is
            // tested.
            BoundingBoxXYZ bb = elem.get_BoundingBox(null);
            XYZ[] corners;
            if (bb != null)
            {
                corners = new XYZ[]
                {
                    bb.Min, bb.Max,
                    new XYZ(bb.Min.X, bb.Max.Y, point.Z),
                    new XYZ(bb.Max.X, bb.Min.Y, point.Z),
                    point
                };
            }
            else
            {
                corners = new XYZ[] { point };
            }
            foreach (XYZ c in corners)
                if (!AnyRegionContains(c.X, c.Y, 0)) return false;
            return true;
        }

        private bool AnyRegionContains(double x, double y, double margin)
        {
            foreach (var boundary in _regions)
            {
                // A margin of zero or less skips the distance work; with a margin, the point must
                // be inside and at least that far from every edge of the same region, hole edges
                // included.
                if (boundary.ContainsPoint(x, y) && (margin <= 0 || boundary.MinDistanceToBoundary(x, y) >= margin))
                    return true;
            }
            return false;
        }

        public static double GetElementRadius(Element elem)
        {
            Autodesk.Revit.DB.Parameter p;
            // Parameters are tried in order, and the first one with a value gives the radius as
            // half of that value; if none has a value, a fixed 0.164 is returned.
            p = elem.get_Parameter(BuiltInParameter.FABRICATION_SERVICE_WIDTH);
            if (p != null && p.HasValue) return p.AsDouble() / 2.0;
            p = elem.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
            if (p != null && p.HasValue) return p.AsDouble() / 2.0;
            p = elem.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
            if (p != null && p.HasValue) return p.AsDouble() / 2.0;
            p = elem.get_Parameter(BuiltInParameter.FABRICATION_SERVICE_WIDTH);
            if (p != null && p.HasValue) return p.AsDouble() / 2.0;
            return 0.164;
        }
    }
}
