/*
 * Builds exclusion polygons from filled-region boundaries, merges adjacent ones, and hands them to
 * a ContainmentChecker; EvaluateExcluded then keeps only the element IDs whose elements that
 * checker reports as completely inside. The constructor swallows failures per region, for the
 * merge step and for the checker build, so the evaluator is always usable, at worst with no
 * regions. Evaluation first counts IDs that no longer resolve to an element, then tests the rest.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ReportConvertPluginPro.Geometry;

namespace ReportConvertPluginPro.Services
{
    /// <summary>
    /// 排除评估器 —— v1.15 Exclusion 体系。
    /// 从填充区域提取多边形 → ContainmentChecker → 判定构件是否被排除。
    /// 完全包含规则：构件必须完全在排除范围内才判定为 Excluded。
    /// </summary>
    public class ExclusionEvaluator
    {
        /// <summary>
        /// Set once in the constructor, where both paths assign it, so it is never null after
        /// construction.
        /// </summary>
        private ContainmentChecker _checker;
        private readonly Document _doc;

        /// <summary>
        /// 排除区域数量（供报告使用）。
        /// </summary>
        public int RegionCount { get; private set; }

        /// <summary>
        /// 从填充区域边界创建排除评估器。
        /// </summary>
        public ExclusionEvaluator(Document doc, List<FilledRegion> filledRegions)
        {
            _doc = doc;
            var polygons = new List<RegionBoundary>();
            if (filledRegions != null)
            {
                foreach (var r in filledRegions)
                {
                    if (r == null) continue;
                    try
                    {
                        polygons.AddRange(RegionBoundary.ExtractRegions(r));
                    }
                    catch { }
                }
            }
            // If merging throws, the unmerged list from the extraction loop is kept as is.
            try { polygons = RegionBoundary.MergeAdjacent(polygons); }
            catch { }
            try { _checker = new ContainmentChecker(polygons ?? new List<RegionBoundary>()); }
            catch { _checker = new ContainmentChecker(new List<RegionBoundary>()); }
            // Counts polygons after merging, not the filled regions passed in, so it can differ
            // from filledRegions.Count.
            RegionCount = polygons?.Count ?? 0;
        }

        /// <summary>
        /// 批量评估构件是否完全包含在排除区域内。
        /// 返回被排除（Excluded）的 ElementId 集合。
        /// </summary>
        public HashSet<int> EvaluateExcluded(HashSet<int> elementIds, out int notFoundCount)
        {
            notFoundCount = 0;
            var result = new HashSet<int>();
            if (elementIds == null || elementIds.Count == 0 || _doc == null || _checker == null)
                return result;

            // 先过滤掉不存在的构件（已删除等）
            var candidates = new List<int>();
            // First pass only separates missing IDs, so notFoundCount is final before any
            // containment test runs.
            foreach (int intId in elementIds)
            {
                Element elem = null;
                try { elem = _doc.GetElement(new ElementId(intId)); }
                catch { elem = null; }
                if (elem == null) { notFoundCount++; continue; }
                candidates.Add(intId);
            }

            foreach (int intId in candidates)
            {
                Element elem = null;
                // Each candidate is looked up again; one that now fails or returns null is skipped
                // without being counted as missing.
                try { elem = _doc.GetElement(new ElementId(intId)); }
                catch { continue; }
                if (elem == null) continue;

                bool excluded = false;
                try
                {
                    // A checker exception counts as not excluded, so errors leave the element in
                    // the report rather than dropping it.
                    excluded = _checker.IsCompletelyInside(elem);
                }
                catch { excluded = false; }

                if (excluded)
                    result.Add(intId);
            }

            return result;
        }
    }
}
