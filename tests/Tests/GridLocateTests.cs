using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Autodesk.Revit.DB;
using GridIntersectionPlugin;
using Xunit;

// ResultWindow (WPF) cannot open under Mono. Its picking path (ProcessClick) hands the clicked model
// point to GridLocate.FindNearestGrids; its locating path (DoLocate, PanToIntersection) looks each
// typed name up with FindGridsByName, flattens both curves to the plan's level with FlattenCurve and
// intersects them. These tests go through those calls as the window makes them.
public class GridLocateTests
{
    // GridLocate keeps its open window in a static field of type ResultWindow : System.Windows.Window.
    // Mono has no PresentationFramework and cannot lay out GridLocate's fields without it, so an empty
    // System.Windows.Window is supplied for type loading only; no window is ever built here.
    static GridLocateTests()
    {
        AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
        {
            if (new AssemblyName(e.Name).Name != "PresentationFramework") return null;
            var asm = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("PresentationFramework"), AssemblyBuilderAccess.Run);
            asm.DefineDynamicModule("PresentationFramework").DefineType("System.Windows.Window", TypeAttributes.Public).CreateType();
            return asm;
        };
    }

    // Grids 1, 2 run along Y at X = 0 and 30; A, B run along X at Y = 0 and 30 (feet).
    private static RevitHost.Model Grids(out ViewPlan plan, double zNumbers = 0, double zLetters = 0, double levelElevation = 0)
    {
        var m = new RevitHost.Model();
        plan = m.Plan("1F", m.Level("1F", levelElevation), open: true, active: true);
        m.Grid("1", Line.CreateBound(new XYZ(0, -10, zNumbers), new XYZ(0, 40, zNumbers)));
        m.Grid("2", Line.CreateBound(new XYZ(30, -10, zNumbers), new XYZ(30, 40, zNumbers)));
        m.Grid("A", Line.CreateBound(new XYZ(-10, 0, zLetters), new XYZ(40, 0, zLetters)));
        m.Grid("B", Line.CreateBound(new XYZ(-10, 30, zLetters), new XYZ(40, 30, zLetters)));
        return m;
    }

    [Fact]
    public void ClickNearCrossingOf2AndB_GivesGrids2AndB_WithCounts()
    {
        var m = Grids(out _);
        // Its end-point box widened by 50 ft starts at X = 35, so the click below leaves it out.
        m.Grid("9", Line.CreateBound(new XYZ(85, -10, 0), new XYZ(85, 40, 0)));
        m.Ready();

        var (a, b) = GridLocate.FindNearestGrids(m.Doc, new XYZ(29, 31, 0), out int total, out int nearby);

        // The window shows "2轴 交 B轴" / "2 交 B" from these, in this order (the first order met).
        Assert.Equal("2", a.Name);
        Assert.Equal("B", b.Name);
        Assert.Equal(5, total);
        Assert.Equal(4, nearby);
    }

    [Fact]
    public void GridsAtOtherElevations_AreFlattenedBeforeIntersecting()
    {
        // The numbered grids lie at Z 0, the lettered ones at Z 25: in 3D they never meet.
        var m = Grids(out var plan, zNumbers: 0, zLetters: 25, levelElevation: 12).Ready();

        // Picking: both curves go to the click's height.
        var (a, b) = GridLocate.FindNearestGrids(m.Doc, new XYZ(1, 2, 12), out _, out _);
        Assert.Equal(new[] { "1", "A" }, new[] { a?.Name, b?.Name });

        // Locating "2,B": both curves go to the plan's level, and the crossing lies there.
        double elev = plan.GenLevel.Elevation;
        var line1 = GridLocate.FlattenCurve(GridLocate.FindGridsByName(m.Doc, "2")[0].Curve, elev);
        var line2 = GridLocate.FlattenCurve(GridLocate.FindGridsByName(m.Doc, "B")[0].Curve, elev);
        line1.Intersect(line2, out IntersectionResultArray results);
        Assert.Equal(1, results.Size);
        Assert.True(results[0].XYZPoint.DistanceTo(new XYZ(30, 30, 12)) < 1e-6);

        // An arc grid stays the same arc, at the height asked for.
        var arc = Arc.Create(new XYZ(0, 0, 3), 10, 0, Math.PI / 2, XYZ.BasisX, XYZ.BasisY);
        var flat = GridLocate.FlattenCurve(arc, 12);
        Assert.IsType<Arc>(flat);
        Assert.True(flat.GetEndPoint(0).DistanceTo(new XYZ(10, 0, 12)) < 1e-9);
        Assert.True(flat.GetEndPoint(1).DistanceTo(new XYZ(0, 10, 12)) < 1e-9);
        Assert.True(flat.Evaluate(0.5, true).DistanceTo(new XYZ(Math.Sqrt(50), Math.Sqrt(50), 12)) < 1e-9);
    }

    [Fact]
    public void ArcGrid_CrossesWhereTheArcRuns_NotAtItsChord()
    {
        // Arc grid R: centre (0,0), radius 10, from (10,0) to (0,10). Grid 1 runs along Y at X = 5 and
        // meets R at (5, 8.66); grid A runs along X at Y = 6.
        var m = new RevitHost.Model();
        var plan = m.Plan("1F", m.Level("1F", 0), open: true, active: true);
        m.Grid("1", Line.CreateBound(new XYZ(5, -10, 0), new XYZ(5, 40, 0)));
        m.Grid("R", Arc.Create(XYZ.Zero, 10, 0, Math.PI / 2, XYZ.BasisX, XYZ.BasisY));
        m.Grid("A", Line.CreateBound(new XYZ(-10, 6, 0), new XYZ(40, 6, 0)));
        m.Ready();
        var onArc = new XYZ(5, Math.Sqrt(75), 0);

        // Picking on the crossing of 1 and R names them (in either order), not 1 and A.
        var (a, b) = GridLocate.FindNearestGrids(m.Doc, onArc, out _, out _);
        Assert.Equal(new[] { "1", "R" }, new[] { a?.Name, b?.Name }.OrderBy(n => n));

        // Locating "1,R" finds the crossing on the arc.
        double elev = plan.GenLevel.Elevation;
        var c1 = GridLocate.FlattenCurve(GridLocate.FindGridsByName(m.Doc, "1")[0].Curve, elev);
        var c2 = GridLocate.FlattenCurve(GridLocate.FindGridsByName(m.Doc, "R")[0].Curve, elev);
        c1.Intersect(c2, out IntersectionResultArray results);
        Assert.Equal(1, results.Size);
        Assert.True(results[0].XYZPoint.DistanceTo(onArc) < 0.01);
    }

    [Fact]
    public void FindGridsByName_MatchesWholeNameIgnoringCase_AllDuplicates()
    {
        var m = Grids(out _);
        m.Grid("a", Line.CreateBound(new XYZ(-10, 60, 0), new XYZ(40, 60, 0)));
        m.Grid("A1", Line.CreateBound(new XYZ(-10, 90, 0), new XYZ(40, 90, 0)));
        m.Ready();

        // Both "A" and "a", in collector order; "A1" is not a match for "a".
        var found = GridLocate.FindGridsByName(m.Doc, "a");
        Assert.Equal(new[] { "A", "a" }, found.Select(g => g.Name).ToArray());
        // An unknown name gives an empty list (the window reports 未找到), never null.
        Assert.Empty(GridLocate.FindGridsByName(m.Doc, "C"));
    }

    [Fact]
    public void NoCrossingFound_ReturnsNulls_WithCounts()
    {
        // A click far from every grid: nothing is near.
        var m = Grids(out _).Ready();
        var far = GridLocate.FindNearestGrids(m.Doc, new XYZ(1000, 1000, 0), out int total, out int nearby);
        Assert.Null(far.gridA);
        Assert.Null(far.gridB);
        Assert.Equal((4, 0), (total, nearby));

        // Only parallel grids near the click: they are candidates but never cross.
        var p = new RevitHost.Model();
        p.Plan("1F", p.Level("1F", 0), open: true, active: true);
        p.Grid("1", Line.CreateBound(new XYZ(0, -10, 0), new XYZ(0, 40, 0)));
        p.Grid("2", Line.CreateBound(new XYZ(30, -10, 0), new XYZ(30, 40, 0)));
        p.Ready();
        var parallel = GridLocate.FindNearestGrids(p.Doc, new XYZ(15, 15, 0), out total, out nearby);
        Assert.Null(parallel.gridA);
        Assert.Null(parallel.gridB);
        Assert.Equal((2, 2), (total, nearby));
    }
}
