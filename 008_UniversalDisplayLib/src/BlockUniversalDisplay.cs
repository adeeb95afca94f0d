using System;
using System.Collections.Generic;
using System.Linq;
using UniversalDisplayLib.Materials;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib;

/// <summary>
/// Root block of a display that opens into a larger shape. Hidden guest sub-blocks inside it answer
/// breaking, sounds, names and info for themselves, and the block entity decides which box the
/// player aims at.
/// </summary>
public class BlockUniversalDisplay : BlockGeneric
{
    public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
    {
        // The closed state is what always gets placed, with the held stack's attributes merged in
        // so its materials carry over. Without a closed variant, or when this already is it, the
        // held stack is placed as is.
        Block closed = world.GetBlock(CodeWithVariant("state", "closed"));
        ItemStack stack = itemstack;
        if (closed != null && closed.Id != Id)
        {
            stack = new ItemStack(closed);
            if (itemstack?.Attributes != null) stack.Attributes.MergeTree(itemstack.Attributes);
        }
        // The angle comes first because the cells to check depend on the rotation.
        float angle = SnapPlacementAngle(byPlayer, blockSel);

        // Every cell the (rotated) shut form will occupy must start as air: check
        // the real cells before anything is placed and refuse with "requireair"
        // when they are occupied. Air and replaceable blocks other than the framing
        // filler don't block; fluid and cells the player may not build in do.
        Block occupies = closed ?? this;
        foreach ((int dx, int dy, int dz) in BEUniversalDisplay.ShutCells(world.Api, occupies, angle))
        {
            // The origin cell is skipped here because the base placement below checks it.
            if (dx == 0 && dy == 0 && dz == 0) continue;
            BlockPos cell = blockSel.Position.AddCopy(dx, dy, dz);
            Block there = world.BlockAccessor.GetBlock(cell, BlockLayersAccess.Solid);
            bool clear = (there.Id == 0 || (there.Replaceable >= 6000 && there is not BlockAutoBoxesFiller)) &&
                         world.BlockAccessor.GetBlock(cell, BlockLayersAccess.Fluid).Id == 0;
            // With no player, as in placement not driven by a player, the claim check is skipped.
            bool blocked = byPlayer != null && world.Claims.TestAccess(byPlayer, cell, EnumBlockAccessFlags.BuildOrBreak) != EnumWorldAccessResponse.Granted;
            if (!clear || blocked) { failureCode = "requireair"; return false; }
        }

        // The base call gets the closed stack, not the held one.
        if (!base.TryPlaceBlock(world, byPlayer, stack, blockSel, ref failureCode)) return false;

        // The angle can only be applied once the block entity exists. The server marks it dirty so
        // clients get the new rotation, and a client refreshes its animator directly.
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BEUniversalDisplay be)
        {
            be.MeshAngleRad = angle;
            be.AutoBoxesAngleChanged();
            be.MarkMeshesDirty();
            be.InvalidateBoxes();
            if (world.Side == EnumAppSide.Server) be.MarkDirty(true);
            else be.RefreshAnimator();
        }
        return true;
    }

    // The horizontal direction toward the player, snapped to the nearest axis.
    static float SnapPlacementAngle(IPlayer byPlayer, BlockSelection blockSel)
    {
        // After an offset placement the hit position is relative to the clicked block, so measure
        // from that block.
        BlockPos pos = blockSel.DidOffset ? blockSel.Position.AddCopy(blockSel.Face.Opposite) : blockSel.Position;
        double dx = byPlayer.Entity.Pos.X - (pos.X + blockSel.HitPosition.X);
        double dz = byPlayer.Entity.Pos.Z - (pos.Z + blockSel.HitPosition.Z);
        // Atan2(dx, dz) is 0 when the player stands toward +Z. For dx=2, dz=1: 1.107 / 1.571 =
        // 0.70, which rounds to 1 and gives π/2. Math.Round rounds halves to even, so dx=dz=1
        // gives 0.5, which rounds to 0.
        return (float)Math.Round((float)Math.Atan2(dx, dz) / GameMath.PIHALF) * GameMath.PIHALF;
    }

    /// <summary>
    /// The guest sub-block a selection at <paramref name="pos"/> aims at, or null
    /// when the selection is elsewhere or aims at no guest.
    /// </summary>
    static BlockSelection AimedGuest(IWorldAccessor world, BlockPos pos, BlockSelection sel)
    {
        // Only a selection at this exact position can aim at a guest.
        if (sel?.Position == null || !sel.Position.Equals(pos)) return null;
        string selectionBoxId = world.BlockAccessor.GetBlockEntity(pos) is BEUniversalDisplay be
            ? be.AimedBoxId(sel) : sel.SelectionBoxId;
        return BEUniversalDisplay.GuestSelection(sel, selectionBoxId, out BlockSelection guestSel) ? guestSel : null;
    }

    /// <summary>
    /// The local player's block selection at <paramref name="pos"/> while the
    /// player aims at a guest's sub-block. Client-side only.
    /// </summary>
    static BlockSelection LocalPlayerAim(IWorldAccessor world, BlockPos pos)
        => world.Side == EnumAppSide.Client ? AimedGuest(world, pos,
            (world.Api as ICoreClientAPI)?.World.Player?.CurrentBlockSelection) : null;

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        // The block entity gets the first say; the base only runs when it declines.
        if (world.BlockAccessor.GetBlockEntity(blockSel?.Position) is BEUniversalDisplay be
            && be.OnBlockInteractStart(world, byPlayer, blockSel)) return true;
        return base.OnBlockInteractStart(world, byPlayer, blockSel);
    }

    // An aimed guest breaks on its own, dropping its own item, and only if the
    // player may build there.
    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        BlockSelection targetSel = AimedGuest(world, pos, byPlayer?.CurrentBlockSelection);
        if (targetSel != null)
        {
            // A client hitting a guest returns without breaking anything, not even the root.
            if (world.Side != EnumAppSide.Server) return; // break on the server only
            // A denied claim leaves both guest and root in place without any message.
            if (byPlayer != null && world.Claims.TestAccess(byPlayer, targetSel.Position, EnumBlockAccessFlags.BuildOrBreak) != EnumWorldAccessResponse.Granted) return;
            world.BlockAccessor.BreakBlock(targetSel.Position, byPlayer, dropQuantityMultiplier);
            return;
        }
        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }

    public override BlockSounds GetSounds(IBlockAccessor blockAccessor, BlockSelection blockSel, ItemStack stack = null)
    {
        // With no box id given, the guest is found from the selection's own box id.
        if (BEUniversalDisplay.GuestSelection(blockSel, null, out var guestSel))
            return blockAccessor.GetBlock(guestSel.Position).GetSounds(blockAccessor, guestSel, stack);
        return base.GetSounds(blockAccessor, blockSel, stack);
    }

    // The guest's own block info for the guest at the local player's aim point,
    // else the root's.
    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
    {
        BlockSelection guest = LocalPlayerAim(world, pos);
        return guest != null
            ? world.BlockAccessor.GetBlock(guest.Position).GetPlacedBlockInfo(world, guest.Position, forPlayer)
            : base.GetPlacedBlockInfo(world, pos, forPlayer);
    }

    // A change to the cell directly below invalidates the boxes and meshes.
    public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos)
    {
        base.OnNeighbourBlockChange(world, pos, neibpos);
        if (neibpos.X == pos.X && neibpos.Z == pos.Z && neibpos.Y == pos.Y - 1
            && world.BlockAccessor.GetBlockEntity(pos) is BEUniversalDisplay be)
        {
            be.InvalidateBoxes();
            be.MarkMeshesDirty();
        }
    }

    // The block entity's cached light wins; without one the base answers.
    public override byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null)
    {
        if (pos != null)
        {
            // Any failure while reading the block entity falls back to the base light.
            try
            {
                if (blockAccessor.GetBlockEntity(pos) is BEUniversalDisplay be && be.CachedLightHsv != null)
                {
                    return be.CachedLightHsv;
                }
            }
            catch (Exception)
            {
            }
        }

        return base.GetLightHsv(blockAccessor, pos, stack);
    }

    // Whether the closed form is listed in a creative tab.
    bool IsObtainableDirectly(IWorldAccessor world)
    {
        Block closed = world.GetBlock(CodeWithVariant("state", "closed")) ?? this;
        return closed.CreativeInventoryStacks?.Any(s => s.Tabs != null && s.Tabs.Length > 0) ?? false;
    }

    // An authored dropsAs pins the drop outright; a block not obtainable directly
    // drops the next state on its ladder instead.
    Block ResolveDropBlock(IWorldAccessor world)
    {
        string dropsAs = Attributes?["dropsAs"].AsString(null);
        if (dropsAs != null) return world.GetBlock(new AssetLocation(BlockSwapHelper.ResolveCode(this, dropsAs))) ?? this;
        if (!IsObtainableDirectly(world)) return BlockSwapHelper.GetNextTarget(world, this) ?? this;
        return this;
    }

    // Hollow-root leftovers from older worlds must never drop at all.
    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        // Flagged segments drop nothing, whatever the drop resolution would give.
        if (Attributes?["legacySegment"].AsBool(false) ?? false) return Array.Empty<ItemStack>();
        Block drop = ResolveDropBlock(world);
        // The drop is the closed form of the resolved block, or that block itself when it has no
        // closed variant.
        Block dropClosed = world.GetBlock(drop.CodeWithVariant("state", "closed")) ?? drop;
        var drops = base.GetDrops(world, pos, byPlayer, dropQuantityMultiplier);
        // Empty drops go back untouched and carry no materials.
        if (drops == null || drops.Length == 0) return drops;
        // Only the first drop is replaced and given the materials.
        if (dropClosed.Id == Id) { MaterialsAt(world, pos)?.CopyTo(drops[0]); return drops; }
        ItemStack piece = new(dropClosed);
        if (drops[0].Attributes != null) piece.Attributes.MergeTree(drops[0].Attributes);
        drops[0] = piece;
        MaterialsAt(world, pos)?.CopyTo(drops[0]);
        return drops;
    }

    // The lang entry for the block's own code, when one exists
    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
    {
        if (Code == null) return base.GetPlacedBlockName(world, pos);
        // a guest's own placed name, for the guest at the view's aim point, else the root's
        BlockSelection guest = LocalPlayerAim(world, pos);
        if (guest != null) return world.BlockAccessor.GetBlock(guest.Position).GetPlacedBlockName(world, guest.Position);
        string placed = Lang.GetMatching(Code.Domain + ":block-" + Code.Path);
        return string.IsNullOrEmpty(placed) ? base.GetPlacedBlockName(world, pos) : placed;
    }

    // picking yields the same block form a break drops, with its materials
    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
    {
        var picked = base.OnPickBlock(world, pos);
        Block drop = ResolveDropBlock(world);
        Block dropClosed = world.GetBlock(drop.CodeWithVariant("state", "closed")) ?? drop;
        // When no swap is needed, the base stack keeps its form and just gets the materials.
        if (picked == null || dropClosed.Id == Id) { MaterialsAt(world, pos)?.CopyTo(picked); return picked; }
        ItemStack piece = new(dropClosed);
        if (picked.Attributes != null) piece.Attributes.MergeTree(picked.Attributes);
        MaterialsAt(world, pos)?.CopyTo(piece);
        return piece;
    }

    // Handbook drops split into material variants, memoised per material pairing.
    readonly Dictionary<string, BlockDropItemStack[]> handbookDrops = new();

    public override BlockDropItemStack[] GetDropsForHandbook(ItemStack handbookStack, IPlayer forPlayer)
    {
        BlockDropItemStack[] drops = base.GetDropsForHandbook(handbookStack, forPlayer);
        Dictionary<string, string> types = BlockBehaviorMaterials.TypesOf(handbookStack?.Attributes);
        // Without material types, the base drops return unchanged and nothing is cached.
        if (drops == null || types.Count == 0) return drops;
        string key = BlockBehaviorMaterials.KeyOf(types);
        // The lookup and the split run outside a shared lock, so two callers can compute the same
        // key; the later write replaces the earlier one.
        lock (handbookDrops)
        {
            if (handbookDrops.TryGetValue(key, out BlockDropItemStack[] known)) return known;
        }
        BlockDropItemStack[] variants = HandbookDropsFor(drops, types);
        // Cache only when the split produced variants or the recipe grid is
        // already loaded; before that the scan may still be incomplete.
        if (variants.Length > drops.Length || api?.World?.GridRecipes?.Count > 0)
        {
            lock (handbookDrops) handbookDrops[key] = variants;
        }
        return variants;
    }

    // The per-block splitting GetDropsForHandbook memoises above. Drops without
    // the materials behavior pass through.
    BlockDropItemStack[] HandbookDropsFor(BlockDropItemStack[] drops, IReadOnlyDictionary<string, string> types)
    {
        var materials = MaterialsSystem.Instance;
        IWorldAccessor world = api?.World;
        var expanded = new List<BlockDropItemStack>();
        foreach (BlockDropItemStack stack in drops)
        {
            CollectibleObject c = stack?.ResolvedItemstack?.Collectible;
            if (c?.GetCollectibleBehavior<BlockBehaviorMaterials>(true) == null)
            {
                expanded.Add(stack);
                continue;
            }
            // By default there is one variant, carrying the handbook stack's own types.
            var combos = new List<IReadOnlyDictionary<string, string>> { types };
            bool grouped = c.Attributes?["handbook"]?["groupBy"]?.Exists ?? false;
            if (grouped && materials != null && c is Block b
                && materials.MaterialRecipeFor(world, c) != null)
            {
                // A grouped block with a material recipe lists every combination
                // its kinds cycle through.
                var cycle = materials.CycleCombos(world, materials.KindsFor(world, b), c.Code?.Domain, types, MaterialsSystem.MaxHandbookCycle);
                // The cycle replaces the default only when it yields more than one combination.
                if (cycle.Count > 1) combos = cycle.Select(c => (IReadOnlyDictionary<string, string>)c).ToList();
            }
            foreach (IReadOnlyDictionary<string, string> set in combos)
            {
                BlockDropItemStack variant = stack.Clone();
                // The resolved stack is cloned as well, so the types are written onto a fresh
                // stack, not onto the one the base returned.
                variant.ResolvedItemstack = stack.ResolvedItemstack.Clone();
                BlockBehaviorMaterials.WriteTypes(variant.ResolvedItemstack.Attributes, set);
                expanded.Add(variant);
            }
        }
        return expanded.ToArray();
    }

    /// <summary>
    /// Null when there is no block entity or it has no materials behavior.
    /// </summary>
    static BEBehaviorMaterials MaterialsAt(IWorldAccessor world, BlockPos pos)
        => world.BlockAccessor.GetBlockEntity(pos)?.GetBehavior<BEBehaviorMaterials>();
}
