/*
 * Defines an axis-aligned work-area box on X and Y, with an optional Z range, for testing whether
 * another box's bounds overlap it.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit;

namespace ReportConvertPluginPro.Services
{
    public struct AreaBox
    {
        public double MinX;
        public double MinY;
        public double MaxX;
        public double MaxY;
        public double MinZ;
        public double MaxZ;
        public bool LimitZ;

        public AreaBox(double minX, double minY, double maxX, double maxY, double minZ = 0, double maxZ = 0, bool limitZ = false)
        {
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
            MinZ = minZ;
            MaxZ = maxZ;
            LimitZ = limitZ;
        }

        /// <summary>
        /// Tests each axis separately, and any axis where the ranges fail to overlap rejects the
        /// box. The intervals are closed, so touching edges count: with MaxX 10 and minX 10 the X
        /// test passes. Z is ignored unless LimitZ is set, and the constructor leaves it unset by
        /// default.
        /// </summary>
        public bool IntersectsAABB(double minX, double minY, double maxX, double maxY, double minZ, double maxZ)
        {
            if (maxX < MinX || minX > MaxX) return false;
            if (maxY < MinY || minY > MaxY) return false;
            if (LimitZ)
            {
                if (maxZ < MinZ || minZ > MaxZ) return false;
            }
            return true;
        }
    }
}
