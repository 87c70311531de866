/*
 * Limits interactive picking to filled region elements; AllowReference accepts every reference, so
 * only the element test filters.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace ReportConvertPluginPro.Services;

/// <summary>
/// 仅允许选择填充区域的选择过滤器
/// </summary>
public class FilledRegionFilter : ISelectionFilter
{
    public bool AllowElement(Element elem)
    {
        return elem is FilledRegion;
    }

    public bool AllowReference(Reference reference, XYZ position)
    {
        return true;
    }
}
