using System;
using ArcanumLib;
using ArcanumLib.Particles;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest;

namespace VsQuest
{
    public abstract class ActiveAbilityEffectBase : IAbilityEffect
    {
        public abstract string Type { get; }

        /// <summary>
        /// Applies the active ability effect.
        /// </summary>
        public abstract void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect);

        /// <summary>
        /// Helper to get a typed parameter from context or effect.
        /// </summary>
        protected T GetParam<T>(AbilityContext ctx, AbilityEffect effect, string key, T defaultValue = default)
        {
            // First check resolved params from context
            if (ctx?.ResolvedParams != null && ctx.ResolvedParams.TryGetValue(key, out float val))
            {
                // Resolved params are stored as floats, so an int parameter is truncated toward
                // zero by ChangeType (2.9 becomes 2); a type that float can't convert to falls
                // back to the default instead of throwing.
                try { return (T)Convert.ChangeType(val, typeof(T)); }
                catch { return defaultValue; }
            }
            // Fall back to effect arg
            return effect == null ? defaultValue : effect.GetArg<T>(key, defaultValue);
        }

        /// <summary>
        /// Parses an "r,g,b" or "r,g,b,a" color string into a VS ARGB int.
        /// Returns <c>-1</c> if the string is null/empty/malformed.
        /// </summary>
        public static int ParseColor(string colorStr)
        {
            if (string.IsNullOrWhiteSpace(colorStr)) return -1;
            var parts = colorStr.Split(',');
            if (parts.Length >= 3 && int.TryParse(parts[0], out int r) && int.TryParse(parts[1], out int g) && int.TryParse(parts[2], out int b))
            {
                // Alpha is optional; a missing or unparsable fourth part gives a fully opaque
                // colour.
                int a = parts.Length >= 4 && int.TryParse(parts[3], out int parsedA) ? parsedA : 255;
                // Components are cast to byte, so values outside 0..255 wrap instead of clamping
                // (256 becomes 0, -1 becomes 255).
                return ColorUtil.ToRgba((byte)a, (byte)r, (byte)g, (byte)b);
            }
            // Fewer than three parts or a non-integer in r, g or b gives -1, the same result as an
            // empty string.
            return -1;
        }

        /// <summary>
        /// Check if target is an NPC (not a player).
        /// </summary>
        protected bool IsNpc(EntityAgent agent) => AbilityConditionHelper.IsNpc(agent);

        /// <summary>
        /// Get server API from context.
        /// </summary>
        protected ICoreServerAPI GetSapi(AbilityContext ctx)
        {
            return ctx?.Sapi;
        }

        /// <summary>
        /// Get source position from context.
        /// </summary>
        protected Vec3d GetSourcePos(AbilityContext ctx)
        {
            return ctx?.Source?.Pos?.XYZ;
        }

        /// <summary>
        /// Finds a standing spot near <paramref name="startY"/> at (<paramref name="x"/>,
        /// <paramref name="z"/>) without entity context, using the block-only search.
        /// </summary>
        public static bool FindSafeGround(IWorldAccessor world, int dim, double x, double z, double startY, out double y)
        {
            // Without an entity this always takes the block-only search; the 2 and 4 limits are
            // never used on that path.
            return FindSafeGround(world, dim, x, z, startY, null, 2, 4, out y);
        }

        /// <summary>
        /// Entity-aware safe-ground search. The search window is given per call rather than hardcoded.
        /// </summary>
        /// <param name="maxDrop">How far below the start Y to look (e.g. a dash's fall potential).</param>
        /// <param name="maxRise">How far above the start Y to look (stepping up a course).</param>
        /// <param name="forEntity">When non-null, candidates are tested with the entity's selection box
        /// via <see cref="CollisionTester.IsColliding(IBlockAccessor, Cuboidf, Vec3d, bool)"/>. When null,
        /// a block-only search is used.</param>
        /// <returns>False means no real ground was found and the caller should fall back to its own placement.</returns>
        public static bool FindSafeGround(
            IWorldAccessor world,
            int dim,
            double x,
            double z,
            double startY,
            Entity forEntity,
            double maxDrop,
            double maxRise,
            out double y)
        {
            y = startY;
            var blockAccessor = world?.BlockAccessor;
            if (blockAccessor == null) return false;

            var ct = world.CollisionTester;
            var box = forEntity?.OriginSelectionBox;
            // The box test needs both the tester and the entity's selection box, so a null entity
            // or box drops to the block-only search.
            if (ct == null || box == null)
            {
                return FindSafeGroundLegacy(world, dim, x, z, startY, out y);
            }

            // The search moves in half-block steps, so a drop of 1.2 gives ceil(2.4) = 3 steps
            // down; a negative limit is treated as zero.
            int stepsDown = (int)Math.Ceiling(Math.Max(0, maxDrop) / 0.5);
            int stepsUp = (int)Math.Ceiling(Math.Max(0, maxRise) / 0.5);
            // The loop runs to the larger of the two counts, and each direction stops probing once
            // its own count is used up.
            int totalSteps = Math.Max(stepsDown, stepsUp);

            // Down and up probes alternate at the same distance, so the nearest fit wins and a tie
            // goes to the lower spot.
            for (int i = 0; i <= totalSteps; i++)
            {
                // Check downwards first -- stepping off an edge is the most common case.
                if (i <= stepsDown)
                {
                    double candidateDown = startY - i * 0.5;
                    if (TryStandOnFloor(world, dim, x, z, candidateDown, ct, box, out y)) return true;
                }
                // i == 0 is the same for both directions, so only probe up for i > 0.
                if (i > 0 && i <= stepsUp)
                {
                    double candidateUp = startY + i * 0.5;
                    if (TryStandOnFloor(world, dim, x, z, candidateUp, ct, box, out y)) return true;
                }
            }
            // When nothing fits, y is left at the last candidate tried, not at startY, so callers
            // must check the return value before using it.
            return false;
        }

