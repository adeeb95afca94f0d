// Stand-in of the maker's type ArcanumLib.Geometry.RangeExtensions: distance checks between entities and points.
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace ArcanumLib.Geometry
{
    public static class RangeExtensions
    {
        /// <summary>True when the point lies within range (3D distance) of the other point.</summary>
        public static bool IsWithinRange(this Vec3d point, Vec3d other, double range)
        {
            if (point == null || other == null) return false;
            double dx = point.X - other.X, dy = point.Y - other.Y, dz = point.Z - other.Z;
            return dx * dx + dy * dy + dz * dz <= range * range;
        }

        /// <summary>True when the entity stands within range of the point.</summary>
        public static bool IsWithinRange(this Entity entity, Vec3d point, double range)
            => entity?.Pos != null && entity.Pos.XYZ.IsWithinRange(point, range);
    }
}
