/*
 * Defines the two-cell cable extruder: the lower mechanical-power block, the upper companion block
 * and the upper block entity. Placement checks the cell above, places the lower variant chosen
 * from the player's facing, fills the upper cell, and then makes one network connection attempt on
 * each drive side in turn. The upper block and its entity look up the lower cell one block down
 * and delegate interaction, breaking and inventory to it. Both cells give the canonical north item
 * when picked, and only the lower cell drops it.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;

namespace GondolaCableCar;

// Exactly two one-block cells. The lower cell owns state; its upper twin
// forwards interaction and breaking to it.
public sealed class BlockCableExtruder : BlockMPBase
{
    /// <summary>
    /// Drops and pick-block always use this north variant, whatever side variant was placed.
    /// </summary>
    internal static readonly AssetLocation CanonicalCode = new("gondolacablecar", "cableextruder-north");

    /// <summary>
    /// Held-item mesh uploaded on first render and reused until OnUnloaded disposes it.
    /// </summary>
    MultiTextureMeshRef? heldMesh;

    public override void OnBeforeRender(
        ICoreClientAPI api, ItemStack stack, EnumItemRenderTarget target, ref ItemRenderInfo info)
    {
        base.OnBeforeRender(api, stack, target, ref info);
        heldMesh ??= api.Render.UploadMultiTextureMesh(
            CableExtruderModelMesh.Load(api, this, "cableextruder", Shape.rotateY));
        info.ModelRef = heldMesh;
    }

    public override void OnUnloaded(ICoreAPI api)
    {
        heldMesh?.Dispose();
        heldMesh = null;
        base.OnUnloaded(api);
    }

    internal static BlockPos Upper(BlockPos pos) => pos.UpCopy();
    /// <summary>
    /// Rotates the side variant clockwise, so a north side drives along the east-west axis.
    /// </summary>
    internal static BlockFacing DriveSide(Block block) => BlockFacing.FromCode(block.Variant["side"]).GetCW();

    /// <summary>
    /// Connectors exist on both ends of the drive axis, regardless of position or the asking block.
    /// </summary>
    public override bool HasMechPowerConnectorAt(
        IWorldAccessor world, BlockPos pos, BlockFacing face, BlockMPBase forblock) =>
        face == DriveSide(this) || face == DriveSide(this).Opposite;

    public override void DidConnectAt(IWorldAccessor world, BlockPos pos, BlockFacing face)
    {
        // No transmission and no remote close: local removal is the only
        // required lifecycle edge.
    }

    public override bool TryPlaceBlock(
        IWorldAccessor world, IPlayer player, ItemStack stack, BlockSelection selection, ref string failure)
    {
        // Both the replaceability check and the claim check apply to the upper cell; the lower
        // cell is checked by the base placement.
        var top = Upper(selection.Position);
        if (!world.BlockAccessor.GetBlock(top).IsReplacableBy(this) ||
            !world.Claims.TryAccess(player, top, EnumBlockAccessFlags.BuildOrBreak))
        {
            failure = "notreplaceable";
            return false;
        }
        // The first entry of the suggested orientation is the horizontal facing, used as the side
        // variant.
        var base4 = SuggestedHVOrientation(player, selection)[0];
        // Placement fails with the same failure code if either the side variant or the top block
        // is not registered, the latter shown by Id 0.
        if (world.GetBlock(CodeWithVariant("side", base4.Code)) is not BlockCableExtruder lower ||
            world.GetBlock(new AssetLocation("gondolacablecar", "cableextrudertop")) is not { Id: > 0 } second)
        {
            failure = "notreplaceable";
            return false;
        }
        // Placement runs on the resolved side variant, so the base uses that block's code and
        // entity; its failure code is passed through unchanged.
        if (!lower.PlaceLower(world, player, stack, selection, ref failure))
            return false;
        world.BlockAccessor.SetBlock(second.Id, top);
        // Connect once, from the anchor cell itself.
        var drive = DriveSide(lower);
        // The opposite side is tried only when connecting on the drive side fails.
        if (!lower.tryConnect(world, player, selection.Position, drive))
            lower.tryConnect(world, player, selection.Position, drive.Opposite);
        return true;
    }

    bool PlaceLower(IWorldAccessor world, IPlayer player, ItemStack stack, BlockSelection selection, ref string failure) =>
        base.TryPlaceBlock(world, player, stack, selection, ref failure);

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer player, BlockSelection selection)
    {
        return world.BlockAccessor.GetBlockEntity(selection.Position) is BlockEntityCableExtruder extruder &&
            extruder.OnPlayerRightClick(player, selection);
    }

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer? player, float multiplier = 1) =>
        [new(world.GetBlock(CanonicalCode), 1)];

    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos) =>
        new(world.GetBlock(CanonicalCode), 1);

    /// <summary>
    /// Returns early when this cell no longer holds this block, or when its entity is already
    /// removing. The removal cycle started by the upper cell cannot re-break the lower cell.
    /// </summary>
    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer? player,
        float multiplier = 1f)
    {
        if (world.BlockAccessor.GetBlock(pos).Id != Id ||
            world.BlockAccessor.GetBlockEntity(pos) is BlockEntityCableExtruder { Removing: true })
            return;
        base.OnBlockBroken(world, pos, player, multiplier);
    }
}

// Upper cell of the extruder: forwards interaction and breaking to the lower
// cell and drops nothing itself.
public sealed class BlockCableExtruderTop : Block
{
    static BlockPos Lower(BlockPos pos) => pos.DownCopy();
    /// <summary>
    /// Interaction on the upper cell is handed to the lower entity with a selection copy whose
    /// position is the lower cell, leaving the original selection untouched.
    /// </summary>
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer player, BlockSelection selection)
    {
        var lower = Lower(selection.Position);
        if (world.BlockAccessor.GetBlockEntity(lower) is not BlockEntityCableExtruder extruder)
            return false;
        var at = selection.Clone();
        at.Position = lower;
        return extruder.OnPlayerRightClick(player, at);
    }

    /// <summary>
    /// Breaking the top breaks the lower cell instead; the top breaks on its own only when no
    /// extruder is below it.
    /// </summary>
    public override void OnBlockBroken(
        IWorldAccessor world, BlockPos pos, IPlayer? player, float multiplier = 1)
    {
        var lower = Lower(pos);
        if (world.BlockAccessor.GetBlock(lower) is BlockCableExtruder extruder)
        {
            extruder.OnBlockBroken(world, lower, player, multiplier);
            return;
        }
        base.OnBlockBroken(world, pos, player, multiplier);
    }

    /// <summary>
    /// The upper cell drops nothing, so the single canonical drop comes from the lower cell.
    /// </summary>
    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer? player, float multiplier = 1) => [];
    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos) =>
        new(world.GetBlock(BlockCableExtruder.CanonicalCode), 1);
    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos) =>
        Lang.Get("gondolacablecar:block-cableextruder-north");
}

/// <summary>
/// Block entity of the upper cell. It keeps no state of its own and exposes the lower entity's
/// inventory under the same class name, or null when the lower entity is missing.
/// </summary>
public sealed class BlockEntityCableExtruderTop : BlockEntity, IBlockEntityContainer
{
    public IInventory? Inventory =>
        Api.World.BlockAccessor.GetBlockEntity(Pos.DownCopy()) is BlockEntityCableExtruder extruder
            ? extruder.Inventory : null;
    public string InventoryClassName => "gcc-extruder";
    public void DropContents(Vec3d position) =>
        (Api.World.BlockAccessor.GetBlockEntity(Pos.DownCopy()) as BlockEntityCableExtruder)?.DropContents(position);
    public void CheckInventoryClearedMidTick() =>
        (Api.World.BlockAccessor.GetBlockEntity(Pos.DownCopy()) as BlockEntityCableExtruder)?.CheckInventoryClearedMidTick();
    /// <summary>
    /// On the server, removing the top while the lower entity is not already removing breaks the
    /// lower block with no player. That is the case where the lower entity's OnBlockBroken, when
    /// reached, drops all contents.
    /// </summary>
    public override void OnBlockRemoved()
    {
        if (Api?.Side == EnumAppSide.Server &&
            Api.World.BlockAccessor.GetBlockEntity(Pos.DownCopy()) is BlockEntityCableExtruder { Removing: false } &&
            Api.World.BlockAccessor.GetBlock(Pos.DownCopy()) is BlockCableExtruder lower)
            lower.OnBlockBroken(Api.World, Pos.DownCopy(), null);
        base.OnBlockRemoved();
    }
}
