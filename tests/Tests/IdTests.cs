/*
 * Checks the section-box and bounding-box builders of the ID生三维 command, and its settings
 * persistence, on RevitHost's in-memory model. SectionBox and SimpleBB reach Command's private
 * static builders through reflection. AssertBox compares a result with expected corners, with X
 * and Y in model units and Z in millimetres. Each test builds levels and elements on a fresh Model
 * and calls Ready before any box is built. The settings test saves, overwrites and then reloads
 * the static AppSettings values.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Autodesk.Revit.DB;
using ID生三维;
using RevitHost;
using Xunit;

// Command.Execute opens IdTo3DWindow (WPF, not under Mono); the boxes it sets come from its private
// BuildSectionBox / BuildSimpleBB, reached here by reflection.
public class IdTests
{
    const double Mm = Model.Mm;
    /// <summary>
    /// Expected XY margin of 330 mm, converted with Model.Mm; none of the boxes asserted below is
    /// padded in Z.
    /// </summary>
    static readonly double Pad = 330 * Mm;

    static BoundingBoxXYZ SectionBox(Model m, List<Element> els, double topMm, double bottomMm, out string diag)
    {
        // The last slot holds BuildSectionBox's out string: Invoke writes the out value back into
        // this array, so diag must be read from args[4] after the call, not from a local.
        var args = new object[] { m.Doc, els, topMm, bottomMm, null };
        var box = (BoundingBoxXYZ)typeof(Command).GetMethod("BuildSectionBox", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        diag = (string)args[4];
        return box;
    }

    static BoundingBoxXYZ SimpleBB(List<Element> els)
        => (BoundingBoxXYZ)typeof(Command).GetMethod("BuildSimpleBB", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { els });

    /// <summary>
    /// Only the Z arguments are in millimetres and scaled by Mm; the X and Y arguments are model
    /// units and pass through unchanged.
    /// </summary>
    static BoundingBoxXYZ Box(double x0, double y0, double z0mm, double x1, double y1, double z1mm)
        => new BoundingBoxXYZ { Min = new XYZ(x0, y0, z0mm * Mm), Max = new XYZ(x1, y1, z1mm * Mm) };

    static void AssertBox(BoundingBoxXYZ b, double x0, double y0, double z0mm, double x1, double y1, double z1mm)
    {
        // An identity transform keeps Min and Max in model coordinates, which the numeric
        // comparison that follows assumes.
        Assert.True(b.Transform.IsIdentity);
        Assert.Equal(new[] { x0, y0, z0mm, x1, y1, z1mm },
            new[] { b.Min.X, b.Min.Y, b.Min.Z / Mm, b.Max.X, b.Max.Y, b.Max.Z / Mm }, new Near());
    }

    class Near : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => System.Math.Abs(a - b) < 1e-6;
        /// <summary>
        /// A constant hash keeps the comparer consistent with its tolerant Equals, because two
        /// nearly equal values must never hash differently.
        /// </summary>
        public int GetHashCode(double d) => 0;
    }

    [Fact]
    public void SectionBox_FromLowestLevelPlusOffsets_NeverCutsTheElements()
    {
        var m = new Model();
        var l1 = m.Level("1F", 0);
        var l2 = m.Level("2F", 4000 * Mm);
        var pipe = m.Pipe(new XYZ(0, 0, 5000 * Mm), new XYZ(10, 0, 5000 * Mm), level: l2);
        var box = m.Generic("设备", BuiltInCategory.OST_GenericModel, Box(2, 3, 1000, 4, 5, 2000));
        box.LevelId = l1.Id;
        m.Ready();

        // Top 3000 and bottom 500 are millimetre offsets from the lowest level; the generic
        // element's 1000 mm base stays above the 500 mm bottom.
        var b = SectionBox(m, new List<Element> { pipe, box }, 3000, 500, out string diag);

        // Bottom: lowest level (1F) + 500 mm; top: the pipe at 5000 mm stands above 1F + 3000 mm.
        // XY: the elements' extents widened by 330 mm.
        AssertBox(b, -Pad, -Pad, 500, 10 + Pad, 5 + Pad, 5000);
        Assert.Contains("最终剖面框 Z", diag);
    }

    [Fact]
    public void SectionBox_LevelFromNamedParameter_ShiftedByProjectBasePoint()
    {
        var m = new Model();
        var l = m.Level("2F", 3000 * Mm);
        BasePoint.GetProjectBasePoint(m.Doc).Pos = new XYZ(0, 0, 1000 * Mm);
        var e = m.Generic("设备", BuiltInCategory.OST_GenericModel, Box(0, 0, 4500, 1, 1, 5000));
        // The level is given only through this ElementId parameter; LevelId is left unset.
        e.AddParameter("参照标高", StorageType.ElementId, l.Id);
        m.Ready();

        // The element spans 4500–5000 mm, inside the 4000–6000 mm band, so no element extent
        // widens Z here.
        var b = SectionBox(m, new List<Element> { e }, 2000, 0, out _);

        // 2F 3000 mm + base point 1000 mm = 4000 mm; offsets 0 / 2000 mm.
        AssertBox(b, -Pad, -Pad, 4000, 1 + Pad, 1 + Pad, 6000);
    }

    [Fact]
    public void SectionBox_NoLevelOrNoBoundingBox_GivesNoBox()
    {
        var m = new Model();
        var noLevel = m.Generic("无标高", BuiltInCategory.OST_GenericModel, Box(0, 0, 0, 1, 1, 1000));
        var noBox = m.Generic("无包围盒", BuiltInCategory.OST_GenericModel, null);
        noBox.LevelId = m.Level("1F", 0).Id;
        m.Ready();

        // An element that has a bounding box but no level yields null, and the diagnostic is
        // expected to say so; the next call covers the reverse case.
        Assert.Null(SectionBox(m, new List<Element> { noLevel }, 6000, 0, out string diag));
        Assert.Contains("所有构件均未找到参照标高", diag);
        Assert.Null(SectionBox(m, new List<Element> { noBox }, 6000, 0, out diag));
        Assert.Contains("无有效包围盒", diag);
    }

    [Fact]
    public void SimpleBB_EnclosesTheElements_XYWidened()
    {
        var m = new Model();
        var a = m.Generic("A", BuiltInCategory.OST_GenericModel, Box(0, 0, 1000, 2, 2, 1500));
        var b = m.Generic("B", BuiltInCategory.OST_GenericModel, Box(5, -1, 3000, 6, 1, 4000));
        var none = m.Generic("C", BuiltInCategory.OST_GenericModel, null);
        m.Ready();

        // C has no bounding box and is skipped. Before padding, X runs 0..6 and Y runs -1..2; Z
        // runs 1000..4000 mm, from A's bottom to B's top.
        AssertBox(SimpleBB(new List<Element> { a, none, b }), -Pad, -1 - Pad, 1000, 6 + Pad, 2 + Pad, 4000);
        // With only boxless elements there is nothing to enclose, so the result is null.
        Assert.Null(SimpleBB(new List<Element> { none }));
    }

    [Fact]
    public void AppSettings_RoundTrip()
    {
        // The settings file is expected beside the assembly; finally deletes it so later runs
        // start without it.
        string file = Path.Combine(Path.GetDirectoryName(typeof(AppSettings).Assembly.Location), "ID生三维_settings.txt");
        try
        {
            AppSettings.TopOffset = "4500"; AppSettings.BottomOffset = "-300";
            AppSettings.Isolate = true; AppSettings.SectionBox = true;
            AppSettings.Save();
            // Resetting the values before Load makes the assertion prove that they were read back
            // from the file.
            AppSettings.TopOffset = "0"; AppSettings.BottomOffset = "0";
            AppSettings.Isolate = false; AppSettings.SectionBox = false;

            AppSettings.Load();

            Assert.True(File.Exists(file));
            Assert.Equal(("4500", "-300", true, true),
                (AppSettings.TopOffset, AppSettings.BottomOffset, AppSettings.Isolate, AppSettings.SectionBox));
        }
        finally { File.Delete(file); }
    }
}
