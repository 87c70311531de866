/*
 * Exercises the ReportConvertPluginPro services on RevitHost models: work-area and exclusion
 * evaluation against filled regions, scope boxes and cropped views, report parsing and conversion,
 * and the per-model settings store. Site, Box and the Pipe and Equip cell builders place elements
 * with known ids, and Report writes a clash table that names them. Convert chains the services in
 * the order described above, and Rows reads the written DATA array back as index and id triples.
 * The static constructor redirects the settings folder before any test runs, so the two settings
 * tests share settings.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using ReportConvertPluginPro.Services;
using Xunit;

// FilterConvertWindow (WPF) cannot open under Mono. Its run (DoConvert) builds a WorkAreaEvaluator from
// the saved work area and an ExclusionEvaluator from the picked regions, then for each report file:
// Parse, IsColumnHost / TryGetLinkDoc per side, EvaluateColumnIds per side, EvaluateExcluded on both
// sides' ids, keeps a row when either end is in the work area and neither end is excluded, sends rows
// whose two ids are both missing to "<name>_异常" and writes the rest with ConvertWithFilter.
// Convert below makes those calls in that order.
public class ReportConvertProTests : IDisposable
{
    // SettingsStore keeps its folder under ApplicationData, read once; point it at a temp folder first.
    private static readonly string AppData = Path.Combine(Path.GetTempPath(), "rcp-appdata");
    /// <summary>
    /// Runs once before the first test. Clearing the folder removes a settings.json left by an
    /// earlier run. Both variables are set so that ApplicationData resolves to this folder
    /// whichever of the two it is read from.
    /// </summary>
    static ReportConvertProTests()
    {
        if (Directory.Exists(AppData)) Directory.Delete(AppData, true);
        Directory.CreateDirectory(AppData);
        Environment.SetEnvironmentVariable("APPDATA", AppData);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
    }

    /// <summary>
    /// Report files and converted pages go here, in a fresh folder for each test instance.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rcp-" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    // ---- model and report ----

    private static IEnumerable<IList<Curve>> Square(double x0, double y0, double x1, double y1)
        => new[] { RevitHost.Model.Polygon(new XYZ(x0, y0, 0), new XYZ(x1, y0, 0), new XYZ(x1, y1, 0), new XYZ(x0, y1, 0)) };

    /// <summary>Work area: filled region (0,0)-(20,20) on plan 1F; an exclusion region as given.</summary>
    private static RevitHost.Model Site(out FilledRegion area, out FilledRegion exclusion, double[] excl = null)
    {
        var m = new RevitHost.Model();
        var plan = m.Plan("1F", m.Level("1F", 0), open: true, active: true);
        area = m.Region(plan, Square(0, 0, 20, 20), "工作区");
        // The default exclusion square (100,100)-(110,110) lies clear of every host element the
        // tests place, so it excludes nothing unless a test passes its own corners.
        excl = excl ?? new double[] { 100, 100, 110, 110 };
        exclusion = m.Region(plan, Square(excl[0], excl[1], excl[2], excl[3]), "排除区");
        return m;
    }

    /// <summary>
    /// A 2 × 2 footprint centred on (x, y) and 2 high, with a location point and a fixed id so that
    /// report rows can name it.
    /// </summary>
    private static Element Box(RevitHost.Model m, int id, double x, double y)
        => m.Generic("设备", BuiltInCategory.OST_GenericModel,
            new BoundingBoxXYZ { Min = new XYZ(x - 1, y - 1, 0), Max = new XYZ(x + 1, y + 1, 2) },
            new LocationPoint { Point = new XYZ(x, y, 0) }, id);

    /// <summary>
    /// Cell text ending in "ID n", the form from which Parse takes the element id.
    /// </summary>
    private static string Pipe(int id) => $"管道 : 管道类型 : 标准 : ID {id}";
    private static string Equip(int id) => $"常规模型 : 设备 : 默认 : ID {id}";

    private string Report(string name, params (string a, string b)[] rows)
    {
        // One th header row, then data rows numbered from 1, with line breaks inside each tr.
        var sb = new StringBuilder("<html><body><table>\n<tr><th>序号</th><th>项目 1</th><th>项目 2</th></tr>\n");
        for (int i = 0; i < rows.Length; i++)
            sb.Append($"<tr>\n<td>{i + 1}</td>\n<td>{rows[i].a}</td>\n<td>{rows[i].b}</td>\n</tr>\n");
        var path = Path.Combine(_dir, name + ".html");
        File.WriteAllText(path, sb.Append("</table></body></html>").ToString(), Encoding.UTF8);
        return path;
    }

    /// <summary>The rows written into a converted page, as "index|idA|idB".</summary>
    private static List<string> Rows(string htmlPath)
    {
        // DATA is assigned on one line of the page. The regex takes each record's first field and
        // its fifth and sixth fields as the two ids; either id may be empty, giving entries such
        // as "2|13|".
        var data = Regex.Match(File.ReadAllText(htmlPath, Encoding.UTF8), @"var DATA = (.*);").Groups[1].Value;
        return Regex.Matches(data, @"\[""(\d+)"",""[^""]*"",""[^""]*"",""[^""]*"",""(\d*)"",""(\d*)""\]")
            .Cast<Match>().Select(x => $"{x.Groups[1].Value}|{x.Groups[2].Value}|{x.Groups[3].Value}").ToList();
    }

    /// <summary>One report file through DoConvert's steps; null when the window would skip the file.</summary>
    private static ConvertResult Convert(Document doc, WorkAreaEvaluator wa, ExclusionEvaluator ex, string file, out int notFoundTotal)
    {
        var conv = new ReportConverter();
        var original = conv.Parse(file);
        // A side that is not the host is resolved to a link from the model name of the first row
        // that has one; without such a row, the lookup gets null.
        bool isA = WorkAreaEvaluator.IsColumnHost(original, isColumnA: true);
        bool isB = WorkAreaEvaluator.IsColumnHost(original, isColumnA: false);
        Document linkA = null, linkB = null; Transform tA = null, tB = null;
        if (!isA) WorkAreaEvaluator.TryGetLinkDoc(doc, original.FirstOrDefault(r => !string.IsNullOrEmpty(r.ModelA))?.ModelA, out linkA, out tA);
        if (!isB) WorkAreaEvaluator.TryGetLinkDoc(doc, original.FirstOrDefault(r => !string.IsNullOrEmpty(r.ModelB))?.ModelB, out linkB, out tB);
        // Comparing a nullable id with > 0 is false for null, so rows without an id add nothing to
        // these sets.
        var idsA = new HashSet<int>(original.Where(r => r.ElementIdA > 0).Select(r => r.ElementIdA.Value));
        var idsB = new HashSet<int>(original.Where(r => r.ElementIdB > 0).Select(r => r.ElementIdB.Value));
        // A host side is evaluated with no link and no transform; missA and missB collect the ids
        // that were not found.
        var goodA = wa.EvaluateColumnIds(idsA, isA ? null : linkA, isA ? null : tA, out var missA);
        var goodB = wa.EvaluateColumnIds(idsB, isB ? null : linkB, isB ? null : tB, out var missB);
        // Exclusion is checked once, on the union of both sides' ids.
        var excluded = ex.EvaluateExcluded(new HashSet<int>(idsA.Union(idsB)), out int notFound);
        // The two counts can cover the same ids, so the larger is taken rather than the sum. In
        // the B3 test, missA {9001, 9003} plus missB {9002} give 3, the asserted total.
        notFoundTotal = Math.Max(missA.Count + missB.Count, notFound);

        var afterWa = new List<CollisionRecord>(); var abnormal = new List<CollisionRecord>();
        foreach (var r in original)
        {
            // A row passes the work area when either end is inside it. Failing that, the row is
            // abnormal only when both of its ids are missing; any other row is dropped.
            if ((r.ElementIdA.HasValue && goodA.Contains(r.ElementIdA.Value)) || (r.ElementIdB.HasValue && goodB.Contains(r.ElementIdB.Value)))
                afterWa.Add(r);
            else if (r.ElementIdA.HasValue && missA.Contains(r.ElementIdA.Value) && r.ElementIdB.HasValue && missB.Contains(r.ElementIdB.Value))
                abnormal.Add(r);
        }
        // Either excluded end removes the row, even when the other end lies inside the work area.
        var final = afterWa.Where(r => !(r.ElementIdA.HasValue && excluded.Contains(r.ElementIdA.Value))
                                    && !(r.ElementIdB.HasValue && excluded.Contains(r.ElementIdB.Value))).ToList();
        // The abnormal page is written before the empty check, so it appears even when no row
        // survives. The B3 test reads it back as B3_异常_已转化.html.
        if (abnormal.Count > 0)
            new ReportConverter().ConvertFromRecords(Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file) + "_异常.html"), abnormal, abnormal.Count);
        if (final.Count == 0) return null;
        // The three counts and notFoundTotal are passed so that the result carries them; the tests
        // read OriginalCount, AfterWorkArea and AfterExclusion.
        return conv.ConvertWithFilter(file, final, ConvertMode.WorkAreaExclusion, original.Count, afterWa.Count, final.Count, notFoundTotal);
    }

    // ---- the job ----

    [Fact]
    public void FilledRegionWorkArea_KeepsOnlyTheClashInside()
    {
        var m = Site(out var area, out var excl);
        // 1001 and 1002 lie inside the 20 × 20 work area; 2001 and 2002, at x 40..60, lie outside
        // it.
        m.Pipe(new XYZ(2, 10, 0), new XYZ(15, 10, 0), id: 1001);
        Box(m, 1002, 5, 10);
        m.Pipe(new XYZ(40, 10, 0), new XYZ(60, 10, 0), id: 2001);
        Box(m, 2002, 50, 10);
        m.Ready();
        var file = Report("B1", (Pipe(1001), Equip(1002)), (Pipe(2001), Equip(2002)));

        var wa = WorkAreaEvaluator.FromFilledRegions(m.Doc, new List<FilledRegion> { area });
        Assert.True(wa.Validate());
        var r = Convert(m.Doc, wa, new ExclusionEvaluator(m.Doc, new List<FilledRegion> { excl }), file, out _);

        Assert.True(r.Success, r.Error);
        // The filtered page gets its own suffix and is written beside the report.
        Assert.Equal(Path.Combine(_dir, "B1_工作区域已过滤转化.html"), r.OutputFile);
        Assert.Equal(new[] { "1|1001|1002" }, Rows(r.OutputFile));
        // Two rows are parsed, one is inside the work area and none is excluded.
        Assert.Equal((2, 1, 1), (r.OriginalCount, r.AfterWorkArea, r.AfterExclusion));
    }

    [Fact]
    public void FilledRegionWithACentredHole_HoldsWhatIsBesideTheHole_NotWhatIsInIt()
    {
        var m = new RevitHost.Model();
        var plan = m.Plan("1F", m.Level("1F", 0), open: true, active: true);
        // Two loops make a ring: the outer square 0..20 and the hole 7..13.
        var ring = m.Region(plan, Square(0, 0, 20, 20).Concat(Square(7, 7, 13, 13)), "回字形");
        Box(m, 1001, 10, 10);   // in the hole
        Box(m, 1002, 3, 10);    // beside it
        m.Ready();
        var ids = new HashSet<int> { 1001, 1002 };

        var wa = WorkAreaEvaluator.FromFilledRegions(m.Doc, new List<FilledRegion> { ring });
        Assert.True(wa.Validate());
        // Box 1001 spans 9..11, inside the hole, and is out; 1002 spans 2..4 on the ring and is
        // in. The exclusion evaluator is expected to read the same region the same way.
        Assert.Equal(new[] { 1002 }, wa.EvaluateColumnIds(ids, null, null, out _));
        Assert.Equal(new[] { 1002 }, new ExclusionEvaluator(m.Doc, new List<FilledRegion> { ring }).EvaluateExcluded(ids, out _));
    }

    [Fact]
    public void FilledRegionWithAnIslandInItsHole_HoldsWhatIsOnTheIsland()
    {
        var m = new RevitHost.Model();
        var plan = m.Plan("1F", m.Level("1F", 0), open: true, active: true);
        // Three nested loops alternate between in and out: 0..30 is filled, 5..25 is a hole and
        // 10..20 is an island that is filled again.
        var ring = m.Region(plan, Square(0, 0, 30, 30).Concat(Square(5, 5, 25, 25)).Concat(Square(10, 10, 20, 20)), "岛");
        Box(m, 1001, 15, 15);   // on the island
        Box(m, 1002, 7, 15);    // in the hole around it
        Box(m, 1003, 2, 15);    // on the outer ring
        m.Ready();
        var ids = new HashSet<int> { 1001, 1002, 1003 };

        var wa = WorkAreaEvaluator.FromFilledRegions(m.Doc, new List<FilledRegion> { ring });
        // 1001 (x 14..16) sits on the island and 1003 (x 1..3) on the outer ring; 1002 (x 6..8)
        // falls in the hole between them.
        Assert.Equal(new[] { 1001, 1003 }, wa.EvaluateColumnIds(ids, null, null, out _).OrderBy(i => i));
        Assert.Equal(new[] { 1001, 1003 }, new ExclusionEvaluator(m.Doc, new List<FilledRegion> { ring }).EvaluateExcluded(ids, out _).OrderBy(i => i));
    }

    [Fact]
    public void ConvertPlain_WritesEveryRowWithItsIds()
    {
        // Row 2 carries a model prefix on A and has no ID on B.
        var file = Report("全部", (Pipe(11), Equip(12)), ("建筑.rvt : 墙 : 基本墙 : 200 : ID 13", "无 ID 的构件"));
        var r = new ReportConverter().ConvertPlain(file);

        Assert.True(r.Success, r.Error);
        Assert.Equal(Path.Combine(_dir, "全部_已转化.html"), r.OutputFile);
        // Plain conversion keeps every row without filtering, and the missing B id stays empty.
        Assert.Equal(new[] { "1|11|12", "2|13|" }, Rows(r.OutputFile));
        var recs = new ReportConverter().Parse(file);
        // MergedId joins both ids with a comma and is expected to be empty when either end has no
        // id.
        Assert.Equal(("建筑.rvt", "墙", "11,12", ""), (recs[1].ModelA, recs[1].CategoryA, recs[0].MergedId, recs[1].MergedId));
    }

    [Fact]
    public void SettingsStore_SavesAndLoadsNamedWorkAreasPerModel()
    {
        var store = new SettingsStore();
        var app = store.Load();
        var a = store.GetOrCreateModel(app, @"D:\项目\A.rvt");
        // A name containing quotes and a backslash must come back unchanged after the round trip.
        a.NamedRegions.Add(new NamedWorkArea { Name = "1F \"东区\"\\", SourceType = WorkAreaSourceType.FilledRegion, FilledRegionIds = new List<int> { 7, 8 } });
        a.NamedRegions.Add(new NamedWorkArea { Name = "范围框", SourceType = WorkAreaSourceType.ScopeBox, ScopeBoxId = 42 });
        a.ActiveRegionName = "范围框";
        // A second model key with only a ViewRange area and no active region, which must load back
        // as null.
        store.GetOrCreateModel(app, "Project1").NamedRegions.Add(new NamedWorkArea { Name = "视图", SourceType = WorkAreaSourceType.ViewRange, ViewId = 5 });
        store.Save(app);

        Assert.True(File.Exists(Path.Combine(AppData, "ReportConvertPro", "settings.json")));
        var back = new SettingsStore().Load();
        Assert.Equal(2, back.Models.Count);
        var ba = back.Models[@"D:\项目\A.rvt"];
        Assert.Equal("范围框", ba.ActiveRegionName);
        Assert.Equal(new[] { "1F \"东区\"\\", "范围框" }, ba.NamedRegions.Select(r => r.Name));
        Assert.Equal(new[] { 7, 8 }, ba.NamedRegions[0].FilledRegionIds);
        // The id field that does not belong to a source type is expected to load as null.
        Assert.Equal((WorkAreaSourceType.ScopeBox, (int?)42, (int?)null), (ba.NamedRegions[1].SourceType, ba.NamedRegions[1].ScopeBoxId, ba.NamedRegions[1].ViewId));
        var bp = back.Models["Project1"];
        Assert.Null(bp.ActiveRegionName);
        Assert.Equal((WorkAreaSourceType.ViewRange, (int?)5), (bp.NamedRegions[0].SourceType, bp.NamedRegions[0].ViewId));
    }

    [Fact]
    public void SettingsStore_KeepsTheWorkAreasOfAModelWhosePathHasAComma()
    {
        var store = new SettingsStore();
        // Using a new AppSettings rather than Load keeps the models saved by the other test out.
        // Exactly these two keys are then expected, in insertion order.
        var app = new AppSettings();
        const string path = @"D:\项目\A,B.rvt";
        var a = store.GetOrCreateModel(app, path);
        a.NamedRegions.Add(new NamedWorkArea { Name = "1F", SourceType = WorkAreaSourceType.ScopeBox, ScopeBoxId = 42 });
        a.ActiveRegionName = "1F";
        store.GetOrCreateModel(app, "Project1").ActiveRegionName = "视图";
        try
        {
            store.Save(app);
            var back = new SettingsStore().Load();
            Assert.Equal(new[] { path, "Project1" }, back.Models.Keys);
            var ba = back.Models[path];
            Assert.Equal(("1F", (int?)42), (ba.NamedRegions.Single().Name, ba.NamedRegions.Single().ScopeBoxId));
            Assert.Equal("1F", ba.ActiveRegionName);
            Assert.Equal("视图", back.Models["Project1"].ActiveRegionName);
        }
        finally { File.Delete(Path.Combine(AppData, "ReportConvertPro", "settings.json")); }
    }

    [Fact]
    public void Exclusion_DropsAClashWithAnEndWhollyInside_KeepsOneCrossingIt()
    {
        // The exclusion square (0,0)-(8,20) lies inside the work area.
        var m = Site(out var area, out var excl, new double[] { 0, 0, 8, 20 });
        m.Pipe(new XYZ(2, 5, 0), new XYZ(6, 5, 0), id: 1001);   // wholly in the exclusion region
        Box(m, 1002, 12, 5);
        m.Pipe(new XYZ(4, 12, 0), new XYZ(14, 12, 0), id: 1003); // crosses its edge at x = 8
        Box(m, 1004, 12, 12);
        m.Ready();
        var file = Report("B2", (Pipe(1001), Equip(1002)), (Pipe(1003), Equip(1004)));

        var ex = new ExclusionEvaluator(m.Doc, new List<FilledRegion> { excl });
        var r = Convert(m.Doc, WorkAreaEvaluator.FromFilledRegions(m.Doc, new List<FilledRegion> { area }), ex, file, out _);

        // 1001 lies wholly in the exclusion square, so row 1 goes; 1003 reaches past x = 8, so row
        // 2 stays. Both rows passed the work area, giving the counts 2, 2, 1.
        Assert.Equal(new[] { "2|1003|1004" }, Rows(r.OutputFile));
        Assert.Equal((2, 2, 1), (r.OriginalCount, r.AfterWorkArea, r.AfterExclusion));
    }

    [Fact]
    public void IdsMissingFromTheModel_BothEndsGoToTheAbnormalReport_OneEndStillKeepsTheRow()
    {
        var m = Site(out var area, out var excl);
        m.Pipe(new XYZ(2, 10, 0), new XYZ(15, 10, 0), id: 1001);
        Box(m, 1002, 5, 10);
        m.Ready();
        // Row 2 names two ids that are absent from the model. Row 3 names one absent id beside
        // 1002, which lies inside the work area.
        var file = Report("B3", (Pipe(1001), Equip(1002)), (Pipe(9001), Equip(9002)), (Pipe(9003), Equip(1002)));

        var r = Convert(m.Doc, WorkAreaEvaluator.FromFilledRegions(m.Doc, new List<FilledRegion> { area }),
            new ExclusionEvaluator(m.Doc, new List<FilledRegion> { excl }), file, out int notFound);

        Assert.Equal(new[] { "1|1001|1002", "3|9003|1002" }, Rows(r.OutputFile));
        // The abnormal rows are written to a separate converted file next to the report.
        Assert.Equal(new[] { "2|9001|9002" }, Rows(Path.Combine(_dir, "B3_异常_已转化.html")));
        Assert.Equal(3, notFound);
    }

    [Fact]
    public void LinkedModelSide_IsLookedUpInTheLinkAndMovedByItsTransform()
    {
        // A second model that the host links to; its boxes are placed in its own coordinates.
        var link = new RevitHost.Model("结构");
        Box(link, 5001, 105, 10);  // at (10,10) in the host
        Box(link, 5002, 10, 10);   // at (-85,10) in the host
        var m = Site(out var area, out var excl);
        m.Pipe(new XYZ(40, 10, 0), new XYZ(60, 10, 0), id: 1001);
        m.Pipe(new XYZ(40, 12, 0), new XYZ(60, 12, 0), id: 1002);
        // Translating by -95 in X moves 5001 from x 105 to 10, inside the 0..20 area, and moves
        // 5002 from x 10 to -85, outside it.
        var li = m.Doc.Add(new RevitLinkInstance { Linked = link.Doc, Total = Transform.CreateTranslation(new XYZ(-95, 0, 0)) });
        // The name begins with the same file name as the model prefix of the B cells.
        li.SetNameQuiet("结构.rvt : 1 : 位置 <未命名>");
        m.Ready();
        string Col(int id) => $"结构.rvt : 结构柱 : 混凝土柱 : 600x600 : ID {id}";
        var file = Report("B4", (Pipe(1001), Col(5001)), (Pipe(1002), Col(5002)));

        var r = Convert(m.Doc, WorkAreaEvaluator.FromFilledRegions(m.Doc, new List<FilledRegion> { area }),
            new ExclusionEvaluator(m.Doc, new List<FilledRegion> { excl }), file, out _);

        // Both host pipes lie at x 40..60, outside the area, so only the link side can keep a row.
        Assert.Equal(new[] { "1|1001|5001" }, Rows(r.OutputFile));
    }

    [Fact]
    public void ScopeBoxAndCroppedView_BoundTheWorkArea_UncroppedViewIsInvalid()
    {
        var m = Site(out _, out _);
        // Extents of 20, 20 and 30 - (-10) = 40 give the expected description X:20 × Y:20 × Z:40.
        var sb = m.Generic("SB-东", BuiltInCategory.OST_VolumeOfInterest,
            new BoundingBoxXYZ { Min = new XYZ(0, 0, -10), Max = new XYZ(20, 20, 30) });
        m.Pipe(new XYZ(2, 10, 0), new XYZ(15, 10, 0), id: 1001);
        m.Pipe(new XYZ(40, 10, 0), new XYZ(60, 10, 0), id: 2001);
        var cropped = m.Plan("2F", m.Level("2F", 10));
        cropped.CropBoxActive = true;
        // The crop spans x 35..45: pipe 2001 (x 40..60) reaches into it, while pipe 1001 (x 2..15)
        // does not.
        cropped.CropBox = new BoundingBoxXYZ { Min = new XYZ(35, 0, 0), Max = new XYZ(45, 20, 0) };
        var uncropped = m.Plan("3F", m.Level("3F", 20));
        m.Ready();
        var ids = new HashSet<int> { 1001, 2001 };

        var items = ScopeBoxSelector.GetAll(m.Doc);
        Assert.Equal(new[] { (sb.Id.IntegerValue, "SB-东", "X:20 × Y:20 × Z:40") }, items.Select(i => (i.ElementId, i.Name, i.Description)));
        Assert.Same(sb, ScopeBoxSelector.GetById(m.Doc, items[0].ElementId));
        // The id of an element that is not a scope box is expected to give null.
        Assert.Null(ScopeBoxSelector.GetById(m.Doc, 1001));
        Assert.Equal(new[] { 1001 }, WorkAreaEvaluator.FromScopeBox(m.Doc, sb).EvaluateColumnIds(ids, null, null, out _));
        Assert.Equal(new[] { 2001 }, WorkAreaEvaluator.FromViewRange(m.Doc, cropped).EvaluateColumnIds(ids, null, null, out _));
        // A plan without an active crop box gives an invalid work area.
        Assert.False(WorkAreaEvaluator.FromViewRange(m.Doc, uncropped).Validate());
    }
}
