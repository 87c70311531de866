// Stand-in for the host API (MEP: connectors, pipes, ducts, cable trays, fittings, systems): only the members the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Connectors, pipes, ducts, cable trays and systems held as plain in-memory objects. Joins are
    /// mutual reference lists between connectors, and element edits are passed to Document.Change
    /// together with an undo action. On delete, an element's joins are detached and saved so that
    /// re-adding it restores them. Each system type maps to one shared system, which is simpler
    /// than Revit's network-based systems.
    /// </summary>
    public enum Domain { DomainHvac = 1, DomainPiping = 3, DomainCableTrayConduit = 4 }
    public enum ConnectorType { Logical = 8, AnyEnd = 129 }
    public enum ConnectorProfileType { Round = 0, Rectangular = 1 }

    public partial class Connector
    {
        internal readonly List<Connector> Refs = new List<Connector>();
        internal XYZ Dir;
        internal Connector(Element owner, XYZ origin, XYZ dir, Domain domain)
        { Owner = owner; Origin = origin; Dir = dir.Normalize(); Domain = domain; }
        public Element Owner { get; }
        public XYZ Origin { get; internal set; }
        public Domain Domain { get; }
        /// <summary>
        /// Every connector reports AnyEnd here, whereas Revit gives each connector its own kind,
        /// such as End or Curve.
        /// </summary>
        public ConnectorType ConnectorType => ConnectorType.AnyEnd;
        public Transform CoordinateSystem
        {
            get
            {
                var z = Dir;
                var x = Math.Abs(z.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(z).Normalize();
                return new Transform(Origin, x, z.CrossProduct(x), z);
            }
        }
        public bool IsConnected => Refs.Count > 0;
        public ConnectorSet AllRefs { get { var s = new ConnectorSet(); s.Items.AddRange(Refs); return s; } }

        /// <summary>Joins two end connectors that stand at the same point.</summary>
        public void ConnectTo(Connector other)
        {
            if (other == null || other == this || Refs.Contains(other)) return;
            if (Origin.DistanceTo(other.Origin) > 0.01)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors are not at the same position.");
            Owner.Doc.Change(Owner, () => { Join(this, other); return () => Split(this, other); });
        }
        internal static void Join(Connector a, Connector b) { if (!a.Refs.Contains(b)) a.Refs.Add(b); if (!b.Refs.Contains(a)) b.Refs.Add(a); }
        internal static void Split(Connector a, Connector b) { a.Refs.Remove(b); b.Refs.Remove(a); }
    }

    public partial class ConnectorSet : IEnumerable
    {
        internal readonly List<Connector> Items = new List<Connector>();
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public partial class ConnectorManager
    {
        internal readonly List<Connector> List = new List<Connector>();
        internal ConnectorManager(Element owner) { }
        public ConnectorSet Connectors { get { var s = new ConnectorSet(); s.Items.AddRange(List); return s; } }
    }

    /// <summary>Joins kept across a delete, so that an undo brings them back.</summary>
    internal static class Joins
    {
        internal static List<(Connector, Connector)> Detach(IEnumerable<Connector> cs)
        {
            var saved = new List<(Connector, Connector)>();
            foreach (var c in cs)
                foreach (var r in c.Refs.ToList()) { saved.Add((c, r)); Connector.Split(c, r); }
            return saved;
        }
        internal static void Restore(List<(Connector, Connector)> saved)
        {
            if (saved == null) return;
            foreach (var (a, b) in saved) Connector.Join(a, b);
        }
    }

    public partial class MEPModel
    {
        internal MEPModel(ConnectorManager cm) { ConnectorManager = cm; }
        public ConnectorManager ConnectorManager { get; }
    }

    /// <summary>A fitting or accessory (elbow, tee, ...): a point-placed instance with connectors.</summary>
    public partial class FamilyInstance : Element
    {
        private List<(Connector, Connector)> _joins;
        internal FamilyInstance() { }
        public MEPModel MEPModel { get; internal set; }
        internal override void OnAdded() { Joins.Restore(_joins); _joins = null; }
        internal override void OnDeleted() { if (MEPModel != null) _joins = Joins.Detach(MEPModel.ConnectorManager.List); }
    }

    public partial class MEPCurveType : ElementType
    {
        internal MEPCurveType() { }
        public ConnectorProfileType Shape { get; internal set; } = ConnectorProfileType.Round;
    }

    public partial class MEPSystemType : ElementType { internal MEPSystemType() { } }

    /// <summary>A system of pipes or ducts; its type is the system type they are assigned to.</summary>
    public partial class MEPSystem : Element
    {
        internal MEPSystem() { }
    }

    public abstract partial class MEPCurve : Element
    {
        private List<(Connector, Connector)> _joins;
        internal MEPCurve() { ConnectorManager = new ConnectorManager(this); }
        public ConnectorManager ConnectorManager { get; }
        internal abstract Domain CurveDomain { get; }
        internal abstract BuiltInParameter SystemTypeParameter { get; }
        internal ElementId SystemTypeId => SystemTypeParameter == BuiltInParameter.INVALID ? ElementId.InvalidElementId : get_Parameter(SystemTypeParameter)?.AsElementId() ?? ElementId.InvalidElementId;
        /// <summary>
        /// The system is found by system type alone, so every curve with the same system type
        /// shares one system. In Revit, separate connected networks of the same type form separate
        /// systems.
        /// </summary>
        public MEPSystem MEPSystem
        {
            get
            {
                var t = SystemTypeId;
                return t == ElementId.InvalidElementId ? null : Doc.All.OfType<MEPSystem>().FirstOrDefault(s => s.TypeId == t);
            }
        }
        public Level ReferenceLevel => Doc.GetElement(LevelId) as Level;

        /// <summary>Places the curve with one end connector at each end (model building and Create).</summary>
        internal void Place(Curve c)
        {
            Location = new LocationCurve(this, c);
            ConnectorManager.List.Clear();
            ConnectorManager.List.Add(new Connector(this, c.GetEndPoint(0), XYZ.Zero, CurveDomain));
            ConnectorManager.List.Add(new Connector(this, c.GetEndPoint(1), XYZ.Zero, CurveDomain));
            SyncEnds();
        }
        /// <summary>Keeps the end connectors at the curve's ends, facing out of the curve.</summary>
        internal void SyncEnds()
        {
            var c = ((LocationCurve)Location).Curve;
            var d = (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
            ConnectorManager.List[0].Origin = c.GetEndPoint(0); ConnectorManager.List[0].Dir = -d;
            ConnectorManager.List[1].Origin = c.GetEndPoint(1); ConnectorManager.List[1].Dir = d;
        }
        internal override void OnAdded() { Joins.Restore(_joins); _joins = null; }
        internal override void OnDeleted() { _joins = Joins.Detach(ConnectorManager.List); }

        /// <summary>
        /// Assigning a system type puts this curve, and what it is joined to without a system
        /// (through fittings and accessories), into the system of that type.
        /// </summary>
        internal override void OnParameterChanged(Parameter p)
        {
            if (p.Bip != SystemTypeParameter) return;
            var typeId = p.AsElementId();
            if (typeId == ElementId.InvalidElementId) return;
            Doc.SystemOfType(typeId);
            var seen = new HashSet<ElementId> { Id };
            var queue = new Queue<Element>(new[] { (Element)this });
            while (queue.Count > 0)
            {
                var e = queue.Dequeue();
                var cs = e is MEPCurve mc ? mc.ConnectorManager.List : (e as FamilyInstance)?.MEPModel?.ConnectorManager.List;
                if (cs == null) continue;
                foreach (var r in cs.SelectMany(c => c.Refs).ToList())
                {
                    var o = r.Owner;
                    if (!seen.Add(o.Id)) continue;
                    if (o is MEPCurve curve)
                    {
                        if (curve.GetType() != GetType() || curve.SystemTypeId != ElementId.InvalidElementId) continue;
                        var sp = curve.get_Parameter(SystemTypeParameter);
                        Doc.Change(curve, () => { var old = sp.Value; sp.Value = typeId; return () => sp.Value = old; });
                    }
                    if (o is MEPCurve || o is FamilyInstance) queue.Enqueue(o);
                }
            }
        }

        /// <summary>Creates a curve of the same kind from a connector to a point or to another connector, joined at the connector(s).</summary>
        internal static T CreateFrom<T>(Document doc, ElementId typeId, ElementId levelId, Connector start, XYZ end, Connector endConn) where T : MEPCurve
        {
            doc.AssertTransaction();
            if (!(doc.GetElement(typeId) is MEPCurveType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type id is not a valid curve type.");
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.TypeId = typeId; c.LevelId = levelId;
            c.Category = doc.GetCategory(c is Pipe ? BuiltInCategory.OST_PipeCurves : c is Duct ? BuiltInCategory.OST_DuctCurves : BuiltInCategory.OST_CableTray);
            c.Place(Line.CreateBound(start.Origin, end));
            if (start.Owner is Element src)
                foreach (var sp in src.Params.Where(x => x.Bip != BuiltInParameter.INVALID || x.StorageType != StorageType.ElementId))
                    c.AddParameter(sp.Definition.Name, sp.StorageType, sp.Value, sp.Bip, sp.IsReadOnly);
            c.AddParameter("系统类型", StorageType.ElementId, (start.Owner as MEPCurve)?.SystemTypeId ?? ElementId.InvalidElementId, c.SystemTypeParameter);
            c.AddParameter("参照标高", StorageType.ElementId, levelId, BuiltInParameter.RBS_START_LEVEL_PARAM);
            doc.Add(c);
            Connector.Join(c.ConnectorManager.List[0], start);
            if (endConn != null) Connector.Join(c.ConnectorManager.List[1], endConn);
            return c;
        }

        /// <summary>Splits the curve at a point: this element keeps the start side, the new one the end side and its joins.</summary>
        internal static ElementId Break(Document doc, ElementId id, XYZ point)
        {
            doc.AssertTransaction();
            if (!(doc.GetElement(id) is MEPCurve mc))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not a pipe or duct.");
            var lc = (LocationCurve)mc.Location;
            var c = lc.Curve;
            var pr = c.Project(point);
            if (pr.Distance > 1e-4 || pr.XYZPoint.DistanceTo(c.GetEndPoint(0)) < 1e-3 || pr.XYZPoint.DistanceTo(c.GetEndPoint(1)) < 1e-3)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The point is not inside the curve.");
            var copy = (MEPCurve)Activator.CreateInstance(mc.GetType(), true);
            copy.TypeId = mc.TypeId; copy.LevelId = mc.LevelId; copy.Category = mc.Category; copy.SetNameQuiet(mc.Name);
            foreach (var sp in mc.Params) copy.AddParameter(sp.Definition.Name, sp.StorageType, sp.Value, sp.Bip, sp.IsReadOnly);
            copy.Place(Line.CreateBound(pr.XYZPoint, c.GetEndPoint(1)));
            doc.Add(copy);
            var endConn = mc.ConnectorManager.List[1];
            foreach (var r in endConn.Refs.ToList())
                doc.Change(mc, () => { Connector.Split(endConn, r); Connector.Join(copy.ConnectorManager.List[1], r); return () => { Connector.Split(copy.ConnectorManager.List[1], r); Connector.Join(endConn, r); }; });
            lc.Curve = Line.CreateBound(c.GetEndPoint(0), pr.XYZPoint);
            return copy.Id;
        }
    }

    public static partial class ElementTransformUtils
    {
        /// <summary>Translates curves, point-placed elements and their connectors.</summary>
        public static void MoveElements(Document doc, ICollection<ElementId> ids, XYZ translation)
        {
            doc.AssertTransaction();
            var tr = Transform.CreateTranslation(translation);
            foreach (var id in ids)
            {
                var e = doc.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + id + " does not exist.");
                if (e.Location is LocationCurve lc) lc.Curve = lc.Curve.Moved(tr);
                else if (e.Location is LocationPoint lp)
                    doc.Change(e, () =>
                    {
                        lp.Point = lp.Point + translation;
                        var cs = (e as FamilyInstance)?.MEPModel?.ConnectorManager.List ?? new List<Connector>();
                        foreach (var c in cs) c.Origin = c.Origin + translation;
                        return () => { lp.Point = lp.Point - translation; foreach (var c in cs) c.Origin = c.Origin - translation; };
                    });
            }
        }
    }

    public partial class Document
    {
        /// <summary>The system of a system type, created on its first use.</summary>
        internal MEPSystem SystemOfType(ElementId typeId)
        {
            var sys = All.OfType<MEPSystem>().FirstOrDefault(s => s.TypeId == typeId);
            if (sys != null) return sys;
            var type = GetElement(typeId);
            sys = new MEPSystem { TypeId = typeId, Category = type?.Category };
            sys.Name = (type?.Name ?? "System") + " 1";
            return Add(sys);
        }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class PipeType : MEPCurveType { internal PipeType() { } }

    public partial class Pipe : MEPCurve
    {
        internal Pipe() { }
        internal override Domain CurveDomain => Domain.DomainPiping;
        internal override BuiltInParameter SystemTypeParameter => BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM;
        public static Pipe Create(Document doc, ElementId pipeTypeId, ElementId levelId, Connector startConnector, XYZ endPoint)
            => CreateFrom<Pipe>(doc, pipeTypeId, levelId, startConnector, endPoint, null);
        public static Pipe Create(Document doc, ElementId pipeTypeId, ElementId levelId, Connector startConnector, Connector endConnector)
            => CreateFrom<Pipe>(doc, pipeTypeId, levelId, startConnector, endConnector.Origin, endConnector);
    }

    public static partial class PlumbingUtils
    {
        public static ElementId BreakCurve(Document document, ElementId pipeId, XYZ ptBreak) => MEPCurve.Break(document, pipeId, ptBreak);
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class DuctType : MEPCurveType { internal DuctType() { } }

    public partial class Duct : MEPCurve
    {
        internal Duct() { }
        internal override Domain CurveDomain => Domain.DomainHvac;
        internal override BuiltInParameter SystemTypeParameter => BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM;
        public DuctType DuctType => Doc.GetElement(TypeId) as DuctType;
        public static Duct Create(Document doc, ElementId ductTypeId, ElementId levelId, Connector startConnector, XYZ endPoint)
            => CreateFrom<Duct>(doc, ductTypeId, levelId, startConnector, endPoint, null);
        public static Duct Create(Document doc, ElementId ductTypeId, ElementId levelId, Connector startConnector, Connector endConnector)
            => CreateFrom<Duct>(doc, ductTypeId, levelId, startConnector, endConnector.Origin, endConnector);
    }

    public static partial class MechanicalUtils
    {
        public static ElementId BreakCurve(Document document, ElementId ductId, XYZ ptBreak) => MEPCurve.Break(document, ductId, ptBreak);
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public partial class CableTrayType : MEPCurveType { internal CableTrayType() { } }

    public partial class CableTray : MEPCurve
    {
        internal CableTray() { }
        internal override Domain CurveDomain => Domain.DomainCableTrayConduit;
        internal override BuiltInParameter SystemTypeParameter => BuiltInParameter.INVALID;
    }
}
