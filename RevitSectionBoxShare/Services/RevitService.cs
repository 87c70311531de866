/*
 * Converts section boxes between Revit 3D views and SectionBoxData. CaptureSectionBox reads a
 * view's active box and multiplies lengths by 0.3048 (feet to meters). BuildBoundingBox divides by
 * the same factor, so a captured box rebuilds to the same Revit values. Create3DViewWithSectionBox
 * and ApplySectionBoxToView both go through BuildBoundingBox. They change the document, so Revit
 * requires an open transaction around them.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using RevitSectionBoxShare.Model;

namespace RevitSectionBoxShare.Services
{
    public static class RevitService
    {
        /// <summary>
        /// 从 3D 视图读取剖面框数据
        /// </summary>
        public static SectionBoxData CaptureSectionBox(Document doc, View3D view)
        {
            // Checked first, so an inactive box fails with a readable message instead of reading a
            // box that is not shown.
            if (!view.IsSectionBoxActive)
                throw new InvalidOperationException("当前三维视图未启用剖面框，请先在视图属性中开启剖面框。");

            BoundingBoxXYZ bb = view.GetSectionBox();
            if (bb == null)
                throw new InvalidOperationException("无法获取剖面框数据。");

            // Revit 内部单位为英尺，转换为米
            const double feetToMeters = 0.3048;

            // Min and Max are in the box's local frame given by this transform. Lengths are
            // scaled, for example 10 ft becomes 3.048 m, while the basis vectors are copied
            // unscaled.
            Transform t = bb.Transform;
            return new SectionBoxData
            {
                ViewName = view.Name,
                MinX = bb.Min.X * feetToMeters,
                MinY = bb.Min.Y * feetToMeters,
                MinZ = bb.Min.Z * feetToMeters,
                MaxX = bb.Max.X * feetToMeters,
                MaxY = bb.Max.Y * feetToMeters,
                MaxZ = bb.Max.Z * feetToMeters,
                Transform = new TransformData
                {
                    OriginX = t.Origin.X * feetToMeters,
                    OriginY = t.Origin.Y * feetToMeters,
                    OriginZ = t.Origin.Z * feetToMeters,
                    BasisXX = t.BasisX.X, BasisXY = t.BasisX.Y, BasisXZ = t.BasisX.Z,
                    BasisYX = t.BasisY.X, BasisYY = t.BasisY.Y, BasisYZ = t.BasisY.Z,
                    BasisZX = t.BasisZ.X, BasisZY = t.BasisZ.Y, BasisZZ = t.BasisZ.Z
                }
            };
        }

        /// <summary>
        /// 根据 SectionBoxData 构建 BoundingBoxXYZ（Revit 内部单位：英尺）
        /// </summary>
        public static BoundingBoxXYZ BuildBoundingBox(SectionBoxData data)
        {
            const double feetToMeters = 0.3048;

            // CreateTranslation gives an identity basis at the converted origin, for example 3.048
            // m becomes 10 ft. The following lines then overwrite the basis with the stored
            // rotation.
            Transform t = Transform.CreateTranslation(new XYZ(
                data.Transform.OriginX / feetToMeters,
                data.Transform.OriginY / feetToMeters,
                data.Transform.OriginZ / feetToMeters));

            t.BasisX = new XYZ(data.Transform.BasisXX, data.Transform.BasisXY, data.Transform.BasisXZ);
            t.BasisY = new XYZ(data.Transform.BasisYX, data.Transform.BasisYY, data.Transform.BasisYZ);
            t.BasisZ = new XYZ(data.Transform.BasisZX, data.Transform.BasisZY, data.Transform.BasisZZ);

            return new BoundingBoxXYZ
            {
                Min = new XYZ(data.MinX / feetToMeters, data.MinY / feetToMeters, data.MinZ / feetToMeters),
                Max = new XYZ(data.MaxX / feetToMeters, data.MaxY / feetToMeters, data.MaxZ / feetToMeters),
                Transform = t
            };
        }

        /// <summary>
        /// 以指定模板视图为基础，创建新的 3D 视图并应用剖面框
        /// </summary>
        public static View3D Create3DViewWithSectionBox(Document doc, SectionBoxData data, ElementId templateViewId = null)
        {
            View3D newView;

            // A null id, or an id whose element is not a View3D, falls through to creating a fresh
            // isometric view.
            if (templateViewId != null && doc.GetElement(templateViewId) is View3D templateView)
            {
                ElementId duplicatedId = templateView.Duplicate(ViewDuplicateOption.Duplicate);
                newView = doc.GetElement(duplicatedId) as View3D;
                if (newView == null)
                    throw new InvalidOperationException("复制模板视图失败。");
            }
            else
            {
                // 创建默认 3D 等轴测视图
                ViewFamilyType vft = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(v => v.ViewFamily == ViewFamily.ThreeDimensional);

                // The first three-dimensional ViewFamilyType found is used. A project with none
                // cannot get a new view.
                if (vft == null)
                    throw new InvalidOperationException("当前项目没有三维视图类型。");

                newView = View3D.CreateIsometric(doc, vft.Id);
            }

            // 命名（确保唯一）
            string baseName = data.Name;
            string viewName = baseName;
            // The counter is incremented before use, so the first suffix tried is "(2)". If "A"
            // and "A (2)" exist, the view becomes "A (3)".
            int i = 1;
            while (NameExists(doc, viewName))
            {
                i++;
                viewName = $"{baseName} ({i})";
            }
            // Set only after the loop, so the name does not clash with any existing View3D name.
            newView.Name = viewName;

            // 应用剖面框
            BoundingBoxXYZ bb = BuildBoundingBox(data);
            // Duplicated template views also get their box replaced here, whatever box the
            // template had.
            newView.SetSectionBox(bb);

            return newView;
        }

        /// <summary>
        /// 将剖面框应用到指定 3D 视图（修改当前视图）
        /// </summary>
        public static void ApplySectionBoxToView(View3D view, SectionBoxData data)
        {
            // Unlike Create3DViewWithSectionBox, this changes the given view in place and creates
            // nothing.
            BoundingBoxXYZ bb = BuildBoundingBox(data);
            view.SetSectionBox(bb);
        }

        private static bool NameExists(Document doc, string name)
        {
            // Uses exact string comparison over every View3D element in the document.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .Any(v => v.Name == name);
        }
    }
}
