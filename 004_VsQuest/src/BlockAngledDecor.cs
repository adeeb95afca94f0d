/*
 * Lets a decorative block turn a little toward the player who places it, on top of its "side"
 * variant. After a normal placement, BlockAngledDecor works out the angle from the block centre to
 * the player, snaps it to 22.5° steps, takes its difference from the variant's facing, and stores
 * it on BlockEntityAngledDecor. The block entity saves that offset, and on the client it draws a
 * rotated copy of the default block mesh whenever the offset is not close to zero.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace VsQuest
{
    public class BlockAngledDecor : Block
    {
        /// <summary>
        /// One snap step of PI/8 radians (22.5°); the final offset is limited to two steps either
        /// way.
        /// </summary>
        private const float Step = GameMath.PI / 8f;

        public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
        {
            bool placed = base.DoPlaceBlock(world, byPlayer, blockSel, byItemStack);
            // Without a player entity there is no position to turn toward, so the block stays at
            // its variant's facing.
            if (!placed || byPlayer?.Entity == null) return placed;

            BlockEntityAngledDecor be = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityAngledDecor;
            if (be != null)
            {
                be.AngleOffset = ComputeOffset(byPlayer.Entity.Pos, blockSel.Position);
                // Sends the new offset to clients so they redraw the mesh.
                be.MarkDirty(true);
            }
            return placed;
        }

        private float ComputeOffset(EntityPos playerPos, BlockPos pos)
        {
            double dx = playerPos.X - (pos.X + 0.5);
            double dz = playerPos.Z - (pos.Z + 0.5);
            float angleToPlayer = (float)Math.Atan2(dx, dz);
            // Example: an angle of 0.5 rad divided by 0.3927 gives 1.27, which rounds to 1, so the
            // angle snaps to 0.3927 (22.5°).
            float snapped = (float)Math.Round(angleToPlayer / Step) * Step;

            BlockFacing facing = BlockFacing.FromCode(Variant["side"]);
            // Blocks whose "side" variant does not name a facing get no turn.
            if (facing == null) return 0f;

            float facingAngle = (float)Math.Atan2(facing.Normalf.X, facing.Normalf.Z);
            float offset = GameMath.AngleRadDistance(facingAngle, snapped);
            // Example: a difference of PI/2 between the facing and the player is more than the
            // limit and is cut to a magnitude of PI/4 (45°).
            return GameMath.Clamp(offset, -2 * Step, 2 * Step);
        }
    }

    public class BlockEntityAngledDecor : BlockEntity
    {
        public float AngleOffset = 0f;

        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            // Offsets under 0.001 rad, and any non-client side, use the plain default tesselation.
            if (Math.Abs(AngleOffset) < 0.001f || Api as ICoreClientAPI is not ICoreClientAPI capi)
                return base.OnTesselation(mesher, tessThreadTesselator);

            // Rotation is applied to a clone, so the mesh returned by GetDefaultBlockMesh is left
            // unchanged.
            MeshData mesh = capi.TesselatorManager.GetDefaultBlockMesh(Block)?.Clone();
            if (mesh == null) return base.OnTesselation(mesher, tessThreadTesselator);
            mesh.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0, AngleOffset, 0);
            mesher.AddMeshData(mesh);
            // Returning true means the rotated mesh takes the place of the default block mesh.
            return true;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetFloat("angleOffset", AngleOffset);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            float before = AngleOffset;
            // A missing key reads as 0, which means no turn.
            AngleOffset = tree.GetFloat("angleOffset");
            // Redraws on the client only when the loaded offset actually changed.
            if (Api?.Side == EnumAppSide.Client && Math.Abs(before - AngleOffset) > 0.001f)
                MarkDirty(true);
        }
    }
}
