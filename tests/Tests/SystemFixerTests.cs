using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using SystemFixer;
using Xunit;

// The command opens WPF pickers (SfSystemPickerWindow); under Mono its Execute cannot even be
// compiled (no PresentationFramework). Around the pickers it lists the system types of the selected
// kind (CollectAllSystems), groups the gray runs (SfNetworkGrouper), picks a representative per
// network (PickRepresentative) and fixes it inside one TransactionGroup with
// SfFixerCore.FixOneElement, or FixRecreate for a short run without a free end. These tests go
// through those calls as it makes them.
public class SystemFixerTests
{
    // A straight coupling (fitting) whose connectors stand at x and x + 0.5 ft on the X axis.
    private static FamilyInstance Coupling(RevitHost.Model m, double x)
        => m.Fitting(BuiltInCategory.OST_PipeFitting, new XYZ(x + 0.25, 0, 0), new[] { new XYZ(x, 0, 0), new XYZ(x + 0.5, 0, 0) });

    private static Pipe P(RevitHost.Model m, double x0, double x1, ElementType sys = null)
        => m.Pipe(new XYZ(x0, 0, 0), new XYZ(x1, 0, 0), sys);

    private static SfSysInfo Info(ElementType t) => new SfSysInfo { Id = t.Id, Uid = t.UniqueId, Name = t.Name };

    private static ElementId SysType(Element e) => ((Element)SfMEPHelper.GetMEPSystem(e))?.GetTypeId();

    private static IEnumerable<Element> Neighbours(Element e)
        => SfMEPHelper.GetConnectors(e).SelectMany(c => c.AllRefs.Cast<Connector>()).Select(c => c.Owner);

