/*
 * SfSysInfo carries a system type's id, UniqueId and name between Command, the recent-systems list
 * and the picker. SfMEPSelectionFilter limits the segment pick to pipes, ducts and elements of one
 * category compared by raw id.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace SystemFixer
{
    public class SfSysInfo
    {
        public ElementId Id { get; set; }
        public string Uid { get; set; }
        public string Name { get; set; }
    }

    /// <summary>只允许选择风管段或水管段</summary>
    public class SfMEPSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element e)
        {
            if (e is Autodesk.Revit.DB.Plumbing.Pipe)
                return true;
            if (e is Autodesk.Revit.DB.Mechanical.Duct)
                return true;
            var cat = e.Category;
            if (cat == null) return false;
            int catId = cat.Id.IntegerValue;
            return catId == -2008130;
        }

        public bool AllowReference(Reference r, XYZ point) => true;
    }
}
