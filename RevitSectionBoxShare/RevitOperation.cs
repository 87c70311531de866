/*
 * Names the kinds of Revit operation.
 */
namespace RevitSectionBoxShare
{
    public enum RevitOperation
    {
        None,
        Record,
        ApplyToView,
        CreateViews
    }
}
