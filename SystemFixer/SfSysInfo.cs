/*
 * Shared data and helpers for the repair command. SfSysInfo carries a system type's id, unique id
 * and name between the dialogs and the repair step. The selection filter limits picking to pipes
 * and ducts. SfMEPHelper reads connectors, system, level, length and the system-type parameter,
 * and SfNetwork holds a connected group's elements together with the systems found at its
 * boundary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace SystemFixer
{
    public class SfSysInfo
    {
        public ElementId Id { get; set; }
        /// <summary>
        /// The unique id is the value saved to and matched against the recent-systems list.
        /// </summary>
        public string Uid { get; set; }
        public string Name { get; set; }
    }

    /// <summary>允许选择风管或水管</summary>
    public class SfMEPSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Only pipes and ducts pass, so fittings and equipment cannot be picked directly.
        /// </summary>
        public bool AllowElement(Element e)
        {
            return e is Pipe || e is Duct;
        }
        /// <summary>
        /// Filtering is done on elements alone; every reference of an allowed element is accepted.
        /// </summary>
        public bool AllowReference(Reference r, XYZ point) { return true; }
    }

    /// <summary>统一的 MEP 元素辅助方法</summary>
    public static class SfMEPHelper
    {
        // 1mm = 1/304.8 英尺
        public const double MmToFeet = 1.0 / 304.8;

        /// <summary>
        /// Tries pipe, duct and family-instance connector managers in turn, then reads a
        /// ConnectorManager property by reflection for other types; returns an empty list, never
        /// null, when none is found.
        /// </summary>
        public static IList<Connector> GetConnectors(Element e)
        {
            if (e is Pipe p && p.ConnectorManager != null)
                return p.ConnectorManager.Connectors.Cast<Connector>().ToList();
            if (e is Duct d && d.ConnectorManager != null)
                return d.ConnectorManager.Connectors.Cast<Connector>().ToList();
            if (e is FamilyInstance fi && fi.MEPModel != null && fi.MEPModel.ConnectorManager != null)
                return fi.MEPModel.ConnectorManager.Connectors.Cast<Connector>().ToList();

            // ★ 兜底：其他类型通过反射读取 ConnectorManager
            var cmProp = e.GetType().GetProperty("ConnectorManager");
            if (cmProp != null)
            {
                object cmObj = cmProp.GetValue(e);
                if (cmObj != null)
                {
                    // ConnectorManager.Connectors 也是属性，用反射读
                    var connCollectionProp = cmObj.GetType().GetProperty("Connectors");
                    if (connCollectionProp != null)
                    {
                        object collection = connCollectionProp.GetValue(cmObj);
                        if (collection is System.Collections.IEnumerable ie)
                            return ie.Cast<Connector>().ToList();
                    }
                }
            }
            return new List<Connector>();
        }

        /// <summary>
        /// Anything that is not a Pipe or Duct yields null, so callers treat such elements as
        /// having no system.
        /// </summary>
        public static MEPSystem GetMEPSystem(Element e)
        {
            if (e is Pipe p) return p.MEPSystem;
            if (e is Duct d) return d.MEPSystem;
            return null;
        }

        /// <summary>
        /// Returns the first ElementId-valued parameter whose name contains the Chinese or English
        /// label, so the match depends on parameter names; null when none matches.
        /// </summary>
        public static Parameter FindSysTypeParam(Element e)
        {
            foreach (Parameter p in e.Parameters)
            {
                if ((p.Definition.Name.Contains("系统类型")
                     || p.Definition.Name.Contains("System Type"))
                    && p.StorageType == StorageType.ElementId)
                    return p;
            }
            return null;
        }

        /// <summary>取元素所在标高：优先读 Revit 内置参数 RBS_START_LEVEL_PARAM，
        /// 兜底 LevelId 再到模型里任抓一个。</summary>
        public static ElementId GetLevelId(Element e, Document doc)
        {
            // 优先：Revit 内置参数
            Parameter lp = e.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM);
            // A parameter that exists but holds InvalidElementId falls through to the element's
            // own level.
            if (lp != null && lp.StorageType == StorageType.ElementId)
            {
                ElementId lid = lp.AsElementId();
                if (lid != ElementId.InvalidElementId) return lid;
            }
            // 兜底1：元素自身的 LevelId
            if (e.LevelId != ElementId.InvalidElementId)
                return e.LevelId;
            // 兜底2：在模型里任抓一个标高并用它
            Element lvl = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .FirstElement();
            // InvalidElementId is returned only when the document contains no level at all.
            if (lvl != null) return lvl.Id;
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Curve length is in feet; dividing by MmToFeet turns it into millimetres, e.g. 1 ft
        /// becomes 304.8 mm. Elements without a curve location give 0.
        /// </summary>
        public static double LengthMm(Element e)
        {
            Curve c = (e.Location as LocationCurve)?.Curve;
            return c == null ? 0 : c.Length / MmToFeet;
        }

        /// <summary>元素是否有未连接的连接件（自由断头）</summary>
        public static bool HasFreeConnector(Element e)
        {
            // An element with no connectors has no free end, so this returns false for it.
            return GetConnectors(e).Any(c => !c.IsConnected);
        }
    }

    /// <summary>连通网络</summary>
    public class SfNetwork
    {
        /// <summary>
        /// Elements of one connected group, as produced by the grouper.
        /// </summary>
        public List<Element> Elements = new List<Element>();
        /// <summary>
        /// Two or more entries trigger the conflict dialog in the command; zero or one needs no
        /// decision.
        /// </summary>
        public Dictionary<ElementId, string> BoundarySystems = new Dictionary<ElementId, string>();
        // 记录本路管线接入的「不同系统」（key=系统类型Id, value=系统类型名称，一个网络可能有多键）
    }
}
