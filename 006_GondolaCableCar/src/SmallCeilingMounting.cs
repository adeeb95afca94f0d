/*
 * Works out where a ceiling-hung small structure rests on the roof and when that roof still holds
 * it, and provides audio mixing helpers. Bearings lists the roof cells that carry the structure;
 * Supported tests them, and ProtectedRoof adds a wider roof block for single towers. PlacementRole
 * turns a double tower placed close to a ceiling single-tower station into an Entry. SmallAudioMix
 * tells whether a local point is inside the cabin and scales sound by speed.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar
{
    internal static class SmallCeilingMounting
    {
        /// <summary>
        /// The bearings come first. Then, for ceiling single towers, the local box x -3..3, z
        /// -4..4, y 1..2 adds 7×9×2 = 126 cells, which cover the bearings again, so positions can
        /// repeat.
        /// </summary>
        internal static IEnumerable<BlockPos> ProtectedRoof(SmallStructureRecord structure)
        {
            foreach (var bearing in Bearings(structure)) yield return bearing;
            if (!structure.CeilingMounted)
            {
                yield break;
            }
            if (structure.Kind != SmallStructureKind.SingleTower)
            {
                yield break;
            }
            for (int x = -3; x <= 3; x++) for (int z = -4; z <= 4; z++) for (int y = 1; y <= 2; y++)
            {
                Vec3d p = SmallStructureGeometry.LocalToWorld(structure, x, y, z);
                yield return new BlockPos((int)Math.Floor(p.X), (int)Math.Floor(p.Y), (int)Math.Floor(p.Z), structure.Dimension);
            }
        }

        internal static bool UseSharedSupport(ItemStack stack, EntityAgent actor) => false;

        /// <summary>
        /// A single tower hangs from (0,1,-2) and (0,1,2); every other kind hangs from (-2,1,0),
        /// (0,1,0) and (2,1,0). A structure that is not ceiling-mounted has no bearings.
        /// </summary>
        internal static IEnumerable<BlockPos> Bearings(SmallStructureRecord structure)
        {
            if (!structure.CeilingMounted) yield break;
            var xs = structure.Kind == SmallStructureKind.SingleTower ? new[] { 0 } : new[] { -2, 0, 2 };
            var zs = structure.Kind == SmallStructureKind.SingleTower ? new[] { -2, 2 } : new[] { 0 };
            foreach (var x in xs) foreach (var z in zs)
            {
                Vec3d point = SmallStructureGeometry.LocalToWorld(structure, x, 1, z);
                yield return new BlockPos((int)Math.Floor(point.X), (int)point.Y, (int)Math.Floor(point.Z), structure.Dimension);
            }
        }

        internal static bool Supported(IWorldAccessor world, SmallStructureRecord structure)
        {
            foreach (var position in Bearings(structure))
            {
                // An unloaded chunk counts as unsupported, as does an air block or a block whose
                // bottom face is not solid.
                if (world.BlockAccessor.GetChunkAtBlockPos(position) is null) return false;
                var block = world.BlockAccessor.GetBlock(position);
                if (block.Id == 0 || !block.SideSolid[BlockFacing.DOWN.Index]) return false;
            }
            // A structure with no bearings, one not mounted on the ceiling, is always supported.
            return true;
        }

        internal static SmallStructureKind PlacementRole(SmallStructureKind kind, bool ceiling,
            SmallStructureRecord? station, int x, int z, int dimension)
        {
            // Uses the squared horizontal distance, with a limit of 6 blocks: dx=4, dz=4 gives 32
            // and qualifies; dx=5, dz=4 gives 41 and does not.
            bool centre = ceiling && kind == SmallStructureKind.DoubleTower && station?.CeilingMounted == true &&
                station.Kind == SmallStructureKind.SingleTower && station.Dimension == dimension &&
                Math.Pow(station.X - x, 2) + Math.Pow(station.Z - z, 2) <= 36;
            return centre ? SmallStructureKind.Entry : kind;
        }
    }

    internal static class SmallAudioMix
    {
        /// <summary>
        /// Local box: |x| &lt; 0.75, |z| &lt; 1.125, and y from -0.1 (inclusive) to 2.5
        /// (exclusive).
        /// </summary>
        internal static bool Inside(Vec3d local) => Math.Abs(local.X) < 0.75 &&
            Math.Abs(local.Z) < 1.125 && local.Y >= -.1 && local.Y < 2.5;
        /// <summary>
        /// A speed of 3 gives 0.5, and 6 or more gives 1 in either direction; NaN and infinities
        /// give 0.
        /// </summary>
        internal static float SpeedFactor(double speed) => double.IsFinite(speed) ? (float)Math.Clamp(Math.Abs(speed) / 6, 0, 1) : 0;
        /// <summary>
        /// Speeds of 0.03 or less, in either direction, count as stopped.
        /// </summary>
        internal static bool Moving(double speed) => double.IsFinite(speed) && Math.Abs(speed) > .03;
        internal static bool Moving(SmallCircuitRecord circuit) => !circuit.MotionPaused && Moving(circuit.Speed);
    }
}
