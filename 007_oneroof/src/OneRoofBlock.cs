/*
 * Defines a roof block whose mesh, shape boxes and interactions are mostly driven by the
 * OneRoofEntity stored at its position. Meshes are built from the block's cached base shape plus
 * its first overlay, using either a supplied texture source or the block's own textures. Placement
 * sets the block first and then configures the new entity with a variant and facing. Box, snow,
 * info and interaction queries look up the entity and forward to it, falling back to base
 * behaviour or false when there is none.
 */
using System;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace oneroof.src;

public class OneRoofBlock : Block {

    /// <summary>
    /// Variant chosen at placement: Alternate when the ctrl key is held, Standard otherwise.
    /// </summary>
    public enum Type {
        Standard,
        Alternate
    };

    /// <summary>
    /// Material variants that GetRandomColor maps to the "oak1" texture key.
    /// </summary>
    private static readonly string[] woodtypes = { "acacia", "aged", "baldcypress", "birch", "ebony", "kapok", "larch", "maple", "oak", "pine", "purpleheart", "redwood", "walnut" };
    /// <summary>
    /// Tesselates with the caller's texture source and the shape's rotation; selectionElements
    /// limits which shape elements are meshed, and only Overlays[0] is added on top of the base
    /// mesh.
    /// </summary>
    public MeshData GenerateMesh(ITexPositionSource texSource, String[] selectionElements) {
        MeshData mesh;
        ICoreClientAPI capi = api as ICoreClientAPI;

        Shape shape = capi.TesselatorManager.GetCachedShape(Shape.Base);
        capi.Tesselator.TesselateShape("oneroof", shape, out mesh, texSource, Shape.RotateXYZCopy, selectionElements: selectionElements);

        //check for overlays and mesh them if present
        if (Shape.Overlays != null) {
            Shape overlayShape = capi.TesselatorManager.GetCachedShape(Shape.Overlays[0].Base);
            capi.Tesselator.TesselateShape("oneroof", overlayShape, out MeshData meshOverlay, texSource, Shape.Overlays[0].RotateXYZCopy,
                                            selectionElements: selectionElements);
            mesh.AddMeshData(meshOverlay);
        }

        return mesh;
    }

    /// <summary>
    /// Same as the other overload but passes this block, so the block's own textures are used
    /// instead of a texture source.
    /// </summary>
    public MeshData GenerateMesh(String[] selectionElements) {
        MeshData mesh;
        ICoreClientAPI capi = api as ICoreClientAPI;

        Shape shape = capi.TesselatorManager.GetCachedShape(Shape.Base);
        capi.Tesselator.TesselateShape(this, shape, out mesh, Shape.RotateXYZCopy, selectionElements: selectionElements);

        //check for overlays and mesh them if present
        if (Shape.Overlays != null) {
            Shape overlayShape = capi.TesselatorManager.GetCachedShape(Shape.Overlays[0].Base);
            capi.Tesselator.TesselateShape(this, overlayShape, out MeshData meshOverlay, Shape.Overlays[0].RotateXYZCopy,
                                            selectionElements: selectionElements);
            mesh.AddMeshData(meshOverlay);
        }

        return mesh;
    }

    public override bool TryPlaceBlock(
            IWorldAccessor world,
            IPlayer byPlayer,
            ItemStack itemstack,
            BlockSelection blockSel, ref string failureCode) {


        var block = world.BlockAccessor.GetBlock(Code);
        if (block.CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) {

            // Facings come from the player's look and the selection; only facings[0].Index is
            // passed on to the entity.
            BlockFacing[] facings = Block.SuggestedHVOrientation(byPlayer, blockSel);

            world.BlockAccessor.SetBlock(block.BlockId, blockSel.Position);

            // The entity is fetched only after SetBlock, because placing the block is what creates
            // it at that position.
            var be = GetBlockEntity<OneRoofEntity>(blockSel.Position);

            //if ctrl key held on placement, set variant to alternate 
            if (byPlayer.Entity.Controls.CtrlKey) {
                be.SetAttributes(Type.Alternate, facings[0].Index, true);
            }
            //otherwise, set variant to standard
            else {
                be.SetAttributes(Type.Standard, facings[0].Index, true);
            }

            return true;
        }

        return false;
    }

