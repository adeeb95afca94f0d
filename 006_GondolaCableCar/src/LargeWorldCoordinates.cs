using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar
{
    // Each dimension owns a 32768-block vertical slab; entity positions are relative to it.
    internal static class LargeWorldCoordinates
    {
        internal static Vec3d Internal(Vec3d local, int dimension)
        {
            // For example, local Y 64 in dimension 2 becomes internal Y 64 + 65536 = 65600.
            return new Vec3d(local.X, local.Y + dimension * 32768d, local.Z);
        }

        internal static Vec3d Internal(BlockPos block) { return block.ToVec3d(); }

        /// <summary>The internal position half a block above the floor of a house cell, turned with the cabin.</summary>
        internal static Vec3d Cell(LargeHouseCell cell, EntityPos cabin)
        {
            double floor = LargeHouseWallFixtures.Floor(cell), z = LargeHouseWallFixtures.Z(cell), x = LargeHouseLayout.X(cell);
            double cos = System.Math.Cos(cabin.Yaw), sin = System.Math.Sin(cabin.Yaw);
            return new Vec3d(cabin.X + x * cos - z * sin, cabin.InternalY + floor + 0.5, cabin.Z + x * sin + z * cos);
        }

        /// <summary>
        /// Floor rather than truncation keeps negative X and Z on the correct block; -0.5 gives -1,
        /// not 0.
        /// </summary>
        internal static BlockPos Block(Vec3d internalPoint, int dimension)
        {
            return new BlockPos((int)System.Math.Floor(internalPoint.X),
                (int)System.Math.Floor(internalPoint.Y - dimension * 32768d),
                (int)System.Math.Floor(internalPoint.Z), dimension);
        }

        /// <summary>
        /// The dimension comes from the position itself, so its Dimension must already be set
        /// before this call.
        /// </summary>
        internal static void SetInternal(EntityPos position, Vec3d point)
        {
            position.SetPos(point.X, point.Y - position.Dimension * 32768d, point.Z);
        }
    }
}