        /// <summary>
        /// A candidate Y is a valid floor when the box fits there (no collision) AND the
        /// block directly beneath it is a solid support.
        /// </summary>
        private static bool TryStandOnFloor(
            IWorldAccessor world,
            int dim,
            double x,
            double z,
            double candidateY,
            CollisionTester ct,
            Cuboidf box,
            out double y)
        {
            y = candidateY;
            // Negative heights are rejected before any collision query.
            if (candidateY < 0) return false;

            var blockAccessor = world.BlockAccessor;
            var pos = new Vec3d(x, candidateY, z);

            // "Fits" check: the entity's box does not collide at this Y.
            if (ct.IsColliding(blockAccessor, box, pos, false)) return false;

            // "Has a floor" check: top of the block directly beneath the box must be solid.
            var below = new Vec3d(x, candidateY - 0.5, z);
            // Shifting the box down half a block must hit something; if it hits nothing, the
            // candidate is floating and is rejected.
            if (ct.IsColliding(blockAccessor, box, below, false))
            {
                // The small offset makes a candidate that sits exactly on a block boundary, such
                // as 64.0, check block 63 under it rather than block 64 itself.
                int floorY = (int)Math.Floor(candidateY - 0.001);
                if (floorY < 0) return false;
                // Casting to int truncates toward zero, so for negative x or z this reads the
                // block one column over from where a floor cast would land.
                var floorBlock = blockAccessor.GetBlock(new BlockPos((int)x, floorY, (int)z, dim));
                if (floorBlock is { BlockId: not 0 } && floorBlock.SideSolid[BlockFacing.UP.Index])
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Block-only search used when no entity context is available. Settles on a solid block's top
        /// with two free blocks above it.
        /// </summary>
        private static bool FindSafeGroundLegacy(IWorldAccessor world, int dim, double x, double z, double startY, out double y)
        {
            y = startY;
            var startPos = new BlockPos((int)x, (int)y, (int)z, dim);
            var startBlock = world.BlockAccessor.GetBlock(startPos);

            // When the start block already has a solid top, the scan is skipped and the spot on
            // top of it is returned with no headroom check.
            if (startBlock == null || startBlock.BlockId == 0 || !startBlock.SideSolid[BlockFacing.UP.Index])
            {
                // Scans from two blocks below to four above the start, taking the lowest
                // solid-topped block that has two empty blocks above it.
                for (int offset = -2; offset <= 4; offset++)
                {
                    var testPos = new BlockPos((int)x, (int)y + offset, (int)z, dim);
                    var testBlock = world.BlockAccessor.GetBlock(testPos);

                    if (testBlock != null && testBlock.BlockId != 0 && testBlock.SideSolid[BlockFacing.UP.Index])
                    {
                        double finalY = y + offset + 1;
                        var floorPos = new BlockPos((int)x, (int)finalY, (int)z, dim);
                        var headPos = new BlockPos((int)x, (int)finalY + 1, (int)z, dim);
                        var floorBlock = world.BlockAccessor.GetBlock(floorPos);
                        var headBlock = world.BlockAccessor.GetBlock(headPos);

                        // A null block counts as empty here, the same as air.
                        if ((floorBlock == null || floorBlock.BlockId == 0) && (headBlock == null || headBlock.BlockId == 0))
                        {
                            y = finalY;
                            return true;
                        }
                    }
                }
                return false;
            }
            // Lands on top of the start block; the fractional part of startY is dropped.
            y = (int)y + 1;
            return true;
        }
    }
}