    private static Element Representative(List<Element> net)
        => (Element)typeof(Command).GetMethod("PickRepresentative", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(new Command(), new object[] { net, new StringBuilder(), 1 });

    [Fact]
    public void GrayRunsJoinedThroughFittingToSystem_AreGroupedAndFixedIntoThatSystem()
    {
        // 给水 pipe 0..10, coupling, gray 10.5..20 and 20..30 (free end at 30).
        var m = new RevitHost.Model();
        var water = m.SystemType("给水", piping: true);
        P(m, 0, 10, water); Coupling(m, 10);
        var g1 = P(m, 10.5, 20); var g2 = P(m, 20, 30);
        m.Ready();

        var nets = SfNetworkGrouper.GroupNetworks(m.Doc, new List<Element> { g1 });
        var net = Assert.Single(nets);
        Assert.Equal(new[] { g1.Id, g2.Id }, net.Elements.Select(e => e.Id).OrderBy(i => i.IntegerValue));
        Assert.Equal("给水", Assert.Single(net.BoundarySystems).Value);
        Assert.Equal(water.Id, net.BoundarySystems.Keys.Single());

        var rep = Representative(net.Elements);
        Assert.Same(g2, rep);       // the long run with the free end
        string result;
        using (var tg = new TransactionGroup(m.Doc, "系统修复"))
        {
            tg.Start();
            result = SfFixerCore.FixOneElement(m.Doc, rep, Info(water));
            tg.Assimilate();
        }
        Assert.StartsWith("成功", result);
        Assert.All(new Element[] { g1, g2 }, e => Assert.Equal(water.Id, SysType(e)));
        Assert.Equal(3, m.Doc.All.OfType<Pipe>().Count());   // the temporary stub is gone
    }

    [Fact]
    public void NetworkTouchingTwoSystems_IsOneNetworkRecordingBoth()
    {
        // 给水 pipe, coupling, two gray runs, coupling, 排水 pipe: the command asks which to keep.
        var m = new RevitHost.Model();
        var water = m.SystemType("给水", piping: true);
        var drain = m.SystemType("排水", piping: true);
        P(m, 0, 10, water); Coupling(m, 10);
        var g1 = P(m, 10.5, 20); var g2 = P(m, 20, 30);
        Coupling(m, 30); P(m, 30.5, 40, drain);
        m.Ready();

        // Both picked runs land in one network (one question, not two).
        var net = Assert.Single(SfNetworkGrouper.GroupNetworks(m.Doc, new List<Element> { g1, g2 }));
        Assert.Equal(2, net.Elements.Count);
        Assert.Equal(new[] { water.Id, drain.Id }, net.BoundarySystems.Keys.OrderBy(i => i.IntegerValue));
        Assert.Equal(new[] { "给水", "排水" }, net.BoundarySystems.Values);
    }

    [Fact]
    public void PickerList_HoldsOnlyTheSystemTypesOfTheSelectedKind()
    {
        var m = new RevitHost.Model();
        m.SystemType("给水", piping: true); m.SystemType("送风", piping: false); m.SystemType("排水", piping: true);
        m.Ready();
        var collect = typeof(Command).GetMethod("CollectAllSystems", BindingFlags.NonPublic | BindingFlags.Instance);

        var pipes = (List<SfSysInfo>)collect.Invoke(new Command(), new object[] { m.Doc, false, true });
        var both = (List<SfSysInfo>)collect.Invoke(new Command(), new object[] { m.Doc, true, true });

        Assert.Equal(new[] { "给水", "排水" }, pipes.Select(x => x.Name));
        Assert.Equal(new[] { "送风", "给水", "排水" }, both.Select(x => x.Name));
    }

    [Fact]
    public void ShortRunWithoutFreeEnd_IsRecreatedInTargetSystem_JoinedToBothNeighbours()
    {
        // 给水 pipe, coupling, a 200 mm gray run, coupling, gray pipe.
        var m = new RevitHost.Model();
        var water = m.SystemType("给水", piping: true);
        double len = 200 * RevitHost.Model.Mm;
        P(m, 0, 10, water); var f1 = Coupling(m, 10);
        var s = P(m, 10.5, 10.5 + len);
        var f2 = Coupling(m, 10.5 + len); var tail = P(m, 11 + len, 20);
        m.Ready();
        Assert.False(SfMEPHelper.HasFreeConnector(s));
        Assert.True(SfMEPHelper.LengthMm(s) < 300.0);   // the command sends it to FixRecreate
        var oldId = s.Id;

        var result = SfFixerCore.FixRecreate(m.Doc, s, Info(water));

        Assert.StartsWith("成功", result);
        Assert.Null(m.Doc.GetElement(oldId));
        var n = m.Doc.All.OfType<Pipe>().Single(p => Neighbours(p).Contains(f1) && Neighbours(p).Contains(f2));
        var c = ((LocationCurve)n.Location).Curve;
        Assert.True(c.GetEndPoint(0).IsAlmostEqualTo(new XYZ(10.5, 0, 0)) && c.GetEndPoint(1).IsAlmostEqualTo(new XYZ(10.5 + len, 0, 0)));
        Assert.Equal(water.Id, SysType(n));
        Assert.Equal(water.Id, SysType(tail));   // spread through f2 to the gray run behind it
    }

    [Fact]
    public void LongRunWithoutFreeEnd_IsBrokenFixedAndRestored_KeepingItsId()
    {
        var m = new RevitHost.Model();
        var water = m.SystemType("给水", piping: true);
        P(m, 0, 10, water); var f1 = Coupling(m, 10);
        var g = P(m, 10.5, 20.5);
        var f2 = Coupling(m, 20.5); P(m, 21, 30, water);
        m.Ready();
        var id = g.Id;

        var result = SfFixerCore.FixOneElement(m.Doc, g, Info(water));

        Assert.Contains("已还原", result);
        Assert.Same(g, m.Doc.GetElement(id));
        Assert.Equal(water.Id, SysType(g));
        var c = ((LocationCurve)g.Location).Curve;
        Assert.True(c.GetEndPoint(0).IsAlmostEqualTo(new XYZ(10.5, 0, 0)) && c.GetEndPoint(1).IsAlmostEqualTo(new XYZ(20.5, 0, 0)));
        Assert.Equal(3, m.Doc.All.OfType<Pipe>().Count());   // pieces and stubs are gone
        Assert.Equal(new Element[] { f1, f2 }, Neighbours(g).OrderBy(e => e.Id.IntegerValue));   // joined again at both ends
    }

    [Fact]
    public void OrderByRecent_PutsRecentFirst_SkipsUnknownUids()
    {
        var all = new List<SfSysInfo> { new SfSysInfo { Uid = "a" }, new SfSysInfo { Uid = "b" }, new SfSysInfo { Uid = "c" } };
        var ordered = SfRecentSystems.OrderByRecent(all, new List<string> { "c", "gone", "b" });
        Assert.Equal(new[] { "c", "b", "a" }, ordered.Select(s => s.Uid));
    }
}