    public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos) {
        // Only a OneRoofEntityFill reacts to neighbour changes; any other entity, or none, makes
        // this a no-op.
        world.BlockAccessor.GetBlockEntity<OneRoofEntityFill>(pos)?.OnNeighbourBlockChange(pos, neibpos);
    }

    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) {
        OneRoofEntity obj = blockAccessor.GetBlockEntity<OneRoofEntity>(pos);
        if (obj != null) {
            return obj.GetCollisionBoxes();
        }
        return base.GetCollisionBoxes(blockAccessor, pos);
    }

    /// <summary>
    /// Selection reuses the entity's collision boxes, so the selectable area matches the solid one;
    /// without an entity it returns the base collision boxes.
    /// </summary>
    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) {
        OneRoofEntity obj = blockAccessor.GetBlockEntity<OneRoofEntity>(pos);
        if (obj != null) {
            return obj.GetCollisionBoxes();
        }
        return base.GetCollisionBoxes(blockAccessor, pos);
    }

    /// <summary>
    /// Particles collide with the same boxes the entity reports for collision.
    /// </summary>
    public override Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) {
        OneRoofEntity obj = blockAccessor.GetBlockEntity<OneRoofEntity>(pos);
        if (obj != null) {
            return obj.GetCollisionBoxes();
        }
        return base.GetCollisionBoxes(blockAccessor, pos);
    }

    /// <summary>
    /// Base snow handling runs first, then the entity at pos receives the new snow level.
    /// </summary>
    public override void PerformSnowLevelUpdate(IBlockAccessor blockAccessor, BlockPos pos, Block newBlock, float snowLevel) {
        base.PerformSnowLevelUpdate(blockAccessor, pos, newBlock, snowLevel);
        if (blockAccessor.GetBlockEntity<OneRoofEntity>(pos) != null) {
            blockAccessor.GetBlockEntity<OneRoofEntity>(pos).ForwardSnowLevelUpdate(blockAccessor, pos, snowLevel);
        }
    }


    public override Cuboidf GetParticleBreakBox(IBlockAccessor blockAccessor, BlockPos pos, BlockFacing facing) {
        OneRoofEntity obj = blockAccessor.GetBlockEntity<OneRoofEntity>(pos);
        // The first entity collision box serves as the break-particle area; an empty array or a
        // missing entity falls back to base.
        if (obj != null && obj.GetCollisionBoxes().Count() > 0) {
            return obj.GetCollisionBoxes()[0];
        }

        return base.GetParticleBreakBox(blockAccessor, pos, facing);
    }


    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer) {
        // Returns null when no OneRoofEntity exists at pos.
        return world.BlockAccessor.GetBlockEntity<OneRoofEntity>(pos)?.EntityInfo();
    }

    /// <summary>
    /// Chooses a texture key from the material variant and samples a colour from it, tinted by
    /// climate and season maps when either is resolved; for example material "pine" is in
    /// woodtypes, so key "oak1" is tried, and if the block has no such texture the first declared
    /// texture is used.
    /// </summary>
    public override int GetRandomColor(ICoreClientAPI capi, BlockPos pos, BlockFacing facing, int rndIndex = -1) {
        if (Textures == null || Textures.Count == 0) {
            // With no textures there is nothing to sample, so 0 is returned.
            return 0;
        }
        string key = "material";
        if (Variant["material"] == "thatch") {
            key = "bamboo-side";
        }
        else if (Variant["material"] == "sod") {
            key = "normal";
        }
        else if (woodtypes.Contains(Variant["material"])) {
            key = "oak1";
        }
        if (!Textures.TryGetValue(key, out var texture)) {
            texture = Textures.First().Value;
        }
        // An unbaked texture has no atlas sub-id to sample from.
        if (texture?.Baked == null) {
            return 0;
        }
        int color = capi.BlockTextureAtlas.GetRandomColor(texture.Baked.TextureSubId, rndIndex);
        if (ClimateColorMapResolved != null || SeasonColorMapResolved != null) {
            color = capi.World.ApplyColorMapOnRgba(ClimateColorMapResolved, SeasonColorMapResolved, color, pos.X, pos.Y, pos.Z, frompremul: true);
        }
        return color;
    }

    /// <summary>
    /// Empty override, so server ticks do nothing for this block.
    /// </summary>
    public override void OnServerGameTick(IWorldAccessor world, BlockPos pos, object extra = null) {
    }

    /// <summary>
    /// Checks run in order and the first match wins: hammer in left hand with a plank in the active
    /// slot adds trim; hammer in left hand with any block in the active slot sets the fill; saw in
    /// the active slot removes trim; hammer in the active slot with shift toggles the fill
    /// override; a plain hammer starts an override. The plank test must precede the generic block
    /// test, and shift-hammer must precede plain hammer, or the later cases would be unreachable.
    /// </summary>
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) {
        if (byPlayer?.Entity.LeftHandItemSlot?.Itemstack?.Collectible.Tool == EnumTool.Hammer &&
                byPlayer.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Item?.Code.FirstCodePart() == "plank") {
            // A missing entity yields false, which ends the interaction.
            return world.BlockAccessor.GetBlockEntity<OneRoofEntity>(blockSel.Position)?.OnAddTrim(world, byPlayer, blockSel) ?? false;
        }

        if (byPlayer?.Entity.LeftHandItemSlot?.Itemstack?.Collectible.Tool == EnumTool.Hammer &&
                byPlayer.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Block != null) {
            return world.BlockAccessor.GetBlockEntity<OneRoofEntityFill>(blockSel.Position)?.OnFillOverrideSetBlock(world, byPlayer) ?? false;
        }

        if (byPlayer.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Collectible.Tool == EnumTool.Saw) {
            return world.BlockAccessor.GetBlockEntity<OneRoofEntity>(blockSel.Position)?.OnRemoveTrim(world, byPlayer, blockSel) ?? false;
        }

        if (byPlayer.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Collectible.Tool == EnumTool.Hammer &&
                        byPlayer.Entity.Controls.ShiftKey) {
            return world.BlockAccessor.GetBlockEntity<OneRoofEntityFill>(blockSel.Position)?.OnFillOverrideToggle(world, byPlayer) ?? false;
        }

        if (byPlayer.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Collectible.Tool == EnumTool.Hammer) {
            return world.BlockAccessor.GetBlockEntity<OneRoofEntity>(blockSel.Position)?.OnOverrideStart(world, byPlayer) ?? false;
        }

        return base.OnBlockInteractStart(world, byPlayer, blockSel);
    }

    /// <summary>
    /// Continues the saw or hammer interaction on each step; the entity's return value decides
    /// whether it keeps running.
    /// </summary>
    public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) {
        if (byPlayer.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Collectible.Tool == EnumTool.Saw) {
            return world.BlockAccessor.GetBlockEntity<OneRoofEntity>(blockSel.Position)?.OnRemoveTrimStep(secondsUsed, world, byPlayer, blockSel) ?? false;
        }

        if (byPlayer.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Collectible.Tool == EnumTool.Hammer) {
            return world.BlockAccessor.GetBlockEntity<OneRoofEntity>(blockSel.Position)?.OnOverrideStep(secondsUsed, world, byPlayer) ?? false;
        }

        return base.OnBlockInteractStep(secondsUsed, world, byPlayer, blockSel);
    }

    /// <summary>
    /// Only saw trim removal needs stop handling; every other tool goes to the base implementation.
    /// </summary>
    public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) {
        if (byPlayer.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Collectible.Tool == EnumTool.Saw) {
            world.BlockAccessor.GetBlockEntity<OneRoofEntity>(blockSel.Position)?.OnRemoveTrimStop(secondsUsed, world, byPlayer, blockSel);
            return;
        }

        base.OnBlockInteractStop(secondsUsed, world, byPlayer, blockSel);
    }
}
