/*
 * Revit external command that opens a single modeless result window, plus the geometry helpers
 * that window calls: finding the grid pair whose crossing lies nearest a picked point, looking
 * grids up by name, and placing grid curves at one elevation. FindNearestGrids first narrows all
 * grids with FilterByDistance. It then flattens each candidate pair with FlattenCurve to the
 * click's Z, so grids drawn at different heights can still cross in plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace GridIntersectionPlugin
{
    [Transaction(TransactionMode.Manual)]
    public class GridLocate : IExternalCommand
    {
        /// <summary>
        /// Holds the one open window across command runs; its Closed handler resets it to null, so
        /// the next run builds a fresh window.
        /// </summary>
        private static ResultWindow _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A second launch while the window is showing only brings it forward instead of
            // opening a duplicate.
            if (_window != null && _window.IsVisible)
            {
                _window.Activate();
                return Result.Succeeded;
            }

            _window = new ResultWindow(commandData.Application);
            _window.Closed += (s, e) => _window = null;
            // Show is modeless, so the command returns at once while the window keeps working
            // against the UIApplication it was given.
            _window.Show();
            return Result.Succeeded;
        }

        /// <summary>
        /// Fast routing: filter → only nearby candidates → compute intersections
        /// </summary>
        public static (Grid, Grid) FindNearestGrids(Document doc, XYZ clickPoint, out int totalGrids, out int nearbyGrids)
        {
            var allGrids = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Grids)
                .WhereElementIsNotElementType()
                .Cast<Grid>()
                .ToList();
            totalGrids = allGrids.Count;

            // Step 1: quick AABB filter — only grids whose bbox contains click point ± radius
            const double searchRadius = 50.0; // feet
            // The radius is in Revit internal units (feet) and is applied in plan only.
            var candidates = FilterByDistance(allGrids, clickPoint, searchRadius);
            nearbyGrids = candidates.Count;

            double bestDist = double.MaxValue;
            Grid bestG1 = null;
            Grid bestG2 = null;

            // Every ordered pair is tested, so each crossing is computed twice, as (g1,g2) and
            // (g2,g1). Because the comparison below is a strict <, the first order reached wins a
            // tie. The work grows with the square of the candidate count.
            foreach (var g1 in candidates)
            {
                var c1 = FlattenCurve(g1.Curve, clickPoint.Z);
                foreach (var g2 in candidates)
                {
                    if (g1.Id == g2.Id) continue;
                    var c2 = FlattenCurve(g2.Curve, clickPoint.Z);

                    // Only results[0] is considered, even when an arc crosses another grid twice.
                    c1.Intersect(c2, out var results);
                    if (results != null && results.Size > 0)
                    {
                        var ip = results[0].XYZPoint;
                        // Both curves sit at clickPoint.Z, so this 3D distance is effectively a
                        // plan distance.
                        double dist = ip.DistanceTo(clickPoint);
                        if (dist < bestDist)
                        {
                            bestDist = dist;
                            bestG1 = g1;
                            bestG2 = g2;
                        }
                    }
                }
            }

            // Both values are null when no candidate pair crosses, including when fewer than two
            // grids survive the filter.
            return bestG1 != null ? (bestG1, bestG2) : (null, null);
        }

        /// <summary>
        /// The curve placed at targetZ: a straight grid becomes the segment between its endpoints,
        /// an arc grid the arc through its endpoints and middle point.
        /// </summary>
        public static Curve FlattenCurve(Curve curve, double targetZ)
        {
            var p0 = curve.GetEndPoint(0);
            var p1 = curve.GetEndPoint(1);
            // Any curve that is not an Arc falls through to a straight segment between its
            // endpoints.
            if (curve is Arc)
            {
                // The normalized parameter 0.5 gives the curve's midpoint. Arc.Create needs this
                // third point to fix which way the arc bulges.
                var pm = curve.Evaluate(0.5, true);
                return Arc.Create(new XYZ(p0.X, p0.Y, targetZ), new XYZ(p1.X, p1.Y, targetZ), new XYZ(pm.X, pm.Y, targetZ));
            }
            return Line.CreateBound(
                new XYZ(p0.X, p0.Y, targetZ),
                new XYZ(p1.X, p1.Y, targetZ)
            );
        }

        /// <summary>
        /// Find all grids by exact name match.
        /// </summary>
        public static List<Grid> FindGridsByName(Document doc, string name)
        {
            var allGrids = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Grids)
                .WhereElementIsNotElementType()
                .Cast<Grid>()
                .ToList();

            // The comparison is ordinal and ignores case, so input a matches grid A. Every grid
            // with that name is returned, which can be more than one.
            return allGrids
                .Where(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// AABB pre-filter: only keep grids whose bounding box contains the click point ± radius
        /// </summary>
        public static List<Grid> FilterByDistance(List<Grid> grids, XYZ point, double radius)
        {
            return grids.Where(g =>
            {
                var c = g.Curve;
                var p0 = c.GetEndPoint(0);
                var p1 = c.GetEndPoint(1);
                // Only the two endpoints form the box, and Z is ignored. Example: endpoints
                // (10,20) and (30,5) with radius 50 give X in -40..80 and Y in -45..70.
                double minX = Math.Min(p0.X, p1.X) - radius;
                double maxX = Math.Max(p0.X, p1.X) + radius;
                double minY = Math.Min(p0.Y, p1.Y) - radius;
                double maxY = Math.Max(p0.Y, p1.Y) + radius;
                return point.X >= minX && point.X <= maxX && point.Y >= minY && point.Y <= maxY;
            }).ToList();
        }
    }
}
