using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Arbitrary3D;
using Autodesk.Revit.DB;
using RevitHost;
using Xunit;

// Model resets the host's static session (queues, pending external events): one test at a time.

public class Arbitrary3DTests
{
    const double Mm = Model.Mm;

    // AppConfig and Logger write under the user's application data folder; their static constructors
    // read it once. Point it (APPDATA on Windows, XDG_CONFIG_HOME under Mono) at a temp folder first.
    static readonly string AppData = Path.Combine(Path.GetTempPath(), "views3d-" + Guid.NewGuid().ToString("N"));
    static Arbitrary3DTests()
    {
        Directory.CreateDirectory(AppData);
        Environment.SetEnvironmentVariable("APPDATA", AppData);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
    }

    // A plan on level 2F (3000 mm) open and active; its zoom corners lie on the level, as the host gives them.
    static (Model m, ViewPlan plan) PlanModel()
    {
        var m = new Model();
        var level = m.Level("2F", 3000 * Mm);
        var plan = m.Plan("2F", level, open: true, active: true);
        m.UIDoc.GetOpenUIViews().Single(v => v.ViewId == plan.Id).Corners =
            new List<XYZ> { new XYZ(-50, -50, level.Elevation), new XYZ(50, 50, level.Elevation) };
        m.Ready();
        return (m, plan);
    }

    static XYZ P(double x, double y) => new XYZ(x, y, 3000 * Mm);

    static SectionBoxRequest Request(XYZ p1, XYZ p2, XYZ p3, string bound = "无", double topMm = 4000, double widthMm = 2000)
        => new SectionBoxRequest { P1 = p1, P2 = p2, P3 = p3, TopMm = topMm, BottomMm = -500, WidthMm = widthMm, BoundViewName = bound };

    // As MainWindow.Execute does: callback and request on the handler, Raise; the host runs it when idle.
    static string Run(Model m, SectionBoxRequest request)
    {
        string result = null;
        var handler = new SectionBoxHandler { Callback = r => result = (string)r, Request = request };
        handler.ExternalEvent.Raise();
        m.Idle();
        return result;
    }

    static List<View3D> Views(Model m) => new FilteredElementCollector(m.Doc).OfClass(typeof(View3D)).Cast<View3D>().ToList();

    // A point in the section box's own frame (x: width, y: along P1->P2, z: up from the bottom).
    static XYZ Local(View3D v, XYZ p) => v.GetSectionBox().Transform.Inverse.OfPoint(p);

    // Axis P1->P2 = (6, 8), 10 ft; xDir = (0.8, -0.6).
    static readonly XYZ P1 = P(0, 0), P2 = P(6, 8);
    static XYZ Beside(double side) => P1 + new XYZ(0.8, -0.6, 0) * side + new XYZ(0.6, 0.8, 0) * 3;

    [Fact]
    public void ThreePicksInPlan_CreateThenReuseBoundView()
    {
        var (m, plan) = PlanModel();

        string msg = Run(m, Request(P1, P2, Beside(2)));

        var v = Assert.Single(Views(m));
        Assert.Equal("任意三维", v.Name);
        Assert.Equal("视图「任意三维」| 斜边 3048mm | 宽 610mm", msg);
        Assert.Same(v, m.UIDoc.ActiveView);
        var box = v.GetSectionBox();
        Assert.True(v.IsSectionBoxActive);
        // P1 and P2 on the box's axis edge, P3 on the opposite face: width 2 ft, length 10 ft.
        AssertNear(new XYZ(0, 0, 500 * Mm), Local(v, P1));
        AssertNear(new XYZ(0, 10, 500 * Mm), Local(v, P2));
        AssertNear(new XYZ(2, 3, 500 * Mm), Local(v, Beside(2)));
        AssertNear(new XYZ(2, 10, 4500 * Mm), box.Max);
        // Bottom and top from the level (3000 mm) with -500 / 4000 mm.
        Assert.Equal(2500, box.Transform.OfPoint(box.Min).Z / Mm, 3);
        Assert.Equal(7000, box.Transform.OfPoint(box.Max).Z / Mm, 3);

        // Bound to that view by name: the same view gets the new box, no new view.
        m.UIDoc.ActiveView = plan;
        msg = Run(m, Request(P(1, 1), P(1, 5), P(3, 2), bound: "任意三维"));
        Assert.StartsWith("视图「任意三维」", msg);
        Assert.Same(v, Assert.Single(Views(m)));
        Assert.Same(v, m.UIDoc.ActiveView);
        AssertNear(new XYZ(0, 0, 500 * Mm), Local(v, P(1, 1)));
        AssertNear(new XYZ(2, 4, 4500 * Mm), v.GetSectionBox().Max);

        // Unbound again: a new view with the next free name.
        m.UIDoc.ActiveView = plan;
        Run(m, Request(P1, P2, Beside(2)));
        Assert.Equal(new[] { "任意三维", "任意三维 (2)" }, Views(m).Select(x => x.Name).OrderBy(n => n.Length));
    }

