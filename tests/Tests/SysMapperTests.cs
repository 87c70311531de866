/*
 * Tests SysMapper's export and import steps on host models. Export builds connector and segment
 * records as ExportRunner.Run does, and RoundTrip passes them, or raw XML, through XmlSerializer
 * and a temporary file. A receiving model with the same geometry but no systems is grouped into
 * networks, matched against the segment index and fixed into system types found by Uid or by name.
 * Other tests load the older file format that has only connector records and match by connector
 * position through ImportRunner's private MatchAnyConnector, reject ambiguous segment matches,
 * check where network grouping stops, and check FindSystemType's fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using RevitHost;
using SysMapper;
using Xunit;

public class SysMapperTests
{
    /// <summary>
    /// Model.Mm is one millimetre in model length units, so 3 * Mm is a 3 mm offset.
    /// </summary>
    const double Mm = Model.Mm;

    // ---- the model both sides share: a water run through an elbow, a supply duct between two dampers ----
    static (Model m, Pipe p1, Pipe p2, Duct d) Build(bool withSystems)
    {
        var m = new Model();
        m.Level("1F", 0);
        var water = m.SystemType("给水", piping: true);
        var air = m.SystemType("送风", piping: false);
        // Passing null for the system keeps the same geometry with no system, as the receiving
        // model needs.
        var p1 = m.Pipe(new XYZ(0, 0, 0), new XYZ(9.5, 0, 0), withSystems ? water : null);
        // The elbow turns p1's run along X at x=9.5 into p2's run along Y from y=0.5.
        m.Fitting(BuiltInCategory.OST_PipeFitting, new XYZ(10, 0, 0), new[] { new XYZ(9.5, 0, 0), new XYZ(10, 0.5, 0) });
        var p2 = m.Pipe(new XYZ(10, 0.5, 0), new XYZ(10, 10, 0), withSystems ? water : null);
        // Duct accessories stand at both ends of d, so the duct has no free end.
        m.Fitting(BuiltInCategory.OST_DuctAccessory, new XYZ(-0.5, 5, 3), new[] { new XYZ(-1, 5, 3), new XYZ(0, 5, 3) });
        var d = m.Duct(new XYZ(0, 5, 3), new XYZ(10, 5, 3), withSystems ? air : null);
        m.Fitting(BuiltInCategory.OST_DuctAccessory, new XYZ(10.5, 5, 3), new[] { new XYZ(10, 5, 3), new XYZ(11, 5, 3) });
        m.Ready();
        return (m, p1, p2, d);
    }

    /// <summary>
    /// Only instances are listed, with types filtered out.
    /// </summary>
    static List<Element> Curves(Document doc) => new FilteredElementCollector(doc)
        .WherePasses(new LogicalOrFilter(new ElementClassFilter(typeof(Duct)), new ElementClassFilter(typeof(Pipe))))
        .WhereElementIsNotElementType().ToList();

    static string SystemTypeName(Document doc, Element e)
    {
        var sys = SmMEPHelper.GetMEPSystem(e);
        // Returns null for an element without a system, otherwise the name of its system's type.
        return sys == null ? null : doc.GetElement(sys.GetTypeId()).Name;
    }

    // The records as ExportRunner.Run builds them (its guard and save dialogs are WPF).
    static SmExportData Export(Document doc)
    {
        var conns = new List<SmConnectorRecord>();
        var segs = new List<SmSegmentRecord>();
        foreach (var elem in Curves(doc))
        {
            // Elements are skipped if they have no system, no connectors, or a type parameter that
            // holds no valid ElementId.
            if (SmMEPHelper.GetMEPSystem(elem) == null) continue;
            var connectors = SmMEPHelper.GetConnectors(elem);
            if (connectors.Count == 0) continue;
            var p = SmMEPHelper.FindSysTypeParam(elem);
            Element sysType = null;
            if (p != null && p.StorageType == StorageType.ElementId && p.AsElementId() != ElementId.InvalidElementId)
                sysType = doc.GetElement(p.AsElementId());
            if (sysType == null) continue;
            string category = (elem is Pipe) ? "Pipe" : "Duct";
            // One record per connector: three curves with two each give the six checked below.
            foreach (Connector c in connectors)
                conns.Add(new SmConnectorRecord { X = c.Origin.X, Y = c.Origin.Y, Z = c.Origin.Z, SystemName = sysType.Name, SystemUid = sysType.UniqueId, Category = category });
            Curve curve = (elem.Location as LocationCurve)?.Curve;
            if (curve == null) continue;
            XYZ a = curve.GetEndPoint(0), b = curve.GetEndPoint(1);
            // One segment per curve from its two endpoints, giving three.
            segs.Add(new SmSegmentRecord { X1 = a.X, Y1 = a.Y, Z1 = a.Z, X2 = b.X, Y2 = b.Y, Z2 = b.Z, SystemName = sysType.Name, SystemUid = sysType.UniqueId, Category = category });
        }
        return new SmExportData { SourceFile = "(未保存)", Connectors = conns, Segments = segs };
    }

    static SmExportData RoundTrip(SmExportData data = null, string xml = null)
    {
        // A unique temporary path, deleted in finally even if serialization or reading throws.
        string path = Path.Combine(Path.GetTempPath(), "sm-" + Guid.NewGuid().ToString("N") + ".sysmap");
        try
        {
            var xs = new XmlSerializer(typeof(SmExportData));
            // When raw XML is given it is written as is, so a file in another format can be
            // loaded.
            if (xml != null) File.WriteAllText(path, xml, Encoding.UTF8);
            else using (var sw = new StreamWriter(path, false, Encoding.UTF8)) xs.Serialize(sw, data);
            using (var sr = new StreamReader(path, Encoding.UTF8))
                return (SmExportData)xs.Deserialize(sr);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ExportedFile_MatchesAndFixesGrayCopy_IntoSystemTypesOfTheSameName()
    {
        var src = Build(withSystems: true);
        // Checking the round-tripped data tests what a reader of the saved file would get.
        var data = RoundTrip(Export(src.m.Doc));
        Assert.Equal(6, data.Connectors.Count);
        Assert.Equal(3, data.Segments.Count);

        // the receiving model: same geometry, no systems, its own system types (other Uids)
        var dst = Build(withSystems: false);
        var doc = dst.m.Doc;
        var index = SmSegmentMatcher.BuildIndex(data.Segments);
        // Only members still without a system are grouped: the pipe run through the elbow and the
        // duct, giving two networks.
        var groups = SmNetworkGrouper.GroupNetworks(doc, Curves(doc).Where(e => SmMEPHelper.GetMEPSystem(e) == null).ToList());
        Assert.Equal(2, groups.Count);
        foreach (var net in groups)
        {
            // as ImportRunner's second-level match: the first member that matches becomes the representative
            SmSegmentMatcher.Hit hit = null;
            // hit is assigned inside the predicate, so when First stops it holds the match of the
            // chosen member; First throws if no member matches.
            Element rep = net.First(e => (hit = SmSegmentMatcher.Match(e, doc, index, out _)) != null);
            // The receiving model's types have other Uids, so the type is found by name.
            var type = SmMEPHelper.FindSystemType(doc, hit.Segment.SystemUid, hit.Segment.SystemName);
            Assert.NotNull(type);
            // One fix per network must reach the rest: both pipes end up in the same system below.
            string result = SmFixerCore.FixOneElement(doc, rep, new SmSysInfo { Id = type.Id, Uid = type.UniqueId, Name = type.Name });
            Assert.True(SmMEPHelper.GetMEPSystem(rep) != null, result);
        }

        Assert.Equal("给水", SystemTypeName(doc, dst.p1));
        Assert.Equal("给水", SystemTypeName(doc, dst.p2));
        // the duct is joined at both ends: fixed through break, stub and restore
        Assert.Equal("送风", SystemTypeName(doc, dst.d));
        // After break, stub and restore, the duct still ends at (10,5,3).
        Assert.True(((LocationCurve)dst.d.Location).Curve.GetEndPoint(1).DistanceTo(new XYZ(10, 5, 3)) < 1e-6);
        // Each duct connector has exactly one partner, owned by a family instance, so both ends
        // are joined again.
        Assert.All(SmMEPHelper.GetConnectors(dst.d), c => Assert.IsType<FamilyInstance>(Assert.Single(c.AllRefs.Cast<Connector>()).Owner));
        // Three curves remain, so no temporary stub is left behind.
        Assert.Equal(3, Curves(doc).Count);
        Assert.All(Curves(doc), e => Assert.NotNull(SmMEPHelper.GetMEPSystem(e)));
    }

    [Fact]
    public void OldFormatWithoutSegments_LoadsAndMatchesByConnectorPosition()
    {
        // This XML has no Segments element; it still loads, with Segments empty.
        var data = RoundTrip(xml:
            "<?xml version=\"1.0\" encoding=\"utf-8\"?><SysMapperData><Version>1.0</Version><ToleranceMm>5</ToleranceMm>" +
            "<Connectors><Record X=\"1\" Y=\"2\" Z=\"0\" SystemName=\"给水\" Category=\"Pipe\"><SystemUid>u-1</SystemUid></Record></Connectors>" +
            "</SysMapperData>");
        Assert.Equal("u-1", Assert.Single(data.Connectors).SystemUid);
        Assert.Equal("给水", data.Connectors[0].SystemName);
        Assert.Empty(data.Segments);

        var m = new Model();
        // near starts 3 mm off in X and -3 mm in Y from the record at (1,2,0), about 4.24 mm away,
        // while off starts 6 mm away, outside the 5 mm tolerance.
        var near = m.Pipe(new XYZ(1 + 3 * Mm, 2 - 3 * Mm, 0), new XYZ(5, 2, 0));
        var off = m.Pipe(new XYZ(1 + 6 * Mm, 2, 0), new XYZ(-5, 2, 0));
        m.Ready();
        // With no segments the index holds nothing, so segment matching fails and the why text
        // says so.
        Assert.Null(SmSegmentMatcher.Match(near, m.Doc, SmSegmentMatcher.BuildIndex(data.Segments), out var why));
        Assert.Equal("邻域内无骨架段", why);

        // the spatial index and tolerance as ImportRunner.Run builds them
        double tolFeet = data.ToleranceMm / 304.8, cellFeet = 100.0 / 304.8;
        var spatial = new Dictionary<(int, int, int), List<SmConnectorRecord>>();
        foreach (var cr in data.Connectors)
        {
            // Each record goes into the cell given by flooring each coordinate over the cell size:
            // (1,2,0) gives (3,6,0), since 1/0.328 is about 3.05 and 2/0.328 about 6.10.
            var cell = ((int)Math.Floor(cr.X / cellFeet), (int)Math.Floor(cr.Y / cellFeet), (int)Math.Floor(cr.Z / cellFeet));
            if (!spatial.TryGetValue(cell, out var l)) spatial[cell] = l = new List<SmConnectorRecord>();
            l.Add(cr);
        }
        // The method is private and found by name through reflection, so renaming it or changing
        // its parameters fails only when the test runs.
        var match = typeof(ImportRunner).GetMethod("MatchAnyConnector", BindingFlags.NonPublic | BindingFlags.Static);
        Func<Element, SmConnectorRecord> byPosition = e =>
            (SmConnectorRecord)match.Invoke(null, new object[] { SmMEPHelper.GetConnectors(e), spatial, cellFeet, tolFeet });
        // The null-conditional turns a missed match into null rather than an exception.
        Assert.Equal("u-1", byPosition(near)?.SystemUid);
        Assert.Null(byPosition(off));
    }

    [Fact]
    public void SegmentMatch_TwoSystemsWithinTwoMillimetres_IsRejectedAsAmbiguous()
    {
        // Builds a 10 ft pipe segment along X at a Y offset given in millimetres.
        Func<double, string, string, SmSegmentRecord> seg = (yMm, name, uid) => new SmSegmentRecord
        { X1 = 0, Y1 = yMm * Mm, X2 = 10, Y2 = yMm * Mm, SystemName = name, SystemUid = uid, Category = "Pipe" };
        var m = new Model();
        // The gray pipe lies 1 mm off the X axis.
        var gray = m.Pipe(new XYZ(1, 1 * Mm, 0), new XYZ(9, 1 * Mm, 0));
        m.Ready();

        // Offsets from gray are 1 mm and 2 mm, two systems 1 mm apart, so neither wins.
        var ambiguous = SmSegmentMatcher.BuildIndex(new List<SmSegmentRecord> { seg(0, "给水", "a"), seg(3, "中水", "b") });
        Assert.Null(SmSegmentMatcher.Match(gray, m.Doc, ambiguous, out var note));
        Assert.Contains("歧义", note);
        // the two nearest are pieces of one system, a third system lies within 2 mm of them
        var pieces = SmSegmentMatcher.BuildIndex(new List<SmSegmentRecord> { seg(0, "给水", "a"), seg(1.5, "给水", "a"), seg(2.5, "中水", "b") });
        // The two nearest pieces, at 1 mm and 0.5 mm, belong to one system, but the other system
        // at 1.5 mm still makes it ambiguous.
        Assert.Null(SmSegmentMatcher.Match(gray, m.Doc, pieces, out note));
        Assert.Contains("歧义", note);

        // a clear winner (offsets 1 mm vs 4 mm), and two pieces of one system, both match
        var clear = SmSegmentMatcher.BuildIndex(new List<SmSegmentRecord> { seg(5, "中水", "b"), seg(0, "给水", "a") });
        // Offsets 1 mm and 4 mm are far enough apart for the nearer system to win.
        Assert.Equal("给水", SmSegmentMatcher.Match(gray, m.Doc, clear, out _).Segment.SystemName);
        var same = SmSegmentMatcher.BuildIndex(new List<SmSegmentRecord> { seg(3, "给水", "a"), seg(0, "给水", "a") });
        // Two pieces of one system at 1 mm and 2 mm agree, so the match succeeds.
        Assert.Equal("a", SmSegmentMatcher.Match(gray, m.Doc, same, out _).Segment.SystemUid);
    }

    [Fact]
    public void NetworkGrouper_PassesThroughFittings_StopsAtElementsWithASystem()
    {
        var m = new Model();
        var water = m.SystemType("给水", piping: true);
        var a = m.Pipe(new XYZ(0, 0, 0), new XYZ(5, 0, 0));
        // An accessory joins a to b, so grouping passes through it.
        m.Fitting(BuiltInCategory.OST_PipeAccessory, new XYZ(5.25, 0, 0), new[] { new XYZ(5, 0, 0), new XYZ(5.5, 0, 0) });
        var b = m.Pipe(new XYZ(5.5, 0, 0), new XYZ(10, 0, 0));
        // This pipe already has a system, so grouping stops there and c forms its own network.
        m.Pipe(new XYZ(10, 0, 0), new XYZ(15, 0, 0), water);
        var c = m.Pipe(new XYZ(15, 0, 0), new XYZ(20, 0, 0));
        m.Ready();

        var groups = SmNetworkGrouper.GroupNetworks(m.Doc, new List<Element> { a, b, c });
        // The expected strings compare both group order and member order.
        Assert.Equal(new[] { "[" + a.Id + "," + b.Id + "]", "[" + c.Id + "]" },
            groups.Select(g => "[" + string.Join(",", g.Select(e => e.Id)) + "]"));
    }

    [Fact]
    public void FindSystemType_FallsBackFromUidToUniqueName()
    {
        var m = new Model();
        var water = m.SystemType("给水", piping: true);
        m.SystemType("排水", piping: true);
        // The same name on a piping and a duct system type makes the name not unique.
        m.SystemType("排水", piping: false);
        m.Ready();

        // A Uid match wins even though the given name matches no type.
        Assert.Same(water, SmMEPHelper.FindSystemType(m.Doc, water.UniqueId, "其他"));
        Assert.Same(water, SmMEPHelper.FindSystemType(m.Doc, "uid-from-another-model", "给水"));
        Assert.Same(water, SmMEPHelper.FindSystemType(m.Doc, null, "给水"));
        // a name held by a duct and a piping system type, or by none, finds nothing
        Assert.Null(SmMEPHelper.FindSystemType(m.Doc, "uid-from-another-model", "排水"));
        Assert.Null(SmMEPHelper.FindSystemType(m.Doc, "uid-from-another-model", "雨水"));
    }
}
