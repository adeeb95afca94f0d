/*
 * Finds which wear part of a structure the player's crosshair is on and returns that part's info
 * text. Info checks that the current selection is this block, then resolves it to the block entity
 * that holds the wear. Pick then maps the hit point into that owner's unrotated frame and chooses
 * the nearest part whose hit volume contains the point. An empty string or -1 means no part was
 * found.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar {
    internal static partial class RollerInteraction {
        internal static string Info(
            IWorldAccessor world,
            BlockPos pos,
            IPlayer player) {
            BlockSelection selection = player.CurrentBlockSelection;
            GondolaRollerWear wear = GondolaCableCarModSystem.For(world)?.RollerWear;
            // Empty unless a wear system exists, the selection is this exact block, and an exact
            // hit point is available, since Pick needs that point.
            if (wear == null || !(selection?.Position?.Equals(pos) ?? false)
                || selection.HitPosition == null) {
                return string.Empty;
            }
            BlockEntity owner = Resolve(world, pos);
            if (owner == null) return string.Empty;
            int part = Pick(GondolaRollerWear.Locations(owner),
                pos.ToVec3d().Add(selection.HitPosition),
                GondolaRollerWear.Origin(owner),
                GondolaRollerWear.Heading(owner));
            return part >= 0 ? wear.Info(owner, part, player) : string.Empty;
        }

        /// <summary>
        /// Tries a cable node first, then a small or medium structure block's record position, then
        /// a large structure's site controller; the first non-null entity found is returned.
        /// </summary>
        private static BlockEntity Resolve(IWorldAccessor world, BlockPos pos) {
            BlockEntity owner = GondolaUtil.ResolveCableNode(world, pos);
            if (owner == null
                && world.BlockAccessor.GetBlockEntity(pos) is BlockEntitySmallStructure small
                && small.Structure is SmallStructureRecord structure) {
                owner = world.BlockAccessor.GetBlockEntity(
                    new BlockPos(structure.X, structure.Y, structure.Z, structure.Dimension));
            }
            if (owner == null
                && world.BlockAccessor.GetBlockEntity(pos) is BlockEntityMediumLoopStructure loop
                && loop.Structure is MediumLoopStructureRecord medium) {
                owner = world.BlockAccessor.GetBlockEntity(
                    new BlockPos(medium.X, medium.Y, medium.Z, medium.Dimension));
            }
            if (owner == null
                && world.BlockAccessor.GetBlockEntity(pos) is BlockEntityLargeSingleStructure site
                && site.Owner is LargeSingleBlockOwner large) {
                owner = world.BlockAccessor.GetBlockEntity(
                    ConstructionSiteGeometry.Controller(large.SiteView()));
            }
            return owner;
        }

        internal static int Pick(
            RollerWearLocation[] locations,
            Vec3d hit,
            BlockPos origin,
            float heading) {
            // Offsets the hit from the origin block's centre and rotates it by minus the heading
            // in degrees. Example: heading 90 and a hit one block east of centre (dx 1, dz 0) give
            // cos 0 and sin −1, so x 0 and z 1. The y value stays relative to the origin block's
            // bottom.
            double radians = -heading * Math.PI / 180;
            double cos = Math.Cos(radians), sin = Math.Sin(radians);
            double dx = hit.X - origin.X - 0.5, dz = hit.Z - origin.Z - 0.5;
            double x = cos * dx + sin * dz, z = -sin * dx + cos * dz;
            double y = hit.Y - origin.Y;
            int part = -1;
            double best = double.MaxValue;
            for (int index = 0; index < locations.Length; index++) {
                RollerWearLocation part0 = locations[index];
                double dx0 = x - part0.Center.X, dy = y - part0.Center.Y, dz0 = z - part0.Center.Z;
                // Turnaround parts are a flat disc of the part's Radius, 0.35 up and down. Other
                // wheels are a cylinder along x, 0.65 to each side, with radius 0.75 in y and z.
                bool inside = part0.Turnaround
                    ? Math.Abs(dy) <= 0.35 && dx0 * dx0 + dz0 * dz0 <= part0.Radius * part0.Radius
                    : Math.Abs(dx0) <= 0.65 && dy * dy + dz0 * dz0 <= 0.75 * 0.75;
                double distance = dx0 * dx0 + dy * dy + dz0 * dz0;
                // Among the parts that contain the hit, the smallest squared distance to a centre
                // wins; on a tie the earlier index is kept.
                if (inside && distance < best) { part = index; best = distance; }
            }
            return part;
        }
    }
}
