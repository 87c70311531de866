// Stand-in for the host API (Autodesk.Revit.DB model store): only the members the project calls.
// The model is built through internal members (the host example and the tests reach them).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ElementId : IEquatable<ElementId>
    {
        public ElementId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public static ElementId InvalidElementId => new ElementId(-1);
        public bool Equals(ElementId other) => !(other is null) && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => IntegerValue.ToString();
    }

    public partial class Element
    {
        internal Document Doc;
        internal readonly List<Parameter> Params = new List<Parameter>();
        private string _name = "";
        private bool _pinned;
        internal Element() { }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; }
        public virtual string Name
        {
            get => _name;
            set { if (Doc != null && Id != ElementId.InvalidElementId) Doc.Change(this, () => { var o = _name; _name = value; return () => _name = o; }); else _name = value; }
        }
        public Category Category { get; internal set; }
        public virtual Location Location { get; internal set; }
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        /// <summary>The view that owns a view-specific element (a filled region), else invalid.</summary>
        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
        public bool Pinned
        {
            get => _pinned;
            set => Doc.Change(this, () => { var o = _pinned; _pinned = value; return () => _pinned = o; });
        }
        internal ElementId TypeId = ElementId.InvalidElementId;
        public ElementId GetTypeId() => TypeId;
        public ParameterSet Parameters { get { var s = new ParameterSet(); s.Items.AddRange(Params); return s; } }
        public Parameter get_Parameter(BuiltInParameter p) => p == BuiltInParameter.INVALID ? null : Params.FirstOrDefault(x => x.Bip == p);
        internal void SetNameQuiet(string name) => _name = name;
        public Parameter LookupParameter(string name) => Params.FirstOrDefault(x => x.Definition.Name == name);
        internal BoundingBoxXYZ Box;
        public BoundingBoxXYZ get_BoundingBox(View view) => Box ?? ComputedBox();
        internal virtual BoundingBoxXYZ ComputedBox()
        {
            if (Location is LocationCurve lc)
            {
                var pts = lc.Curve.Tessellate();
                return new BoundingBoxXYZ
                {
                    Min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)),
                    Max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)),
                };
            }
            if (Location is LocationPoint lp) return new BoundingBoxXYZ { Min = lp.Point, Max = lp.Point };
            return null;
        }
        /// <summary>Adds (or returns) a parameter of this element; model building only.</summary>
        internal Parameter AddParameter(string name, StorageType type, object value, BuiltInParameter bip = BuiltInParameter.INVALID, bool readOnly = false)
        {
            var p = Params.FirstOrDefault(x => x.Definition.Name == name && x.Bip == bip);
            if (p == null) { p = new Parameter(this, name, type, bip) { IsReadOnly = readOnly }; Params.Add(p); }
            p.Value = value;
            return p;
        }
        /// <summary>Called after a parameter value changes inside a transaction.</summary>
        internal virtual void OnParameterChanged(Parameter p) { }
        internal virtual void OnAdded() { }
        internal virtual void OnDeleted() { }
    }

    public partial class ElementType : Element { internal ElementType() { } }

    public enum StorageType { Double = 2, String = 3, ElementId = 4 }

    public partial class Definition
    {
        internal Definition(string name) { Name = name; }
        public string Name { get; }
    }

    public partial class Parameter
    {
        internal readonly Element Owner;
        internal readonly BuiltInParameter Bip;
        internal object Value;
        internal Parameter(Element owner, string name, StorageType type, BuiltInParameter bip)
        { Owner = owner; Definition = new Definition(name); StorageType = type; Bip = bip; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; internal set; }
        public bool HasValue => Value != null;
        public double AsDouble() => Value is double d ? d : Value is int i ? i : 0;
        public string AsString() => StorageType == StorageType.String ? Value as string : null;
        public ElementId AsElementId() => Value as ElementId ?? ElementId.InvalidElementId;
        public bool Set(double v) => Put(StorageType.Double, v);
        public bool Set(string v) => Put(StorageType.String, v);
        public bool Set(ElementId v) => Put(StorageType.ElementId, v);
        private bool Put(StorageType t, object v)
        {
            if (IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            if (t != StorageType) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter's storage type is " + StorageType + ".");
            Owner.Doc.Change(Owner, () => { var o = Value; Value = v; return () => Value = o; });
            Owner.OnParameterChanged(this);
            return true;
        }
    }

    public partial class ParameterSet : IEnumerable
    {
        internal ParameterSet() { }
        internal readonly List<Parameter> Items = new List<Parameter>();
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public partial class Category
    {
        internal Category(BuiltInCategory bic, string name) { Id = new ElementId((int)bic); Name = name; }
        public ElementId Id { get; }
        public string Name { get; }
        public static Category GetCategory(Document doc, BuiltInCategory bic) => doc.GetCategory(bic);
    }

    public abstract partial class Location { }

    public partial class LocationPoint : Location
    {
        internal LocationPoint() { }
        public XYZ Point { get; internal set; }
    }

    public partial class LocationCurve : Location
    {
        internal Element Owner;
        private Curve _curve;
        internal LocationCurve(Element owner, Curve c) { Owner = owner; _curve = c; }
        /// <summary>Setting the curve moves the element's end connectors with it.</summary>
        public Curve Curve
        {
            get => _curve;
            set
            {
                var old = _curve;
                Owner.Doc.Change(Owner, () => { _curve = value; (Owner as MEPCurve)?.SyncEnds(); return () => { _curve = old; (Owner as MEPCurve)?.SyncEnds(); }; });
            }
        }
    }

    public partial class ElementSet { }

    public partial class ProjectLocation : Element
    {
        internal ProjectLocation() { }
        internal Transform Tr = Transform.Identity;
        public Transform GetTransform() => new Transform(Tr);
    }

    public partial class BasePoint : Element
    {
        internal BasePoint() { }
        internal XYZ Pos = XYZ.Zero;
        public XYZ Position => Pos;
        public static BasePoint GetProjectBasePoint(Document doc) => doc.All.OfType<BasePoint>().FirstOrDefault();
    }

    /// <summary>The model: elements by id, with an undo log that transactions roll back.</summary>
    public partial class Document
    {
        private readonly Dictionary<ElementId, Element> _elements = new Dictionary<ElementId, Element>();
        private readonly Dictionary<int, Category> _categories = new Dictionary<int, Category>();
        private int _nextId = 100000;
        internal readonly List<Action> Undo = new List<Action>();
        internal int OpenTransactions;

        /// <summary>True while the model is being built (no transaction needed, nothing recorded).</summary>
        internal bool Loading;

        internal Document() { }

        internal void AssertTransaction()
        {
            if (OpenTransactions == 0 && !Loading)
                throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
        }
        public string Title { get; internal set; } = "Project1";
        public string PathName { get; internal set; } = "";
        public View ActiveView { get; internal set; }
        public ProjectLocation ActiveProjectLocation => All.OfType<ProjectLocation>().FirstOrDefault();

        internal IEnumerable<Element> All => _elements.Values.OrderBy(e => e.Id.IntegerValue).ToList();

        internal Category GetCategory(BuiltInCategory bic)
        {
            if (!_categories.TryGetValue((int)bic, out var c))
                _categories[(int)bic] = c = new Category(bic, bic.ToString().Substring(4));
            return c;
        }

        /// <summary>Adds an element to the model (model building, or a Create inside a transaction).</summary>
        internal T Add<T>(T e, int id = 0) where T : Element
        {
            e.Doc = this;
            e.Id = new ElementId(id != 0 ? id : _nextId++);
            if (id >= _nextId) _nextId = id + 1;
            if (e.UniqueId == null) e.UniqueId = Guid.NewGuid().ToString() + "-" + e.Id.IntegerValue.ToString("x8");
            _elements[e.Id] = e;
            e.OnAdded();
            if (OpenTransactions > 0) Undo.Add(() => { _elements.Remove(e.Id); e.OnDeleted(); });
            return e;
        }

        /// <summary>Records a change to an element: applies it and keeps its undo for the open transaction.</summary>
        internal void Change(Element e, Func<Action> apply)
        {
            if (Loading) { apply(); return; }
            if (OpenTransactions == 0 && e.Id != ElementId.InvalidElementId && _elements.ContainsKey(e.Id))
                throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
            var undo = apply();
            if (OpenTransactions > 0) Undo.Add(undo);
        }

        internal void Rollback(int mark)
        {
            for (int i = Undo.Count - 1; i >= mark; i--) Undo[i]();
            Undo.RemoveRange(mark, Undo.Count - mark);
        }

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id, out var e) ? e : null;
        public Element GetElement(Reference r) => r == null ? null : GetElement(r.ElementId);
        public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

        public ICollection<ElementId> Delete(ElementId id) => Delete(new List<ElementId> { id });
        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            AssertTransaction();
            var deleted = new List<ElementId>();
            foreach (var id in ids)
            {
                if (!_elements.TryGetValue(id, out var e))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + id + " does not exist in the document.");
                _elements.Remove(id);
                e.OnDeleted();
                Undo.Add(() => { _elements[e.Id] = e; e.OnAdded(); });
                deleted.Add(id);
            }
            return deleted;
        }

        /// <summary>Connector positions follow geometry eagerly, so there is nothing left to recompute.</summary>
        public void Regenerate()
        {
            AssertTransaction();
        }
    }

    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3 }

    public partial class Transaction : IDisposable
    {
        private readonly Document _doc;
        private int _mark;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public Transaction(Document doc, string name) { _doc = doc; }
        public TransactionStatus Start()
        {
            if (_status == TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
            _mark = _doc.Undo.Count; _doc.OpenTransactions++; return _status = TransactionStatus.Started;
        }
        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            _doc.OpenTransactions--;
            // outside a group the changes are final
            if (_doc.OpenTransactions == 0 && _doc.OpenGroups == 0) _doc.Undo.Clear();
            return _status = TransactionStatus.Committed;
        }
        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            _doc.OpenTransactions--;
            _doc.Rollback(_mark);
            return _status = TransactionStatus.RolledBack;
        }
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    public partial class TransactionGroup : IDisposable
    {
        private readonly Document _doc;
        private int _mark;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public TransactionGroup(Document doc, string name) { _doc = doc; }
        public TransactionStatus Start() { _mark = _doc.Undo.Count; _doc.OpenGroups++; return _status = TransactionStatus.Started; }
        public TransactionStatus Assimilate() => Close(TransactionStatus.Committed);
        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The group has not been started.");
            _doc.Rollback(_mark);
            return Close(TransactionStatus.RolledBack);
        }
        private TransactionStatus Close(TransactionStatus s)
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The group has not been started.");
            _doc.OpenGroups--;
            if (_doc.OpenTransactions == 0 && _doc.OpenGroups == 0) _doc.Undo.Clear();
            return _status = s;
        }
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    public partial class Document { internal int OpenGroups; }

    // ---- filters and the collector ----

    public abstract partial class ElementFilter { internal abstract bool Passes(Element e); }

    public partial class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;
        public ElementClassFilter(Type type) { _type = type; }
        internal override bool Passes(Element e) => _type.IsInstanceOfType(e);
    }

    public partial class LogicalOrFilter : ElementFilter
    {
        private readonly ElementFilter _a, _b;
        public LogicalOrFilter(ElementFilter a, ElementFilter b) { _a = a; _b = b; }
        internal override bool Passes(Element e) => _a.Passes(e) || _b.Passes(e);
    }

    public partial class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private IEnumerable<Element> _q;
        public FilteredElementCollector(Document doc) { _q = doc.All; }
        /// <summary>The elements visible in a view: those the view owns or shows (model elements), not other views.</summary>
        public FilteredElementCollector(Document doc, ElementId viewId)
        {
            var view = doc.GetElement(viewId) as View;
            _q = doc.All.Where(e => view != null && view.Shows(e));
        }
        private FilteredElementCollector Where(Func<Element, bool> f) { _q = _q.Where(f); return this; }
        public FilteredElementCollector OfClass(Type t) => Where(t.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory bic) => OfCategoryId(new ElementId((int)bic));
        public FilteredElementCollector OfCategoryId(ElementId id) => Where(e => e.Category != null && e.Category.Id == id);
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        public FilteredElementCollector WherePasses(ElementFilter f) => Where(f.Passes);
        public Element FirstElement() => _q.FirstOrDefault();
        public int GetElementCount() => _q.Count();
        public IEnumerator<Element> GetEnumerator() => _q.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_CableTray = -2008130,
        OST_CableTrayFitting = -2008126,
        OST_Conduit = -2008132,
        OST_ConduitFitting = -2008128,
        OST_DuctCurves = -2008000,
        OST_DuctFitting = -2008010,
        OST_DuctAccessory = -2008016,
        OST_DuctInsulations = -2008123,
        OST_DuctLinings = -2008179,
        OST_DuctSystem = -2008015,
        OST_PipeCurves = -2008044,
        OST_PipeFitting = -2008049,
        OST_PipeAccessory = -2008055,
        OST_PipeInsulations = -2008122,
        OST_PipingSystem = -2008043,
        OST_Grids = -2000220,
        OST_Levels = -2000240,
        OST_Views = -2000279,
        OST_VolumeOfInterest = -2006000,
        OST_DetailComponents = -2002000,
        OST_GenericModel = -2000151,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        RBS_START_LEVEL_PARAM = -1114000,
        RBS_CURVE_DIAMETER_PARAM = -1114004,
        RBS_CURVE_WIDTH_PARAM = -1114132,
        RBS_CURVE_HEIGHT_PARAM = -1114133,
        RBS_PIPE_DIAMETER_PARAM = -1140252,
        RBS_PIPING_SYSTEM_TYPE_PARAM = -1140331,
        RBS_DUCT_SYSTEM_TYPE_PARAM = -1140328,
        RBS_REFERENCE_LEVEL_PARAM = -1140371,
        RBS_SYSTEM_REFERENCE_LEVEL_PARAM = -1114245,
        FABRICATION_SERVICE_WIDTH = -1140956,
        FAMILY_BASE_LEVEL_PARAM = -1001107,
        INSTANCE_ELEVATION_PARAM = -1001364,
        INSTANCE_REFERENCE_LEVEL_PARAM = -1001368,
        INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM = -1001383,
        SCHEDULE_LEVEL_PARAM = -1001360,
        SCHEDULE_TOP_LEVEL_PARAM = -1001361,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106,
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class OperationCanceledException : System.ApplicationException
    {
        public OperationCanceledException(string message) : base(message) { }
    }
    public class InvalidOperationException : System.ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }
    public class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException(string message) : base(message) { }
    }
    public class ArgumentException : System.ApplicationException
    {
        public ArgumentException(string message) : base(message) { }
    }
    public class ArgumentsInconsistentException : ArgumentException
    {
        public ArgumentsInconsistentException(string message) : base(message) { }
    }
}
