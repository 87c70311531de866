/*
 * Holds the XML-serializable model for shared section boxes. A SectionBoxFile is the root and
 * holds a list of SectionBoxData. Each SectionBoxData stores the box's min and max corners in the
 * box's own local frame, plus a TransformData that places that frame in the model. RevitService
 * fills and reads these values, with lengths in meters. A new object gets an identity transform
 * and the current time, and deserialization overwrites both with the stored values.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RevitSectionBoxShare.Model
{
    /// <summary>
    /// 单个剖面框数据
    /// </summary>
    public class SectionBoxData
    {
        /// <summary>剖面框名称（用户自定义）</summary>
        public string Name { get; set; }

        /// <summary>备注</summary>
        public string Note { get; set; }

        /// <summary>原始视图名称</summary>
        public string ViewName { get; set; }

        /// <summary>剖面框最小点 X</summary>
        public double MinX { get; set; }
        /// <summary>剖面框最小点 Y</summary>
        public double MinY { get; set; }
        /// <summary>剖面框最小点 Z</summary>
        public double MinZ { get; set; }
        /// <summary>剖面框最大点 X</summary>
        public double MaxX { get; set; }
        /// <summary>剖面框最大点 Y</summary>
        public double MaxY { get; set; }
        /// <summary>剖面框最大点 Z</summary>
        public double MaxZ { get; set; }

        /// <summary>剖面框变换矩阵</summary>
        public TransformData Transform { get; set; } = new TransformData();

        /// <summary>创建时间</summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// 变换矩阵（原点 + 三个基向量）
    /// </summary>
    public class TransformData
    {
        /// <summary>
        /// Origin of the local frame in meters; BuildBoundingBox divides it by 0.3048 to get back
        /// to feet.
        /// </summary>
        public double OriginX { get; set; }
        public double OriginY { get; set; }
        public double OriginZ { get; set; }

        /// <summary>
        /// Basis components are unitless direction values, so no unit conversion touches them. The
        /// 1 defaults on the diagonal make a fresh TransformData the identity.
        /// </summary>
        public double BasisXX { get; set; } = 1;
        public double BasisXY { get; set; }
        public double BasisXZ { get; set; }

        public double BasisYX { get; set; }
        public double BasisYY { get; set; } = 1;
        public double BasisYZ { get; set; }

        public double BasisZX { get; set; }
        public double BasisZY { get; set; }
        public double BasisZZ { get; set; } = 1;
    }

    /// <summary>
    /// 剖面框集合文件（XML 根节点）
    /// </summary>
    [XmlRoot("SectionBoxFile")]
    public class SectionBoxFile
    {
        /// <summary>文件版本</summary>
        public string Version { get; set; } = "1.0";

        /// <summary>导出时间</summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        /// <summary>源项目名称（选填）</summary>
        public string SourceProject { get; set; }

        /// <summary>剖面框列表</summary>
        [XmlArray("SectionBoxes")]
        [XmlArrayItem("SectionBox")]
        public List<SectionBoxData> SectionBoxes { get; set; } = new List<SectionBoxData>();
    }
}
