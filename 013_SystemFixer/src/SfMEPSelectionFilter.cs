using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI.Selection;

namespace SystemFixer
{
    /// <summary>拾取过滤：仅允许风管、管道</summary>
    public class SfMEPSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element e)
        {
            // Only straight ducts and pipes pass; fittings and equipment are rejected.
            return e is Pipe || e is Duct;
        }
        /// <summary>
        /// References are not filtered further.
        /// </summary>
        public bool AllowReference(Reference r, XYZ point) { return true; }
    }
}
