/*
 * Tests the Straighten command on a pipe run that climbs 3 ft through two elbows. Picking the
 * lower pipe next to an elbow should delete the offset, drop the far run onto the picked pipe's
 * line and extend the picked pipe until it joins it. A pick mid-segment, a rise without a second
 * elbow and a pinned element beyond the offset are refused, and Refused checks that each leaves
 * the model unchanged. Offset builds the shared layout and returns the model before Ready so a
 * test can still change it.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using MEPStraighten;
using RevitHost;
using Xunit;

public class StraightenTests
{
    // A run along X at z=0 (a), up through an offset of 3 ft (elbow e1, middle pipe, elbow e2),
    // on along X at z=3 (b), and on in line (c).
    private static Model Offset(out Pipe a, out Pipe mid, out Pipe b, out Pipe c, out FamilyInstance e1, out FamilyInstance e2)
    {
        var m = new Model();
        var l = m.Level("1F", 0);
        m.Plan("1F", l, open: true, active: true);
        var sys = m.SystemType("给水", piping: true);
        // a runs from x=0 to 9.5; e1 turns upward from its end at (9.5,0,0) to (10,0,0.5).
        a = m.Pipe(new XYZ(0, 0, 0), new XYZ(9.5, 0, 0), sys);
        e1 = m.Fitting(BuiltInCategory.OST_PipeFitting, new XYZ(10, 0, 0), new[] { new XYZ(9.5, 0, 0), new XYZ(10, 0, 0.5) });
        // mid rises from z=0.5 to 2.5, and e2 turns it back along X to (10.5,0,3).
        mid = m.Pipe(new XYZ(10, 0, 0.5), new XYZ(10, 0, 2.5), sys);
        e2 = m.Fitting(BuiltInCategory.OST_PipeFitting, new XYZ(10, 0, 3), new[] { new XYZ(10, 0, 2.5), new XYZ(10.5, 0, 3) });
        b = m.Pipe(new XYZ(10.5, 0, 3), new XYZ(20, 0, 3), sys);
        // c continues b in line from x=20 to 30, so it is the far segment beyond the offset.
        c = m.Pipe(new XYZ(20, 0, 3), new XYZ(30, 0, 3), sys);
        return m;
    }

    /// <summary>
    /// The cast throws for an element that is not curve-based, so only pipes are passed here.
    /// </summary>
    private static XYZ End(Element e, int i) => ((LocationCurve)e.Location).Curve.GetEndPoint(i);

    [Fact]
    public void PickNearAnElbowStraightensTheOffsetIntoOneRun()
    {
        // Ready returns the model, so it chains after Offset.
        var m = Offset(out var a, out var mid, out var b, out var c, out var e1, out var e2).Ready();
        // The pick point lies on a, 0.5 ft short of its end at e1, which counts as near the elbow.
        m.Pick((a, new XYZ(9, 0, 0)));

        Assert.Equal(Result.Succeeded, m.Run(new Straighten(), out _));

        // Both elbows, the riser and b are deleted.
        foreach (var gone in new Element[] { e1, e2, mid, b })
            Assert.Null(m.Doc.GetElement(gone.Id));
        // the far segment is moved down onto the anchor's line, the anchor reaches it and is joined to it
        Assert.True(End(c, 0).IsAlmostEqualTo(new XYZ(20, 0, 0)) && End(c, 1).IsAlmostEqualTo(new XYZ(30, 0, 0)));
        // a now runs from 0 to 20, having grown 10.5 ft from 9.5 to reach c.
        Assert.True(End(a, 0).IsAlmostEqualTo(XYZ.Zero) && End(a, 1).IsAlmostEqualTo(new XYZ(20, 0, 0)));
        // Single requires exactly one connector of a at the joint, and its AllRefs one partner,
        // owned by c.
        var joint = a.ConnectorManager.Connectors.Cast<Connector>().Single(x => x.Origin.IsAlmostEqualTo(new XYZ(20, 0, 0)));
        Assert.Equal(c.Id, joint.AllRefs.Cast<Connector>().Single().Owner.Id);
    }

    [Fact]
    public void ACouplingBeyondTheFarSegmentIsDeletedAndTheAnchorReachesTheNextPipe()
    {
        // As Offset, but b ends at a coupling (20..20.5) and c starts at its far side.
        var m = new Model();
        m.Plan("1F", m.Level("1F", 0), open: true, active: true);
        var sys = m.SystemType("给水", piping: true);
        var a = m.Pipe(new XYZ(0, 0, 0), new XYZ(9.5, 0, 0), sys);
        m.Fitting(BuiltInCategory.OST_PipeFitting, new XYZ(10, 0, 0), new[] { new XYZ(9.5, 0, 0), new XYZ(10, 0, 0.5) });
        m.Pipe(new XYZ(10, 0, 0.5), new XYZ(10, 0, 2.5), sys);
        m.Fitting(BuiltInCategory.OST_PipeFitting, new XYZ(10, 0, 3), new[] { new XYZ(10, 0, 2.5), new XYZ(10.5, 0, 3) });
        m.Pipe(new XYZ(10.5, 0, 3), new XYZ(20, 0, 3), sys);
        // The coupling's two connectors sit at x=20 and x=20.5, joining b's end to c's start.
        var coupling = m.Fitting(BuiltInCategory.OST_PipeFitting, new XYZ(20.25, 0, 3), new[] { new XYZ(20, 0, 3), new XYZ(20.5, 0, 3) });
        var c = m.Pipe(new XYZ(20.5, 0, 3), new XYZ(30, 0, 3), sys);
        m.Ready();
        m.Pick((a, new XYZ(9, 0, 0)));

        Assert.Equal(Result.Succeeded, m.Run(new Straighten(), out _));

        Assert.Null(m.Doc.GetElement(coupling.Id));
        // c dropped by 3 ft, so its start moved from (20.5,0,3) to (20.5,0,0).
        Assert.True(End(c, 0).IsAlmostEqualTo(new XYZ(20.5, 0, 0)));
        // no gap: the anchor reaches c and is joined to it
        Assert.True(End(a, 1).IsAlmostEqualTo(new XYZ(20.5, 0, 0)));
        // The joint is at 20.5, so the anchor spans the gap the deleted coupling left.
        var joint = a.ConnectorManager.Connectors.Cast<Connector>().Single(x => x.Origin.IsAlmostEqualTo(new XYZ(20.5, 0, 0)));
        Assert.Equal(c.Id, joint.AllRefs.Cast<Connector>().Single().Owner.Id);
    }

    // Each refusal shows its reason and ends Cancelled with the model as it was.
    private static void Refused(Model m, string reason)
    {
        // The snapshot is taken before the run, so equality afterward shows a refusal changed
        // nothing.
        var before = m.Snapshot();
        Assert.Equal(Result.Cancelled, m.Run(new Straighten(), out _));
        // m.Dialogs holds the text of each dialog shown during the run.
        Assert.Contains(m.Dialogs, d => d.Contains(reason));
        Assert.Equal(before, m.Snapshot());
    }

    [Fact]
    public void PickInTheMiddleOfASegmentIsRefused()
    {
        var m = Offset(out var a, out _, out _, out _, out _, out _).Ready();
        // x=4.9 is near the middle of the 9.5 ft pipe, and the 0.3 ft off its axis shows the pick
        // need not lie exactly on it.
        m.Pick((a, new XYZ(4.9, 0.3, 0)));
        Refused(m, "正中间");
    }

    [Fact]
    public void ARunWithoutAPartnerElbowIsRefused()
    {
        var m = new Model();
        var sys = m.SystemType("给水", piping: true);
        var a = m.Pipe(new XYZ(0, 0, 0), new XYZ(9.5, 0, 0), sys);
        m.Fitting(BuiltInCategory.OST_PipeFitting, new XYZ(10, 0, 0), new[] { new XYZ(9.5, 0, 0), new XYZ(10, 0, 0.5) });
        // The riser climbs to z=5 and ends with no second elbow, so no offset shape is found.
        m.Pipe(new XYZ(10, 0, 0.5), new XYZ(10, 0, 5), sys);
        m.Ready();
        m.Pick((a, new XYZ(9, 0, 0)));
        Refused(m, "未检测到翻弯结构");
    }

    [Fact]
    public void APinnedElementOnTheFarSideIsRefused()
    {
        var m = Offset(out var a, out _, out _, out var c, out _, out _);
        // c lies beyond the far elbow; it is pinned before Ready.
        c.Pinned = true;
        m.Ready();
        m.Pick((a, new XYZ(9, 0, 0)));
        Refused(m, "Pinned");
    }
}
