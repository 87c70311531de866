// Stand-in for the host API (Autodesk.Revit.DB views, levels, grids, regions, links): only the members the project calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewFamily { ThreeDimensional = 1, FloorPlan = 2 }
    public enum ViewDuplicateOption { Duplicate = 0 }

    public partial class ViewFamilyType : ElementType
    {
        internal ViewFamilyType() { }
        public ViewFamily ViewFamily { get; internal set; }
    }

    public partial class View : Element
    {
        internal View() { }
        internal HashSet<ElementId> Isolated;
        private BoundingBoxXYZ _crop = new BoundingBoxXYZ();
        /// <summary>
        /// Always false in this stub, as no view here can be a template; in Revit it is true for
        /// view templates.
        /// </summary>
        public bool IsTemplate { get; }
        public Level GenLevel => Doc?.GetElement(LevelId) as Level;
        public bool CropBoxActive { get; set; }
        public BoundingBoxXYZ CropBox { get => _crop; set => _crop = value; }
        /// <summary>View names are unique in a model, as the host enforces.</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Doc != null && Doc.All.OfType<View>().Any(v => v != this && v.Name == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Name must be unique. The name \"" + value + "\" is already in use.");
                base.Name = value;
            }
        }
        internal bool Shows(Element e)
        {
            if (e is View || e is ElementType) return false;
            if (e.OwnerViewId != ElementId.InvalidElementId) return e.OwnerViewId == Id;
            return Isolated == null || Isolated.Contains(e.Id);
        }
        public void IsolateElementsTemporary(ICollection<ElementId> ids)
        {
            var set = new HashSet<ElementId>(ids);
            Doc.Change(this, () => { var o = Isolated; Isolated = set; return () => Isolated = o; });
        }
        public ElementId Duplicate(ViewDuplicateOption option)
        {
            Doc.AssertTransaction();
            var copy = (View)MemberwiseClone();
            copy.Params.Clear();
            copy.UniqueId = null;
            string baseName = Name + " Copy ";
            int n = 1;
            while (Doc.All.OfType<View>().Any(v => v.Name == baseName + n)) n++;
            copy.SetNameQuiet(baseName + n);
            copy.CopiedFrom(this);
            return Doc.Add(copy).Id;
        }
        internal virtual void CopiedFrom(View source) { }
    }

    public partial class ViewPlan : View { internal ViewPlan() { } }

    public partial class View3D : View
    {
        internal View3D() { }
        private BoundingBoxXYZ _box;
        private bool _active;
        public bool IsSectionBoxActive => _active;
        public BoundingBoxXYZ GetSectionBox() => _box == null ? null : Copy(_box);
        public void SetSectionBox(BoundingBoxXYZ box)
        {
            var nb = Copy(box);
            Doc.Change(this, () => { var ob = _box; var oa = _active; _box = nb; _active = true; return () => { _box = ob; _active = oa; }; });
        }
        internal override void CopiedFrom(View source) { _box = ((View3D)source)._box; }
        private static BoundingBoxXYZ Copy(BoundingBoxXYZ b)
            => new BoundingBoxXYZ { Min = b.Min, Max = b.Max, Transform = new Transform(b.Transform ?? Transform.Identity) };

        public static View3D CreateIsometric(Document doc, ElementId viewFamilyTypeId)
        {
            doc.AssertTransaction();
            if (!(doc.GetElement(viewFamilyTypeId) is ViewFamilyType vft) || vft.ViewFamily != ViewFamily.ThreeDimensional)
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a 3D view family type.");
            var v = new View3D { TypeId = viewFamilyTypeId };
            int n = 1;
            while (doc.All.OfType<View>().Any(x => x.Name == "{3D} " + n)) n++;
            v.SetNameQuiet("{3D} " + n);
            v.Category = doc.GetCategory(BuiltInCategory.OST_Views);
            return doc.Add(v);
        }
    }

    public partial class DatumPlane : Element { internal DatumPlane() { } }

    public partial class Level : DatumPlane
    {
        internal Level() { }
        public double Elevation { get; internal set; }
    }

    public partial class Grid : DatumPlane
    {
        internal Grid() { }
        public Curve Curve { get; internal set; }
    }

    public partial class FilledRegion : Element
    {
        internal FilledRegion() { }
        internal readonly List<CurveLoop> Loops = new List<CurveLoop>();
        public IList<CurveLoop> GetBoundaries() => Loops.ToList();
    }

    public partial class RevitLinkInstance : Element
    {
        internal RevitLinkInstance() { }
        internal Document Linked;
        internal Transform Total = Transform.Identity;
        public Document GetLinkDocument() => Linked;
        public Transform GetTotalTransform() => new Transform(Total);
    }

    public partial class Rectangle
    {
        public Rectangle(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
    }
}
