using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace MEPRegionMarker
{
    /// <summary>
    /// 管线标记：将完全落在所选填充区域内的机电管线及其管件、附件的文字参数批量填写
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class MEPMark : IExternalCommand
    {
        /// <summary>管道、风管、桥架、线管及其管件和附件</summary>
        private static readonly BuiltInCategory[] MepCategories =
        {
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting,
            BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting
        };

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Document doc = uiDoc.Document;

            try
            {
                // 1. 工作视图
                var openViewIds = new HashSet<ElementId>(uiDoc.GetOpenUIViews().Select(v => v.ViewId));
                WorkViewSelectionDialog viewDialog = new WorkViewSelectionDialog(doc, uiDoc.ActiveView, openViewIds);
                if (viewDialog.ShowDialog() != true) return Result.Cancelled;
                ElementId workViewId = viewDialog.SelectedViewId;

                // 2. 选择填充区域
                IList<Reference> refs = uiDoc.Selection.PickObjects(ObjectType.Element, new FilledRegionFilter(), "选择填充区域，完成后点击“完成”");
                if (refs == null || refs.Count == 0) return Result.Cancelled;

                // 3-4. 区域内的机电构件
                List<Element> inside = FindInside(doc, workViewId, refs);
                if (inside.Count == 0)
                {
                    TaskDialog.Show("管线标记", "工作视图中没有完全位于所选区域内的管线。");
                    return Result.Succeeded;
                }

                // 5. 参数与参数值
                ParameterInputWindow input = new ParameterInputWindow(WritableTextParameterNames(inside));
                if (input.ShowDialog() != true || input.SelectedParameterName == null) return Result.Cancelled;

                ProgressWindow progress = new ProgressWindow(inside.Count);
                progress.Show();
                int marked;
                try
                {
                    marked = Mark(doc, inside, input.SelectedParameterName, input.ParameterValue, done =>
                    {
                        progress.UpdateProgress(done, inside.Count);
                        // Lets the window handle a click on Cancel between two elements.
                        progress.Dispatcher.Invoke(new Action(() => { }), System.Windows.Threading.DispatcherPriority.Background);
                        return progress.Cancelled;
                    });
                }
                finally
                {
                    // Cancel has closed the window already.
                    if (!progress.Cancelled) progress.Close();
                }
                if (progress.Cancelled) return Result.Cancelled;

                // 6. 结果
                TaskDialog.Show("管线标记", $"已标记 {marked} 个构件。");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("管线标记", "错误：" + ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// The picked regions are merged where they share an edge; the MEP elements of the work
        /// view that lie completely inside the result are returned.
        /// </summary>
        private static List<Element> FindInside(Document doc, ElementId workViewId, IList<Reference> refs)
        {
            var regions = new List<RegionBoundary>();
            foreach (Reference r in refs)
            {
                FilledRegion fr = doc.GetElement(r) as FilledRegion;
                if (fr != null) regions.AddRange(RegionBoundary.ExtractRegions(fr));
            }
            ContainmentChecker checker = new ContainmentChecker(RegionBoundary.MergeAdjacent(regions));

            return new FilteredElementCollector(doc, workViewId)
                .WhereElementIsNotElementType()
                .Where(e => e.Category != null && MepCategories.Contains((BuiltInCategory)e.Category.Id.IntegerValue))
                .Where(checker.IsCompletelyInside)
                .ToList();
        }

        /// <summary>可写的文字参数名（去重、排序）</summary>
        private static List<string> WritableTextParameterNames(List<Element> elems)
        {
            var names = new SortedSet<string>();
            foreach (Element e in elems)
                foreach (Parameter p in e.Parameters)
                    if (!p.IsReadOnly && p.StorageType == StorageType.String)
                        names.Add(p.Definition.Name);
            return names.ToList();
        }

        /// <summary>
        /// Sets the parameter on every element that has it writable, in one transaction. After
        /// each element the progress callback is told how many are done; when it answers true the
        /// transaction is rolled back and nothing stays marked.
        /// </summary>
        private static int Mark(Document doc, List<Element> elems, string paramName, string value, Func<int, bool> cancelled)
        {
            int marked = 0;
            using (Transaction trans = new Transaction(doc, "管线标记"))
            {
                trans.Start();
                for (int i = 0; i < elems.Count; i++)
                {
                    Parameter p = elems[i].LookupParameter(paramName);
                    if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String && p.Set(value))
                        marked++;
                    if (cancelled(i + 1))
                    {
                        trans.RollBack();
                        return 0;
                    }
                }
                trans.Commit();
            }
            return marked;
        }

        /// <summary>只允许选择填充区域</summary>
        private class FilledRegionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem) => elem is FilledRegion;
            public bool AllowReference(Reference reference, XYZ position) => true;
        }
    }
}
