using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using MEPRegionMarker;
using RevitHost;
using Xunit;

// MEPMark's windows are WPF and cannot open under Mono: the tests follow its path from the picked
// regions on, through its private steps, in the order Execute calls them.
public class MEPMarkTests
{
    private static object Call(string name, params object[] args)
        => typeof(MEPMark).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

    private static List<Element> FindInside(Model m, View workView, params FilledRegion[] picked)
        => (List<Element>)Call("FindInside", m.Doc, workView.Id, picked.Select(r => new Reference(r.Id, XYZ.Zero)).ToList());

    private static XYZ P(double x, double y) => new XYZ(x, y, 0);

    private static Model Plan(out View plan)
    {
        var m = new Model();
        plan = m.Plan("1F", m.Level("1F", 0), open: true, active: true);
        return m;
    }

    [Fact]
    public void AdjacentRegionsMergeAndOnlyWhatLiesCompletelyInsideIsFound()
    {
        var m = Plan(out var plan);
        var sys = m.SystemType("给水", piping: true);
        var left = m.Region(plan, new[] { Model.Polygon(P(0, 0), P(10, 0), P(10, 10), P(0, 10)) });
        var right = m.Region(plan, new[] { Model.Polygon(P(10, 0), P(20, 0), P(20, 10), P(10, 10)) });
        var across = m.Pipe(P(2, 5), P(18, 5), sys);          // over the shared edge of the two regions
        var leaving = m.Pipe(P(15, 2), P(25, 2), sys);        // out through the outer edge
        var fitting = m.Fitting(BuiltInCategory.OST_PipeFitting, P(5, 5), new[] { P(4.8, 5), P(5.2, 5) });
        m.Generic("柱", BuiltInCategory.OST_GenericModel, null, new LocationPoint { Point = P(6, 6) });
        m.Ready();

        var found = FindInside(m, plan, left, right);

        Assert.Equal(new[] { across.Id, fitting.Id }, found.Select(e => e.Id).OrderBy(i => i.IntegerValue));
        // each region alone leaves the pipe over their shared edge out
        Assert.DoesNotContain(across, FindInside(m, plan, left));
    }

    [Fact]
    public void APipeInTheHoleOfARegionIsNotInside()
    {
        var m = Plan(out var plan);
        var region = m.Region(plan, new[]
        {
            Model.Polygon(P(0, 0), P(20, 0), P(20, 20), P(0, 20)),
            Model.Polygon(P(8, 8), P(12, 8), P(12, 12), P(8, 12)),
        });
        var inHole = m.Pipe(P(9, 10), P(11, 10));
        var overHole = m.Pipe(P(2, 10), P(18, 10));
        var clear = m.Pipe(P(2, 2), P(18, 2));
        m.Ready();

        Assert.Equal(new[] { clear.Id }, FindInside(m, plan, region).Select(e => e.Id));
    }

    [Fact]
    public void ThePipeRadiusComesFromItsDiameterSoAWidePipeNearTheEdgeIsOutside()
    {
        var m = Plan(out var plan);
        var region = m.Region(plan, new[] { Model.Polygon(P(0, 0), P(10, 0), P(10, 10), P(0, 10)) });
        // 0.2 ft from the edge: a 100 mm pipe (radius 0.164 ft) clears it, a 200 mm one does not
        var thin = m.Pipe(P(2, 9.8), P(8, 9.8), diameterMm: 100);
        var wide = m.Pipe(P(2, 9.8), P(8, 9.8), diameterMm: 200);
        m.Ready();

        Assert.Equal(new[] { thin.Id }, FindInside(m, plan, region).Select(e => e.Id));
    }

    [Fact]
    public void TheChosenTextParameterIsSetInOneTransactionThatCancelRollsBack()
    {
        var m = Plan(out var plan);
        var a = m.Pipe(P(0, 0), P(5, 0));
        var b = m.Duct(P(0, 3), P(5, 3));
        var fitting = m.Fitting(BuiltInCategory.OST_PipeFitting, P(5, 0), new[] { P(5, 0) });
        m.Ready();
        var elems = new List<Element> { a, fitting, b };

        // only the writable text parameters are offered (not the size, level or system type)
        Assert.Equal(new[] { "注释" }, (List<string>)Call("WritableTextParameterNames", elems));

        var reported = new List<int>();
        int marked = (int)Call("Mark", m.Doc, elems, "注释", "无关管线", (Func<int, bool>)(n => { reported.Add(n); return false; }));
        Assert.Equal(2, marked);                              // the fitting has no such parameter
        Assert.Equal(new[] { 1, 2, 3 }, reported);
        Assert.Equal("无关管线", a.LookupParameter("注释").AsString());
        Assert.Equal("无关管线", b.LookupParameter("注释").AsString());

        // Cancel after the first element undoes the whole run
        Call("Mark", m.Doc, elems, "注释", "其它", (Func<int, bool>)(n => true));
        Assert.Equal("无关管线", a.LookupParameter("注释").AsString());
        Assert.Equal(0, m.Doc.OpenTransactions);
    }
}
