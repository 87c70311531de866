/*
 * Finds scope boxes in a Revit document through three separate searches — by category, by a
 * reflected class named ScopeBox, and by category checks over datum planes — merges them by
 * integer element ID, and turns each into a display item carrying its bounding-box size, sorted by
 * name. Each search and each item has its own try/catch, so a failure drops only that part; the
 * outer catch returns whatever was collected. GetById accepts an element only if the same category
 * test used by the datum-plane search matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;

namespace ReportConvertPluginPro.Services;

/// <summary>
/// 范围框（Scope Box）选择工具。
///
/// 实现策略（结果合并去重）：
///   1. 按类别 OST_VolumeOfInterest 过滤非类型元素
///   2. 通过反射查找名为 ScopeBox 的 Element 子类，按类收集
///   3. 兜底：在 DatumPlane 元素中按类别判断是否为范围框
/// </summary>
public static class ScopeBoxSelector
{
    /// <summary>
    /// 范围框项（用于界面下拉框显示）
    /// </summary>
    public class ScopeBoxItem
    {
        /// <summary>
        /// Integer value of the Revit element ID, as passed back to GetById.
        /// </summary>
        public int ElementId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// 收集所有范围框（去重、跨版本兼容），按名称排序返回。
    /// </summary>
    public static List<ScopeBoxItem> GetAll(Document doc)
    {
        var results = new List<ScopeBoxItem>();
        // A null document yields an empty list, not an exception.
        if (doc == null) return results;

        try
        {
            var all = new Dictionary<int, Element>();

            // ① 按类别过滤（OST_VolumeOfInterest）
            //    必须用 WhereElementIsNotElementType，否则会拉到所有"类型（ElementType）"元素
            var byCategory = new List<Element>();
            try
            {
                using (var col = new FilteredElementCollector(doc)
                                .OfCategory(BuiltInCategory.OST_VolumeOfInterest)
                                .WhereElementIsNotElementType())
                {
                    byCategory.AddRange(col.Cast<Element>());
                }
            }
            catch { }

            // ② 按类名动态收集（兼容所有 Revit 版本，需 ScopeBox 是 Element 的子类）
            var byClass = new List<Element>();
            try
            {
                // Takes the first type named ScopeBox derived from Element in any loaded assembly;
                // if none is found, this search adds nothing.
                var scopeBoxType = AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(a => SafeGetTypes(a))
                    .FirstOrDefault(t => t.Name == "ScopeBox" && t.IsSubclassOf(typeof(Element)));

                if (scopeBoxType != null)
                {
                    using (var col = new FilteredElementCollector(doc).OfClass(scopeBoxType))
                    {
                        byClass.AddRange(col.Cast<Element>());
                    }
                }
            }
            catch { }

            // ③ 兜底：ScopeBoxType 可能以 DatumPlane 实现，尝试用 DatumPlane 查询（排除非 ScopeBox 基准面干扰）
            var fallback = new List<Element>();
            try
            {
                using (var col2 = new FilteredElementCollector(doc)
                                .OfClass(typeof(DatumPlane))
                                .WhereElementIsNotElementType())
                {
                    foreach (var e in col2)
                    {
                        if (IsScopeBoxByCategory(e)) fallback.Add(e);
                    }
                }
            }
            catch { }

            // 合并去重（按元素 ID，先收集到的优先）
            void Merge(Element e)
            {
                if (e == null) return;
                // Elements with a null Id or an integer value of 0 are skipped.
                var idVal = e.Id?.IntegerValue ?? 0;
                if (idVal == 0) return;
                // The first element seen for an ID is kept, so the category search takes
                // precedence over the other two.
                if (!all.ContainsKey(idVal))
                {
                    all[idVal] = e;
                }
            }
            foreach (var e in byCategory) Merge(e);
            foreach (var e in byClass) Merge(e);
            foreach (var e in fallback) Merge(e);

            // 构造下拉项
            foreach (var kv in all)
            {
                var el = kv.Value;
                try
                {
                    var bb = el.get_BoundingBox(null);
                    // Elements without a bounding box are left out of the list.
                    if (bb == null) continue;

                    // Sizes are in Revit internal units, rounded to two decimals for display.
                    double dx = Math.Round(bb.Max.X - bb.Min.X, 2);
                    double dy = Math.Round(bb.Max.Y - bb.Min.Y, 2);
                    double dz = Math.Round(bb.Max.Z - bb.Min.Z, 2);

                    string nm = (el.Name ?? "").Trim();
                    // A blank name is replaced by a label that carries the element ID, so no item
                    // shows empty text.
                    if (string.IsNullOrEmpty(nm)) nm = $"(未命名) ID={el.Id.IntegerValue}";

                    results.Add(new ScopeBoxItem
                    {
                        ElementId = el.Id.IntegerValue,
                        Name = nm,
                        Description = $"X:{dx:0.##} × Y:{dy:0.##} × Z:{dz:0.##}",
                    });
                }
                catch { }
            }

            // OrderBy is stable, so items with equal names keep their merge order.
            results = results.OrderBy(i => i.Name).ToList();
        }
        catch { }

        return results;
    }

    // 安全地获取程序集内所有类型（某些程序集可能因版本冲突拒绝反射）
    private static Type[] SafeGetTypes(Assembly a)
    {
        // An assembly whose types cannot be loaded contributes no types instead of aborting the
        // search.
        try { return a.GetTypes(); }
        catch { return new Type[0]; }
    }

    /// <summary>
    /// 根据 ElementId 查找范围框。返回 null 表示未找到或 ID 无效。
    /// </summary>
    public static Element GetById(Document doc, int id)
    {
        try
        {
            // An invalid ID or a lookup failure returns null, the same as a non-scope-box element.
            var el = doc.GetElement(new ElementId(id));
            if (el != null && IsScopeBoxByCategory(el)) return el;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// 判断一个 Element 是否为范围框（跨版本兼容）
    /// </summary>
    private static bool IsScopeBoxByCategory(Element e)
    {
        if (e == null) return false;

        // 方式 1：通过 BuiltInCategory 值判断（OST_VolumeOfInterest）
        try
        {
            // The category ID's integer value is cast to BuiltInCategory and compared with the
            // scope box category.
            var bic = (BuiltInCategory)(e.Category?.Id.IntegerValue ?? 0);
            if (bic == BuiltInCategory.OST_VolumeOfInterest)
                return true;
        }
        catch { }

        // 方式 2：通过类别名称匹配
        try
        {
            var categoryName = e.Category?.Name ?? "";
            // Names must match exactly, so a category name in any other language or spelling fails
            // this check.
            if (categoryName == "Scope Box" || categoryName == "Scope Boxes" || categoryName == "范围框")
                return true;
        }
        catch { }

        return false;
    }
}
