/*
 * Makes an invisible filler block stand in for whichever owning block claims its cell. Selection
 * and collision boxes are gathered through the filler's block entity from the owner and any
 * sharers, and interaction, breaking, sounds, names, info, help, picking, retention and attachment
 * are answered by an owner's block. AimedOwner maps a selection box index onto the owner whose
 * boxes it falls in, and ToOwner rewrites a selection onto that owner's position so the owner sees
 * the aim as its own. Owners implementing IAutoBoxesOwner are queried live; for other owners the
 * block entity's carried box supplies the geometry. Without a valid owner, most methods return
 * empty results or the base block's answer, and breaking clears the filler.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace UniversalDisplayLib
{
    /// <summary>
    /// Invisible block representing a decomposed whole's slot box(es) in raycasts, in claims and breaking,
    /// and passing the interaction on to its owner (the whole itself or a universal display filling it).
    /// </summary>
    public class BlockAutoBoxesFiller : Block, ICustomSelectionBoxRender
    {
        /// <summary>
        /// Draws only the aimed box, at 1.6 times the configured wireframe thickness, and draws
        /// nothing for a universal display's hidden part or for a placed-item box while those are
        /// not to be drawn.
        /// </summary>
        public void RenderSelectionBoxes(BlockSelection blockSel, RenderBoxDelegate renderBoxHandler)
        {
            if (api is not ICoreClientAPI capi || blockSel?.Position == null) return;
            Cuboidf[] boxes = GetSelectionBoxes(capi.World.BlockAccessor, blockSel.Position);
            // An index outside the current box list draws nothing instead of throwing.
            if (blockSel.SelectionBoxIndex < 0 || blockSel.SelectionBoxIndex >= boxes.Length) return;
            Cuboidf box = boxes[blockSel.SelectionBoxIndex];
            if (BEUniversalDisplay.IsHiddenPartBox((box as CuboidfWithId)?.Id)) return;
            var id = DisplaySlotId.Decode((box as CuboidfWithId)?.Id);
            if (id != null && id.IsPlacedItem && !BlockBehaviorDisplaySurfaces.ShouldDrawPlacedItemBox()) return;
            renderBoxHandler(box, 1.6f * capi.Settings.Float["wireframethickness"], GetSelectionColor(capi, blockSel.Position));
        }

        /// <summary>
        /// Partial selection makes the raycast test each selection box on its own, which is what
        /// gives an aim a SelectionBoxIndex into the combined list below.
        /// </summary>
        public override bool DoPartialSelection(IWorldAccessor world, BlockPos pos) => true;

        private static BEAutoBoxesFiller Be(IBlockAccessor ba, BlockPos pos) => ba.GetBlockEntity(pos) as BEAutoBoxesFiller;

        private static BlockPos OwnerOf(IBlockAccessor ba, BlockPos pos) {
            var owner = Be(ba, pos)?.Owner;
            // An owner that AutoBoxes.Valid rejects counts as none, so callers treat the filler as
            // orphaned.
            return owner != null && AutoBoxes.Valid(ba, owner) ? owner : null;
        }

        /// <summary>Sharing owners whose boxes are in this filler; nulls skipped.</summary>
        private static IEnumerable<IAutoBoxesOwner> Sharing(IBlockAccessor ba, BEAutoBoxesFiller be) =>
            be.Sharers.Select(s => ba.GetBlockEntity(s) as IAutoBoxesOwner).Where(o => o != null);

        /// <summary>Whose slot box an aim at this filler is: the owner's own boxes first, then each sharer's;
        /// what an interaction at that box or a breaking there refers through.</summary>
        private static BlockPos AimedOwner(IBlockAccessor ba, BlockPos pos, int boxIndex) {
            var be = Be(ba, pos);
            var owner = OwnerOf(ba, pos);
            // Without sharers every box here is the owner's, so no counting is needed.
            if (be == null || owner == null || be.Sharers.Count == 0) return owner;
            int idx = boxIndex;
            // The walk follows the order GetSelectionBoxes concatenates in, owner then sharers.
            // Example: owner with 2 boxes here, a sharer with 3, index 3: 3 >= 2 so idx becomes 1;
            // 1 < 3 so the sharer is returned.
            foreach (var o in be.AllOwners()) {
                if (ba.GetBlockEntity(o) is not IAutoBoxesOwner io) continue;
                int n = io.AutoBoxesAt(pos).Length;
                if (idx < n) return o;
                idx -= n;
            }
            // An index past every counted box falls back to the main owner.
            return owner;
        }

        public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) {
            var be = Be(blockAccessor, pos);
            var owner = OwnerOf(blockAccessor, pos);
            if (owner == null) return Array.Empty<Cuboidf>();
            // The box order here must match AimedOwner's walk, or an aim would be credited to the
            // wrong owner.
            if (blockAccessor.GetBlockEntity(owner) is IAutoBoxesOwner io) return be.Sharers.Count == 0 ? io.AutoBoxesAt(pos) : io.AutoBoxesAt(pos).Concat(Sharing(blockAccessor, be).SelectMany(o => o.AutoBoxesAt(pos))).ToArray();
            if (be.Carried == null) return Array.Empty<Cuboidf>();
            // Legacy owner: a single box built from the carried box and this cell's offset from
            // the owner, e.g. (1,0,0) for a filler one block east of it.
            return new[] { AutoBoxes.Whole(be.Carried, (pos.X - owner.X, pos.Y - owner.Y, pos.Z - owner.Z)) };
        }

        public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) {
            var be = Be(blockAccessor, pos);
            // The raw Owner is used here, so the live-owner branch skips the Valid check; only the
            // legacy branch below applies it.
            var owner = be?.Owner;
            if (owner == null) return Array.Empty<Cuboidf>();
            // A null collision array from any owner counts as empty.
            if (blockAccessor.GetBlockEntity(owner) is IAutoBoxesOwner io) return be.Sharers.Count == 0 ? io.AutoCollisionAt(pos) ?? Array.Empty<Cuboidf>() : (io.AutoCollisionAt(pos) ?? Array.Empty<Cuboidf>()).Concat(Sharing(blockAccessor, be).SelectMany(o => o.AutoCollisionAt(pos) ?? Array.Empty<Cuboidf>())).ToArray();
            // Legacy compat: filler whose owner doesn't recognize it — collide as the whole (from carried).
            if (!be.Solid || be.Carried == null || !AutoBoxes.Valid(blockAccessor, owner)) return Array.Empty<Cuboidf>();
            // The block entity caches this piece until its owner or carried box changes or it
            // reloads.
            return be.CollisionPiece();
        }

        /// <summary>
        /// Particles collide with the same boxes as entities.
        /// </summary>
        public override Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => GetCollisionBoxes(blockAccessor, pos);

        private static BlockSelection Forwarded(BlockSelection selection, BlockPos owner) {
            var fwd = selection.Clone();
            fwd.Position = owner.Copy();
            // Hit positions are relative to the selected block, so adding filler minus owner
            // re-expresses the hit relative to the owner. Example: filler (11,5,7), owner
            // (10,5,7), hit (0.5,0.2,0.5) becomes (1.5,0.2,0.5).
            if (selection.HitPosition != null) fwd.HitPosition = selection.HitPosition.AddCopy(selection.Position.X - owner.X, selection.Position.Y - owner.Y, selection.Position.Z - owner.Z);
            // The filler's index counts boxes across all its owners and has no meaning on the
            // owner, so it is reset.
            fwd.SelectionBoxIndex = 0;
            return fwd;
        }

        /// <summary>The owning block's view of an aimed-at filler: raycasts, highlights and reach then treat the aimed decomposed box as the whole's own.</summary>
        public static BlockSelection ToOwner(IBlockAccessor ba, BlockSelection selection) {
            // A selection not on a filler is returned unchanged, so callers can pass any selection
            // through.
            if (selection?.Position == null || ba?.GetBlock(selection.Position) is not BlockAutoBoxesFiller fb) return selection;
            var owner = AimedOwner(ba, selection.Position, selection.SelectionBoxIndex);
            if (owner == null) return selection;
            var fwd = Forwarded(selection, owner);
            // With no box id from the raycast, the aimed box's id is copied across, letting the
            // owner tell which of its boxes was hit despite the index being 0.
            if (fwd.SelectionBoxId == null) {
                var boxes = fb.GetSelectionBoxes(ba, selection.Position);
                if (selection.SelectionBoxIndex >= 0 && selection.SelectionBoxIndex < boxes.Length) fwd.SelectionBoxId = (boxes[selection.SelectionBoxIndex] as CuboidfWithId)?.Id;
            }
            return fwd;
        }

        // Interacting delegates to the aimed box's owner with the block position and hit position remapped.
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) {
            // The hidden-part test must read the id that ToOwner fills in, so remapping comes
            // first.
            var aimed = ToOwner(world.BlockAccessor, blockSel);
            // A universal display's hidden part: the interaction is consumed here.
            if (BEUniversalDisplay.IsHiddenPartBox(aimed?.SelectionBoxId)) return true;
            var owner = AimedOwner(world.BlockAccessor, blockSel.Position, blockSel.SelectionBoxIndex);
            // False when the filler has no valid owner, so the interaction does not proceed.
            return owner != null && world.BlockAccessor.GetBlock(owner).OnBlockInteractStart(world, byPlayer, aimed);
        }
        public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) {
            // Step and stop resolve the owner afresh from the current selection on every call, the
            // same way start does.
            var owner = AimedOwner(world.BlockAccessor, blockSel.Position, blockSel.SelectionBoxIndex);
            return owner != null && world.BlockAccessor.GetBlock(owner).OnBlockInteractStep(secondsUsed, world, byPlayer, ToOwner(world.BlockAccessor, blockSel));
        }
        public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) {
            var owner = AimedOwner(world.BlockAccessor, blockSel.Position, blockSel.SelectionBoxIndex);
            if (owner != null) world.BlockAccessor.GetBlock(owner).OnBlockInteractStop(secondsUsed, world, byPlayer, ToOwner(world.BlockAccessor, blockSel));
        }

        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) {
            // Breaking is resolved on the server only.
            if (world.Side != EnumAppSide.Server) return;
            var selection = byPlayer?.CurrentBlockSelection;
            // When the player is aiming at this very filler, the aimed box's owner breaks, which
            // may be a sharer; otherwise the main owner.
            var owner = selection?.Position?.Equals(pos) == true ? AimedOwner(world.BlockAccessor, pos, selection.SelectionBoxIndex) : OwnerOf(world.BlockAccessor, pos);
            if (owner == null) { world.BlockAccessor.SetBlock(0, pos); return; } // Owner gone: clear the orphaned filler.
            // Claims are tested at the owner's position, because breaking the filler breaks the
            // owner; a break with no player skips the test.
            if (byPlayer != null && world.Claims.TestAccess(byPlayer, owner, EnumBlockAccessFlags.BuildOrBreak) != EnumWorldAccessResponse.Granted) return;
            world.BlockAccessor.BreakBlock(owner, byPlayer, dropQuantityMultiplier);
        }

        // No drops; the owning block drops on its own break.
        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) => Array.Empty<ItemStack>();

        public override BlockSounds GetSounds(IBlockAccessor blockAccessor, BlockSelection blockSel, ItemStack stack = null) {
            var owner = blockSel?.Position == null ? null : AimedOwner(blockAccessor, blockSel.Position, blockSel.SelectionBoxIndex);
            // Uses Forwarded rather than ToOwner, so the owner receives no copied box id here.
            return owner != null ? blockAccessor.GetBlock(owner).GetSounds(blockAccessor, Forwarded(blockSel, owner), stack) : base.GetSounds(blockAccessor, blockSel, stack);
        }

        // --- The owner stands in for the fillers it counts as part of itself.

        /// <summary>The filler's owner when it counts this position as part of itself; otherwise null.</summary>
        private BlockPos WholeOf(IBlockAccessor ba, BlockPos pos) {
            if (ba != null) {
                var owner = OwnerOf(ba, pos);
                // Standing in also needs the owner to implement IAutoBoxesPartOfOwner and to
                // accept this position.
                if (owner != null && ba.GetBlockEntity(owner) is IAutoBoxesPartOfOwner io && io.IsPartOfOwner(pos)) return owner;
            }
            return null;
        }

        // Retention and attachment are read from the owner where it counts this position as its own.
        public override int GetRetention(BlockPos pos, BlockFacing facing, EnumRetentionType type) {
            // GetRetention is given no accessor, so the world's is used; with no api yet, WholeOf
            // gets null and the base answer applies.
            var ba = api?.World?.BlockAccessor;
            var owner = WholeOf(ba, pos);
            // The owner's retention is read at the owner's position with the same facing and type.
            return owner == null ? base.GetRetention(pos, facing, type) : ba.GetBlock(owner).GetRetention(owner, facing, type);
        }
        public override bool CanAttachBlockAt(IBlockAccessor blockAccessor, Block block, BlockPos pos, BlockFacing blockFace, Cuboidi attachmentArea = null) {
            var owner = WholeOf(blockAccessor, pos);
            // The owner decides attachment at its own position; a filler it does not count as
            // itself answers as the base block.
            return owner != null ? blockAccessor.GetBlock(owner).CanAttachBlockAt(blockAccessor, block, owner, blockFace, attachmentArea) : base.CanAttachBlockAt(blockAccessor, block, pos, blockFace, attachmentArea);
        }

        public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos) {
            var owner = OwnerOf(world.BlockAccessor, pos);
            // Picking yields the owner's stack, and nothing for an orphaned filler.
            return owner == null ? null : world.BlockAccessor.GetBlock(owner).OnPickBlock(world, owner);
        }

        public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos) {
            var owner = OwnerOf(world.BlockAccessor, pos);
            // An orphaned filler keeps the base block's name.
            return owner == null ? base.GetPlacedBlockName(world, pos) : world.BlockAccessor.GetBlock(owner).GetPlacedBlockName(world, owner);
        }

        public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer) {
            var owner = OwnerOf(world.BlockAccessor, pos);
            // An orphaned filler shows no info text.
            return owner == null ? "" : world.BlockAccessor.GetBlock(owner).GetPlacedBlockInfo(world, owner, forPlayer);
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer) {
            // ToOwner is needed first so that a raycast without a box id still gets the aimed
            // box's id for this test.
            if (BEUniversalDisplay.IsHiddenPartBox(ToOwner(world.BlockAccessor, selection)?.SelectionBoxId)) return Array.Empty<WorldInteraction>(); // A universal display's hidden part: no help here.
            var owner = AimedOwner(world.BlockAccessor, selection.Position, selection.SelectionBoxIndex);
            // Help is read from the aimed box's owner with the remapped selection, so it matches
            // what an interaction there would do.
            return owner != null ? world.BlockAccessor.GetBlock(owner).GetPlacedBlockInteractionHelp(world, ToOwner(world.BlockAccessor, selection), forPlayer) : Array.Empty<WorldInteraction>();
        }
    }
}
