// Stand-in of the maker's type ArcanumLib.Geometry.PositionUtils: random points around a centre and floor search in a block column.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace ArcanumLib.Geometry
{
    public static class PositionUtils
    {
        /// <summary>A point on the horizontal ring between minRadius and maxRadius around center, same height.</summary>
        public static Vec3d GetRandomHorizontalOffset(Vec3d center, double minRadius, double maxRadius, Random rand)
        {
            if (center == null) return null;
            rand ??= new Random();
            double angle = rand.NextDouble() * Math.PI * 2;
            double dist = minRadius + rand.NextDouble() * Math.Max(0, maxRadius - minRadius);
            return new Vec3d(center.X + Math.Cos(angle) * dist, center.Y, center.Z + Math.Sin(angle) * dist);
        }

        public static Vec3d GetRandomHorizontalOffset(Entity entity, double minRadius, double maxRadius, Random rand)
            => entity?.Pos == null ? null : GetRandomHorizontalOffset(entity.Pos.XYZ, minRadius, maxRadius, rand);

        private static bool Solid(Block b) => b != null && b.BlockId != 0 && !b.IsLiquid() && b.Replaceable < 6000;
        private static bool Free(Block b) => b == null || b.BlockId == 0 || b.Replaceable >= 6000;

        /// <summary>
        /// Nearest y within maxDelta of anchorY in the column of pos where a solid block has two free blocks above;
        /// feetY is the y just above the solid block.
        /// </summary>
        public static bool TryFindLocalFloor(IBlockAccessor ba, BlockPos pos, int anchorY, int maxDelta, out int feetY)
        {
            feetY = anchorY;
            if (ba == null || pos == null) return false;
            for (int d = 0; d <= maxDelta; d++)
            {
                foreach (int y in d == 0 ? new[] { anchorY } : new[] { anchorY - d, anchorY + d })
                {
                    var below = ba.GetBlock(new BlockPos(pos.X, y - 1, pos.Z, pos.dimension));
                    var feet = ba.GetBlock(new BlockPos(pos.X, y, pos.Z, pos.dimension));
                    var head = ba.GetBlock(new BlockPos(pos.X, y + 1, pos.Z, pos.dimension));
                    if (Solid(below) && Free(feet) && Free(head)) { feetY = y; return true; }
                }
            }
            return false;
        }

        /// <summary>A random standing spot on the ground between minDist and maxDist around the entity.</summary>
        public static bool TryGetRandomGroundPositionAround(Entity entity, double minDist, double maxDist, IBlockAccessor ba, Random rand, ref Vec3d pos)
        {
            if (entity?.Pos == null || ba == null) return false;
            for (int attempt = 0; attempt < 8; attempt++)
            {
                var p = GetRandomHorizontalOffset(entity.Pos.XYZ, minDist, maxDist, rand);
                var col = new BlockPos((int)Math.Floor(p.X), 0, (int)Math.Floor(p.Z), entity.Pos.Dimension);
                if (TryFindLocalFloor(ba, col, (int)Math.Floor(entity.Pos.Y), 8, out int feetY))
                {
                    pos = new Vec3d(col.X + 0.5, feetY, col.Z + 0.5);
                    return true;
                }
            }
            return false;
        }
    }
}
