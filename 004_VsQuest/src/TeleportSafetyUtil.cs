/*
 * Finds a spot near a center point where an entity can stand without being embedded in blocks.
 * FindSafeLandingSpot samples random points in a ring around the center. At each point it walks
 * down from just above the center's block row. At each level it asks IsSolid whether the layer
 * below holds a colliding block, and BoxFree whether the entity's full height is clear. Both probe
 * the sampled column plus four corners offset by half the entity width. Both reduce to
 * HasCollision.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace VsQuest
{
    /// <summary>
    /// Shared non-suffocation destination search for server-side teleports.
    /// </summary>
    public static class TeleportSafetyUtil
    {
        /// <summary>
        /// Finds a block-aligned foot position with solid ground below and collider-free space for the entity's collision box.
        /// Returns null if nothing safe found in <paramref name="attempts"/> random samples.
        /// </summary>
        public static Vec3d FindSafeLandingSpot(IWorldAccessor world, Entity entity, Vec3d center, double minDist, double maxDist, Random rand, int attempts = 10, int groundSearchDepth = 8)
        {
            IBlockAccessor accessor = world?.BlockAccessor;
            // Missing inputs yield null rather than an exception.
            if (accessor == null || entity == null || center == null || rand == null) return null;

            Cuboidf box = entity.CollisionBox;
            // Height is at least one block and defaults to two without a collision box; a
            // 1.85-tall box gives 1.85, so heightBlocks becomes 2.
            double height = box != null ? Math.Max(1.0, box.Y2 - box.Y1) : 2.0;
            // Uses the wider horizontal side with a 0.05 margin, floored at 0.2; a 0.6-wide box
            // gives 0.25.
            double halfWidth = box != null ? Math.Max(0.2, (Math.Max(box.X2 - box.X1, box.Z2 - box.Z1) * 0.5) - 0.05) : 0.4;
            int heightBlocks = (int)Math.Ceiling(height);
            // Starting one row above the center's block lets a center resting on ground still find
            // that surface.
            int foot = (int)Math.Floor(center.Y) + 1;
            // Example: center Y 100.4 with depth 8 gives foot 101 and minY 93, unless sea level
            // minus 10 is higher.
            int minY = Math.Max(world.SeaLevel - 10, foot - groundSearchDepth);

            for (int i = 0; i < attempts; i++)
            {
                double angle = rand.NextDouble() * Math.PI * 2.0;
                // If maxDist is below minDist the spread clamps to zero, so radius is exactly
                // minDist.
                double radius = minDist + rand.NextDouble() * Math.Max(0.0, maxDist - minDist);
                double x = center.X + Math.Cos(angle) * radius;
                double z = center.Z + Math.Sin(angle) * radius;

                // Scanning top-down returns the highest qualifying level for each sample.
                for (int y = foot; y >= minY; y--)
                {
                    if (!IsSolid(accessor, x, z, y - 1, halfWidth)) continue;
                    if (!BoxFree(accessor, x, z, y, heightBlocks, halfWidth)) continue;
                    // Y is block-aligned while X and Z keep the sample's fractional values.
                    return new Vec3d(x, y, z);
                }
            }

            return null;
        }

        private static bool BoxFree(IBlockAccessor accessor, double x, double z, int feetY, int heightBlocks, double halfWidth)
        {
            for (int yOff = 0; yOff < heightBlocks; yOff++)
            {
                int y = feetY + yOff;
                if (!IsFreeAt(accessor, x, y, z)) return false;
                if (!IsFreeAt(accessor, x + halfWidth, y, z + halfWidth)) return false;
                if (!IsFreeAt(accessor, x + halfWidth, y, z - halfWidth)) return false;
                if (!IsFreeAt(accessor, x - halfWidth, y, z + halfWidth)) return false;
                if (!IsFreeAt(accessor, x - halfWidth, y, z - halfWidth)) return false;
            }
            return true;
        }

        private static bool IsFreeAt(IBlockAccessor accessor, double x, int y, double z)
        {
            return !HasCollision(accessor, new BlockPos((int)Math.Floor(x), y, (int)Math.Floor(z)));
        }

        private static bool IsSolid(IBlockAccessor accessor, double x, double z, int y, double halfWidth)
        {
            if (HasCollision(accessor, new BlockPos((int)Math.Floor(x), y, (int)Math.Floor(z)))) return true;
            if (HasCollision(accessor, new BlockPos((int)Math.Floor(x + halfWidth), y, (int)Math.Floor(z + halfWidth)))) return true;
            if (HasCollision(accessor, new BlockPos((int)Math.Floor(x + halfWidth), y, (int)Math.Floor(z - halfWidth)))) return true;
            if (HasCollision(accessor, new BlockPos((int)Math.Floor(x - halfWidth), y, (int)Math.Floor(z + halfWidth)))) return true;
            if (HasCollision(accessor, new BlockPos((int)Math.Floor(x - halfWidth), y, (int)Math.Floor(z - halfWidth)))) return true;
            return false;
        }

        private static bool HasCollision(IBlockAccessor accessor, BlockPos pos)
        {
            Block block = accessor.GetBlock(pos);
            // Block id 0 and blocks without collision boxes count as passable.
            if (block == null || block.BlockId == 0) return false;
            Cuboidf[] boxes = block.GetCollisionBoxes(accessor, pos);
            return boxes != null && boxes.Length > 0;
        }
    }
}