    // side: where P3 stands across the axis (ft along xDir; NaN: right-click, no P3).
    // Expected: the box's signed width in mm (negative: on the -xDir side) and its height.
    [Theory]
    [InlineData(-2.0, 4000, 2000, -609.6, 4500)]      // P3 on the other side: the box grows towards it
    [InlineData(double.NaN, 4000, 2000, -2000, 4500)] // no P3: default width on the -xDir side
    [InlineData(0.001, 4000, 2000, -2000, 4500)]      // P3 within 1 mm of the axis: default width
    [InlineData(double.NaN, -500, 1200, -1200, 4000)] // top not above bottom: 4000 mm high
    public void WidthSideAndHeightRules(double side, double topMm, double widthMm, double signedWidthMm, double heightMm)
    {
        var (m, _) = PlanModel();

        Run(m, Request(P1, P2, double.IsNaN(side) ? null : Beside(side), topMm: topMm, widthMm: widthMm));

        var v = Assert.Single(Views(m));
        var box = v.GetSectionBox();
        double w = Math.Abs(signedWidthMm) * Mm;
        double axisX = signedWidthMm < 0 ? w : 0;
        Assert.Equal(axisX, Local(v, P1).X, 6);
        Assert.Equal(axisX, Local(v, P2).X, 6);
        AssertNear(new XYZ(w, 10, heightMm * Mm), box.Max);
        Assert.Equal(2500, box.Transform.OfPoint(box.Min).Z / Mm, 3);
    }

    [Theory]
    [InlineData(0, 0, 0, 2000, "无", "两点距离过近")]
    [InlineData(0, 0, 5, 2000, "无", "方向计算失败")]    // P2 straight above P1
    [InlineData(10, 0, 0, 0, "无", "宽度为零")]          // no P3 and no default width
    [InlineData(10, 0, 0, 2000, "不存在", "未找到视图「不存在」")]
    public void FailuresReportAndLeaveTheModel(double x2, double y2, double dz, double widthMm, string bound, string expected)
    {
        var (m, plan) = PlanModel();

        string msg = Run(m, Request(P1, P(x2, y2) + new XYZ(0, 0, dz), null, bound, widthMm: widthMm));

        Assert.Equal(expected, msg);
        Assert.Empty(Views(m));
        Assert.Same(plan, m.UIDoc.ActiveView);
    }

    [Fact]
    public void AppConfig_SavesAndLoadsItsFourValues()
    {
        var c = new AppConfig { TopHeightMm = "3500", BottomOffsetMm = "-200", DefaultWidthMm = "1500", BoundViewName = "视图=A" };
        c.Save();

        Assert.True(File.Exists(Path.Combine(AppData, "Arbitrary3D", "config.txt")));
        var l = AppConfig.Load();
        Assert.Equal(new[] { "3500", "-200", "1500", "视图=A" },
            new[] { l.TopHeightMm, l.BottomOffsetMm, l.DefaultWidthMm, l.BoundViewName });
    }

    static void AssertNear(XYZ expected, XYZ actual)
        => Assert.True(expected.DistanceTo(actual) < 1e-6, $"expected {expected}, got {actual}");
}
