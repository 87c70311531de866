// Stand-in for the host API (Autodesk.Revit.DB geometry): only the members the project calls, with real maths.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class XYZ
    {
        /// <summary>
        /// Vectors, transforms and bound lines and arcs, computed directly in doubles. Lines and
        /// arcs evaluate exactly. Projection and curve-to-curve intersection work on sampled points
        /// rather than exact solutions, so their results can differ slightly from Revit's.
        /// </summary>
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public XYZ Normalize() { double l = GetLength(); return l < 1e-12 ? Zero : this / l; }
        public bool IsAlmostEqualTo(XYZ o) => DistanceTo(o) < 1e-9;
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double d) => new XYZ(a.X * d, a.Y * d, a.Z * d);
        public static XYZ operator *(double d, XYZ a) => a * d;
        public static XYZ operator /(XYZ a, double d) => new XYZ(a.X / d, a.Y / d, a.Z / d);
        public override string ToString() => $"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})";
    }

    public partial class Transform
    {
        internal Transform(XYZ origin, XYZ bx, XYZ by, XYZ bz) { Origin = origin; BasisX = bx; BasisY = by; BasisZ = bz; }
        public Transform(Transform source) : this(source.Origin, source.BasisX, source.BasisY, source.BasisZ) { }
        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        public static Transform CreateTranslation(XYZ v) => new Transform(v, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public bool IsIdentity => Origin.IsAlmostEqualTo(XYZ.Zero) && BasisX.IsAlmostEqualTo(XYZ.BasisX)
            && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public Transform Inverse
        {
            get
            {
                // Rows of the inverse of the 3x3 basis matrix (columns BasisX, BasisY, BasisZ).
                XYZ a = BasisX, b = BasisY, c = BasisZ;
                double det = a.DotProduct(b.CrossProduct(c));
                XYZ r0 = b.CrossProduct(c) / det, r1 = c.CrossProduct(a) / det, r2 = a.CrossProduct(b) / det;
                var inv = new Transform(XYZ.Zero, new XYZ(r0.X, r1.X, r2.X), new XYZ(r0.Y, r1.Y, r2.Y), new XYZ(r0.Z, r1.Z, r2.Z));
                inv.Origin = -inv.OfVector(Origin);
                return inv;
            }
        }
    }

    public enum SetComparisonResult { Disjoint = 4, Overlap = 8 }

    public partial class IntersectionResult
    {
        internal IntersectionResult(XYZ p) { XYZPoint = p; }
        public XYZ XYZPoint { get; }
        public double Distance { get; internal set; }
    }

    public partial class IntersectionResultArray
    {
        internal readonly List<IntersectionResult> Items = new List<IntersectionResult>();
        public int Size => Items.Count;
        public IntersectionResult this[int i] => Items[i];
    }

    /// <summary>A bound curve over the normalized parameter range [0, 1].</summary>
    public abstract partial class Curve
    {
        public abstract XYZ Evaluate(double parameter, bool normalized);
        internal abstract XYZ Tangent(double t);
        internal abstract Curve Moved(Transform t);
        public XYZ GetEndPoint(int index) => Evaluate(index == 0 ? 0 : 1, true);
        public virtual double Length
        {
            get { var pts = Tessellate(); double l = 0; for (int i = 1; i < pts.Count; i++) l += pts[i].DistanceTo(pts[i - 1]); return l; }
        }
        public virtual IList<XYZ> Tessellate()
        {
            var pts = new List<XYZ>();
            for (int i = 0; i <= 48; i++) pts.Add(Evaluate(i / 48.0, true));
            return pts;
        }
        /// <summary>Origin: the point; BasisX: the first derivative (against the normalized parameter when asked).</summary>
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            var tr = Transform.Identity;
            tr.Origin = Evaluate(parameter, normalized);
            // Tangent always reads the parameter as normalized and gives the derivative against
            // it, even when normalized is false. Revit then differentiates against the raw
            // parameter.
            tr.BasisX = Tangent(parameter);
            // BasisY and BasisZ are built from the world Z axis here, not from the curve's own
            // higher derivatives as in Revit.
            var z = XYZ.BasisZ;
            tr.BasisY = z.CrossProduct(tr.BasisX);
            tr.BasisZ = z;
            return tr;
        }
        public IntersectionResult Project(XYZ point)
        {
            // Revit solves for the exact closest point. This stub samples the curve, then runs a
            // golden-section search only within one sample step of the best sample, so it finds
            // the minimum near that sample.
            var pts = Tessellate();
            double bestD = double.MaxValue, bestT = 0;
            int n = Math.Max(200, pts.Count * 8);
            for (int i = 0; i <= n; i++)
            {
                double t = (double)i / n, d = Evaluate(t, true).DistanceTo(point);
                if (d < bestD) { bestD = d; bestT = t; }
            }
            // refine by golden-section search around the best sample
            double lo = Math.Max(0, bestT - 1.0 / n), hi = Math.Min(1, bestT + 1.0 / n);
            for (int k = 0; k < 60; k++)
            {
                double m1 = lo + (hi - lo) * 0.382, m2 = lo + (hi - lo) * 0.618;
                if (Evaluate(m1, true).DistanceTo(point) < Evaluate(m2, true).DistanceTo(point)) hi = m2; else lo = m1;
            }
            double tt = (lo + hi) / 2;
            var p = Evaluate(tt, true);
            return new IntersectionResult(p) { Distance = p.DistanceTo(point) };
        }
        public SetComparisonResult Intersect(Curve other, out IntersectionResultArray results)
        {
            results = new IntersectionResultArray();
            // Both curves are cut into chords (one for a line, 48 for an arc) that are tested
            // pairwise, so crossings with arcs are approximate. Parallel or collinear chords yield
            // no point, so overlapping collinear lines come out Disjoint here, unlike Revit, which
            // does not report them as disjoint.
            var a = Tessellate(); var b = other.Tessellate();
            for (int i = 1; i < a.Count; i++)
                for (int j = 1; j < b.Count; j++)
                {
                    var p = SegmentIntersection(a[i - 1], a[i], b[j - 1], b[j]);
                    if (p != null && !results.Items.Any(r => r.XYZPoint.DistanceTo(p) < 1e-6))
                        results.Items.Add(new IntersectionResult(p));
                }
            return results.Size > 0 ? SetComparisonResult.Overlap : SetComparisonResult.Disjoint;
        }

        // 3D segment crossing: the closest points of the two segments coincide within tolerance.
        private static XYZ SegmentIntersection(XYZ p1, XYZ p2, XYZ q1, XYZ q2)
        {
            XYZ d1 = p2 - p1, d2 = q2 - q1, r = p1 - q1;
            double a = d1.DotProduct(d1), e = d2.DotProduct(d2), f = d2.DotProduct(r);
            double c = d1.DotProduct(r), b = d1.DotProduct(d2), den = a * e - b * b;
            if (a < 1e-12 || e < 1e-12 || Math.Abs(den) < 1e-12) return null;
            double s = (b * f - c * e) / den, t = (a * f - b * c) / den;
            const double eps = 1e-9;
            if (s < -eps || s > 1 + eps || t < -eps || t > 1 + eps) return null;
            XYZ pa = p1 + d1 * s, pb = q1 + d2 * t;
            return pa.DistanceTo(pb) < 1e-6 ? pa : null;
        }
    }

    public partial class Line : Curve
    {
        private readonly XYZ _p0, _p1;
        private Line(XYZ p0, XYZ p1) { _p0 = p0; _p1 = p1; }
        public static Line CreateBound(XYZ p0, XYZ p1)
        {
            // The length check uses 1e-9 feet, far below Revit's short-curve tolerance, so lines
            // that Revit rejects as too short are accepted here.
            if (p0.DistanceTo(p1) < 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return new Line(p0, p1);
        }
        public override double Length => _p0.DistanceTo(_p1);
        public override XYZ Evaluate(double parameter, bool normalized)
            => _p0 + (_p1 - _p0) * (normalized ? parameter : parameter / Length);
        internal override XYZ Tangent(double t) => _p1 - _p0;
        internal override Curve Moved(Transform t) => new Line(t.OfPoint(_p0), t.OfPoint(_p1));
        public override IList<XYZ> Tessellate() => new List<XYZ> { _p0, _p1 };
    }

    /// <summary>Circular arc in a plane (model data: grids and filled-region boundaries).</summary>
    public partial class Arc : Curve
    {
        private readonly XYZ _c, _x, _y; private readonly double _r, _a0, _a1;
        private Arc(XYZ center, double radius, double a0, double a1, XYZ xAxis, XYZ yAxis)
        { _c = center; _r = radius; _a0 = a0; _a1 = a1; _x = xAxis.Normalize(); _y = yAxis.Normalize(); }
        /// <summary>
        /// The axes are normalized but not checked for being perpendicular. Revit rejects an xAxis
        /// and yAxis that are not orthogonal unit vectors.
        /// </summary>
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
            => new Arc(center, radius, startAngle, endAngle, xAxis, yAxis);
        /// <summary>The arc from end0 through pointOnArc to end1 (the circle through the three points).</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ a = end0 - end1, b = pointOnArc - end1, axb = a.CrossProduct(b);
            if (axb.GetLength() < 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("The points are collinear.");
            XYZ center = end1 + (b * a.DotProduct(a) - a * b.DotProduct(b)).CrossProduct(axb) / (2 * axb.DotProduct(axb));
            XYZ x = (end0 - center).Normalize(), y = (pointOnArc - end0).CrossProduct(end1 - pointOnArc).Normalize().CrossProduct(x);
            XYZ v1 = end1 - center;
            double a1 = Math.Atan2(v1.DotProduct(y), v1.DotProduct(x));
            if (a1 <= 0) a1 += 2 * Math.PI;
            return new Arc(center, (end0 - center).GetLength(), 0, a1, x, y);
        }
        public override double Length => _r * Math.Abs(_a1 - _a0);
        public override XYZ Evaluate(double parameter, bool normalized)
        {
            double a = normalized ? _a0 + (_a1 - _a0) * parameter : _a0 + parameter / _r;
            return _c + _x * (_r * Math.Cos(a)) + _y * (_r * Math.Sin(a));
        }
        internal override XYZ Tangent(double t)
        {
            double a = _a0 + (_a1 - _a0) * t;
            return (_y * Math.Cos(a) - _x * Math.Sin(a)) * (_r * (_a1 - _a0));
        }
        internal override Curve Moved(Transform t) => new Arc(t.OfPoint(_c), _r, _a0, _a1, t.OfVector(_x), t.OfVector(_y));
    }

    public partial class CurveLoop : IEnumerable<Curve>
    {
        internal readonly List<Curve> Curves = new List<Curve>();
        public static CurveLoop Create(IList<Curve> curves) { var l = new CurveLoop(); l.Curves.AddRange(curves); return l; }
        public IEnumerator<Curve> GetEnumerator() => Curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }
}
