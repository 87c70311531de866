using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Attributes;
using GridIntersectionPlugin.Windows;

namespace GridIntersectionPlugin
{
    /// <summary>
    /// Manual mode means Revit does not wrap Execute in a transaction, so any change to the model
    /// would have to open its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class GridLocate : IExternalCommand
    {
        /// <summary>
        /// Static, so it outlives a single command run. It holds the one open results window, or
        /// null once that window has closed.
        /// </summary>
        private static ResultWindow _window;

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            // Running the command again while the window is showing brings that window to the
            // front instead of opening a second one.
            if (_window != null && _window.IsVisible)
            {
                _window.Activate();
                return Result.Succeeded;
            }

            _window = new ResultWindow(commandData.Application);
            // Clearing the field when the window closes lets the next run build a new window.
            _window.Closed += (s, e) => _window = null;
            _window.Show();
            return Result.Succeeded;

        }

        /// <summary>
        /// Returns the pair of nearby grids whose plan crossing lies closest to the click, or two
        /// nulls when no nearby pair crosses.
        /// </summary>
        public static (Grid gridA, Grid gridB) FindNearestGrids(
            Document doc, XYZ clickPoint, out int totalGrids, out int nearbyGrids)
        {
            List<Grid> allGrids = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Grids)
                .WhereElementIsNotElementType()
                .Cast<Grid>()
                .ToList();

            totalGrids = allGrids.Count;

            // Only grids whose end-point box, widened by 50 internal length units, holds the click
            // are tested. With n candidates the loops try n*(n-1) ordered pairs, so each pair is
            // tried twice.
            List<Grid> candidates = FilterByDistance(allGrids, clickPoint, 50.0);
            nearbyGrids = candidates.Count;

            double minDist = double.MaxValue;
            Grid bestA = null;
            Grid bestB = null;

            foreach (Grid gA in candidates)
            {
                // Both curves are moved to the click's height, so grids drawn at different
                // elevations can still meet in plan.
                Curve flatA = FlattenCurve(gA.Curve, clickPoint.Z);

                foreach (Grid gB in candidates)
                {
                    if (gA.Id == gB.Id) continue;

                    Curve flatB = FlattenCurve(gB.Curve, clickPoint.Z);

                    // Only the first intersection point is measured. Because the comparison is
                    // strictly less, a later pair at an equal distance does not replace the
                    // earlier one.
                    flatA.Intersect(flatB, out IntersectionResultArray results);

                    if (results != null && results.Size > 0)
                    {
                        XYZ pt = results[0].XYZPoint;
                        double dist = pt.DistanceTo(clickPoint);

                        if (dist < minDist)
                        {
                            minDist = dist;
                            bestA = gA;
                            bestB = gB;
                        }
                    }
                }
            }

            if (bestA == null)
                return (null, null);

            return (bestA, bestB);
        }

        public static Curve FlattenCurve(Curve curve, double targetZ)
        {
            XYZ p0 = curve.GetEndPoint(0);
            XYZ p1 = curve.GetEndPoint(1);

            XYZ flat0 = new XYZ(p0.X, p0.Y, targetZ);
            XYZ flat1 = new XYZ(p1.X, p1.Y, targetZ);

            // An arc grid stays an arc, through its own middle point at the same height.
            if (curve is Arc)
            {
                // A normalized parameter of 0.5 gives the point halfway along the arc, which fixes
                // its curvature.
                XYZ pm = curve.Evaluate(0.5, true);
                return Arc.Create(flat0, flat1, new XYZ(pm.X, pm.Y, targetZ));
            }
            return Line.CreateBound(flat0, flat1);
        }

        public static List<Grid> FindGridsByName(Document doc, string name)
        {
            List<Grid> allGrids = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Grids)
                .WhereElementIsNotElementType()
                .Cast<Grid>()
                .ToList();

            // Names match without regard to case, so "a" finds a grid named "A", and every
            // matching grid is returned.
            return allGrids
                .Where(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        public static List<Grid> FilterByDistance(List<Grid> grids, XYZ point, double radius)
        {
            return grids.Where(g =>
            {
                Curve curve = g.Curve;
                XYZ endA = curve.GetEndPoint(0);
                XYZ endB = curve.GetEndPoint(1);

                // For example, with end points (0,0) and (100,0) and a radius of 50, the box spans
                // X from -50 to 150 and Y from -50 to 50. A click at (120,40) passes, and a click
                // at (200,0) fails.
                double minX = Math.Min(endA.X, endB.X) - radius;
                double maxX = Math.Max(endA.X, endB.X) + radius;
                double minY = Math.Min(endA.Y, endB.Y) - radius;
                double maxY = Math.Max(endA.Y, endB.Y) + radius;

                return point.X >= minX && point.X <= maxX &&
                       point.Y >= minY && point.Y <= maxY;
            }).ToList();
        }
    }
}
