// The host example's side of a stand-in model: builds a Document as the host would open it, with the
// person's picks and dialog answers queued, and runs an add-in's command against it. Used by
// Program (model files) and by the tests.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace RevitHost
{
    public class Model
    {
        public const double Mm = 1 / 304.8;
        public Document Doc { get; }
        public UIDocument UIDoc { get; }
        public UIApplication App { get; }

        public Model(string title = "Project1", string path = "")
        {
            HostSession.Reset();
            Doc = new Document { Title = title, PathName = path, Loading = true };
            UIDoc = new UIDocument(Doc);
            App = new UIApplication(UIDoc);
            Doc.Add(new ProjectLocation { Category = null });
            Doc.Add(new BasePoint());
            View3DType = Doc.Add(new ViewFamilyType { ViewFamily = ViewFamily.ThreeDimensional });
            View3DType.SetNameQuiet("三维视图");
            PlanType = Doc.Add(new ViewFamilyType { ViewFamily = ViewFamily.FloorPlan });
            PlanType.SetNameQuiet("楼层平面");
        }

        public ViewFamilyType View3DType { get; }
        public ViewFamilyType PlanType { get; }

        /// <summary>Ends model building: from here on every change needs a transaction.</summary>
        public Model Ready() { JoinAll(); Doc.Loading = false; return this; }

        private T Add<T>(T e, string name, BuiltInCategory cat, int id) where T : Element
        {
            e.SetNameQuiet(name ?? "");
            if (cat != BuiltInCategory.INVALID) e.Category = Doc.GetCategory(cat);
            return Doc.Add(e, id);
        }

        public Level Level(string name, double elevation, int id = 0)
            => Add(new Level { Elevation = elevation }, name, BuiltInCategory.OST_Levels, id);

        public ViewPlan Plan(string name, Level level, bool open = true, bool active = false, int id = 0)
        {
            var v = Add(new ViewPlan { LevelId = level.Id, TypeId = PlanType.Id }, name, BuiltInCategory.OST_Views, id);
            Open(v, open, active);
            return v;
        }

        public View3D View3D(string name, BoundingBoxXYZ sectionBox = null, bool open = true, bool active = false, int id = 0)
        {
            var v = Add(new View3D { TypeId = View3DType.Id }, name, BuiltInCategory.OST_Views, id);
            if (sectionBox != null) v.SetSectionBox(sectionBox);
            Open(v, open, active);
            return v;
        }

        private void Open(View v, bool open, bool active)
        {
            if (open || active) UIDoc.OpenViews.Add(new UIView(v.Id));
            if (active) Doc.ActiveView = v;
        }

        /// <summary>A pipe or duct system type ("给水", "送风", ...).</summary>
        public ElementType SystemType(string name, bool piping, int id = 0)
            => Add(new MEPSystemType(), name, piping ? BuiltInCategory.OST_PipingSystem : BuiltInCategory.OST_DuctSystem, id);

        private readonly Dictionary<Type, MEPCurveType> _curveTypes = new Dictionary<Type, MEPCurveType>();
        public MEPCurveType CurveType<T>(string name = null, ConnectorProfileType shape = ConnectorProfileType.Round) where T : MEPCurveType
        {
            if (_curveTypes.TryGetValue(typeof(T), out var t) && name == null) return t;
            var nt = (T)Activator.CreateInstance(typeof(T), true); nt.Shape = shape;
            t = Add(nt, name ?? typeof(T).Name.Replace("Type", " 标准"), BuiltInCategory.INVALID, 0);
            if (!_curveTypes.ContainsKey(typeof(T))) _curveTypes[typeof(T)] = t;
            return t;
        }

        private Level AnyLevel => Doc.All.OfType<Level>().FirstOrDefault() ?? Level("标高 1", 0);

        private T Curve<T, TT>(XYZ a, XYZ b, ElementType system, BuiltInCategory cat, BuiltInParameter sysParam, Level level, int id)
            where T : MEPCurve where TT : MEPCurveType
        {
            level = level ?? AnyLevel;
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.TypeId = CurveType<TT>().Id;
            c.LevelId = level.Id;
            c.Place(Line.CreateBound(a, b));
            if (sysParam != BuiltInParameter.INVALID)
                c.AddParameter("系统类型", StorageType.ElementId, system?.Id ?? ElementId.InvalidElementId, sysParam);
            c.AddParameter("参照标高", StorageType.ElementId, level.Id, BuiltInParameter.RBS_START_LEVEL_PARAM);
            c.AddParameter("注释", StorageType.String, null, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            Add(c, typeof(T).Name, cat, id);
            if (system != null) Doc.SystemOfType(system.Id);
            return c;
        }

        public Pipe Pipe(XYZ a, XYZ b, ElementType system = null, double diameterMm = 100, Level level = null, int id = 0)
        {
            var p = Curve<Pipe, PipeType>(a, b, system, BuiltInCategory.OST_PipeCurves, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, level, id);
            p.AddParameter("直径", StorageType.Double, diameterMm * Mm, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
            return p;
        }

        public Duct Duct(XYZ a, XYZ b, ElementType system = null, double widthMm = 500, double heightMm = 400, Level level = null, int id = 0, bool round = false)
        {
            var d = Curve<Duct, DuctType>(a, b, system, BuiltInCategory.OST_DuctCurves, BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM, level, id);
            if (!round && CurveType<DuctType>().Shape != ConnectorProfileType.Rectangular)
                d.TypeId = CurveType<DuctType>("矩形风管", ConnectorProfileType.Rectangular).Id;
            if (round) d.AddParameter("直径", StorageType.Double, widthMm * Mm, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
            else
            {
                d.AddParameter("宽度", StorageType.Double, widthMm * Mm, BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                d.AddParameter("高度", StorageType.Double, heightMm * Mm, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
            }
            return d;
        }

        public CableTray CableTray(XYZ a, XYZ b, double widthMm = 200, Level level = null, int id = 0)
        {
            var t = Curve<CableTray, CableTrayType>(a, b, null, BuiltInCategory.OST_CableTray, BuiltInParameter.INVALID, level, id);
            t.AddParameter("宽度", StorageType.Double, widthMm * Mm, BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
            return t;
        }

        /// <summary>A fitting or accessory at a point, one connector at each given end point, facing away from the centre.</summary>
        public FamilyInstance Fitting(BuiltInCategory category, XYZ at, IEnumerable<XYZ> ends, string name = null, int id = 0)
        {
            var f = new FamilyInstance { Location = new LocationPoint { Point = at } };
            var domain = category.ToString().Contains("Duct") ? Domain.DomainHvac
                : category.ToString().Contains("CableTray") ? Domain.DomainCableTrayConduit : Domain.DomainPiping;
            var cm = new ConnectorManager(f);
            foreach (var p in ends) cm.List.Add(new Connector(f, p, p - at, domain));
            f.MEPModel = new MEPModel(cm);
            return Add(f, name ?? category.ToString().Substring(4), category, id);
        }

        public Grid Grid(string name, Curve curve, int id = 0) => Add(new Grid { Curve = curve }, name, BuiltInCategory.OST_Grids, id);

        public FilledRegion Region(View owner, IEnumerable<IList<Curve>> loops, string name = "填充区域", int id = 0)
        {
            var r = new FilledRegion { OwnerViewId = owner.Id };
            foreach (var l in loops) r.Loops.Add(CurveLoop.Create(l));
            return Add(r, name, BuiltInCategory.OST_DetailComponents, id);
        }

        /// <summary>A closed polygon of lines through the given corners.</summary>
        public static IList<Curve> Polygon(params XYZ[] corners)
            => corners.Select((c, i) => (Curve)Line.CreateBound(c, corners[(i + 1) % corners.Length])).ToList();

        public Element Generic(string name, BuiltInCategory category, BoundingBoxXYZ box, Location location = null, int id = 0)
        {
            var e = new FamilyInstance { Box = box, Location = location };
            return Add(e, name, category, id);
        }

        /// <summary>Joins every pair of free end connectors of different elements that stand at the same point.</summary>
        public void JoinAll()
        {
            var free = Doc.All.SelectMany(Connectors).ToList();
            foreach (var a in free)
                foreach (var b in free)
                    if (a.Owner != b.Owner && !a.IsConnected && !b.IsConnected && a.Origin.DistanceTo(b.Origin) < 1e-4)
                        Connector.Join(a, b);
        }

        public static IEnumerable<Connector> Connectors(Element e)
            => (e as MEPCurve)?.ConnectorManager.List ?? (e as FamilyInstance)?.MEPModel?.ConnectorManager.List ?? new List<Connector>();

        // ---- the person at the screen ----

        /// <summary>One pick action: the element(s) picked, each at a point (null: the element's middle).</summary>
        public void Pick(params (Element e, XYZ point)[] picks)
            => HostSession.Picks.Enqueue(picks.Select(p => new Reference(p.e.Id, p.point ?? Middle(p.e))).ToList());
        public void Answer(TaskDialogResult r) => HostSession.Answers.Enqueue(r);
        public IReadOnlyList<string> Dialogs => HostSession.Dialogs;

        private static XYZ Middle(Element e)
            => e.Location is LocationCurve lc ? lc.Curve.Evaluate(0.5, true) : (e.Location as LocationPoint)?.Point ?? XYZ.Zero;

        /// <summary>Runs a command as the host does, then one idle pass (raised external events run there).</summary>
        public Result Run(IExternalCommand command, out string message)
        {
            // The ElementSet handed to the command is new and is never read afterwards. Revit, by
            // contrast, highlights the elements a command puts in that set when the command
            // returns Failed or Cancelled.
            message = "";
            var r = command.Execute(new ExternalCommandData(App), ref message, new ElementSet());
            Idle();
            return r;
        }
        public void Idle() => App.Idle();

        /// <summary>A line per element, to compare the model before and after a command.</summary>
        public Dictionary<ElementId, string> Snapshot()
            => Doc.All.ToDictionary(e => e.Id, Describe);

        private string Describe(Element e)
        {
            string s = $"{e.GetType().Name} {e.Id} \"{e.Name}\"";
            if (e.Location is LocationCurve lc) s += $" {P(lc.Curve.GetEndPoint(0))}->{P(lc.Curve.GetEndPoint(1))}";
            if (e.Location is LocationPoint lp) s += $" at {P(lp.Point)}";
            if (e is MEPCurve mc) s += $" system={((Element)mc.MEPSystem)?.Name ?? "-"}";
            var joined = Connectors(e).SelectMany(c => c.Refs).Select(r => r.Owner.Id.IntegerValue).OrderBy(i => i).ToList();
            if (joined.Count > 0) s += " joined=[" + string.Join(",", joined) + "]";
            if (e is View3D v && v.GetSectionBox() is BoundingBoxXYZ b)
                s += $" box={P(b.Min)}..{P(b.Max)} origin={P(b.Transform.Origin)} x={P(b.Transform.BasisX)}";
            if (e.Pinned) s += " pinned";
            return s;
        }
        private static string P(XYZ p) => $"({p.X:0.###},{p.Y:0.###},{p.Z:0.###})";
    }
}
