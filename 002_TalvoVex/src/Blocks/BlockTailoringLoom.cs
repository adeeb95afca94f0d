using TalvoVex.BlockEntities;
using TalvoVex.Client;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace TalvoVex.Blocks;

/// <summary>
/// Tailoring Loom — placed as the orientation variant facing the player, dropped and
/// picked as the north variant, and opening the loom dialog when used on the client.
/// Breaking through its multiblock parts is forwarded to the loom itself.
/// </summary>
public class BlockTailoringLoom : Block, IMultiBlockBlockBreaking
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection? blockSel)
    {
        // Without a target position there is no loom to open.
        if (blockSel?.Position == null) return false;
        if (world.Side == EnumAppSide.Client)
        {
            // The dialog opens only when the block entity is a loom that has client access; the
            // interaction is claimed on the client either way.
            var be = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BETailoringLoom;
            if (be?.Api is ICoreClientAPI capi)
                new GuiDialogTailoringLoom(be, capi).TryOpen();
            return true;
        }
        // On the server the interaction counts as handled when a loom block entity is present;
        // otherwise the base block decides.
        return world.BlockAccessor.GetBlockEntity(blockSel.Position) is BETailoringLoom
               || base.OnBlockInteractStart(world, byPlayer, blockSel);
    }

    /// <inheritdoc/>
    public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack,
        BlockSelection blockSel, ref string failureCode)
    {
        // The loom faces the player: place the orientation variant looking back at them.
        BlockFacing facing = SuggestedHVOrientation(byPlayer, blockSel)[0].Opposite;
        Block variant = world.GetBlock(CodeWithVariant("orientation", facing.Code));
        // If no variant exists, or the wanted variant is this block already, normal placement is
        // used.
        if (variant == null || variant.Id == Id)
            return base.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref failureCode);
        // Placement is checked against the variant being placed, not this block.
        if (!variant.CanPlaceBlock(world, byPlayer, blockSel, ref failureCode))
            return false;
        return variant.DoPlaceBlock(world, byPlayer, blockSel, itemstack);
    }

    /// <inheritdoc/>
    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        // Drops are always the north variant, so looms of any facing stack as one item; if that
        // variant cannot be found, the base drops are used.
        Block north = world.GetBlock(CodeWithVariant("orientation", "north"));
        return north == null
            ? base.GetDrops(world, pos, byPlayer, dropQuantityMultiplier)
            : new[] { new ItemStack(north, 1) };
    }

    /// <inheritdoc/>
    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
    {
        Block north = world.GetBlock(CodeWithVariant("orientation", "north"));
        return north == null ? base.OnPickBlock(world, pos) : new ItemStack(north, 1);
    }

    public float MBOnGettingBroken(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter, Vec3i offsetInv)
    {
        if (player == null || blockSel == null)
            return remainingResistance;

        //Not sure what would happen if someone uses, for example, pair or even the same block variant again, but for vanilla breaking implementation this is probably enough safety
        var block = api?.World?.BlockAccessor?.GetBlock(blockSel.Position);
        var origResistance = block?.GetResistance(api.World.BlockAccessor, blockSel.Position) ?? 0;
        // On the first tick of breaking through a part, the part's resistance is rescaled to the
        // loom's own, so breaking time follows the loom.
        if (counter == 0 && origResistance > 0 && remainingResistance <= origResistance + 0.001f) remainingResistance *= this.Resistance / origResistance; //Takes care of resistance difference

        var refPos = blockSel.Clone();
        // The multiblock offset moves the selection from the part onto the loom's main block.
        refPos.Position.Add(offsetInv);
  
        return OnGettingBroken(player, refPos, itemslot, remainingResistance, dt, counter);
    }

    public void MBOnBlockBroken(IWorldAccessor world, BlockPos pos, Vec3i offset, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        var refpos = pos.AddCopy(offset);
        var block = world.BlockAccessor.GetBlock(refpos); ;
        // The referenced block is broken unless it is air or another multiblock part; in that case
        // the block at the given position is broken instead.
        if (block != null && block.Id != 0 && !(block is BlockMultiblock)) //Break only if we're not on our already (or null/air block-extended)
            block.OnBlockBroken(world, refpos, byPlayer, dropQuantityMultiplier);
        else
            world.BlockAccessor.GetBlock(pos)?.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }

    /// <summary>
    /// Breaking particles take their colour from the main block, not from the part.
    /// </summary>
    public int MBGetRandomColor(ICoreClientAPI capi, BlockPos pos, BlockFacing facing, int rndIndex, Vec3i offsetInv)
        => GetRandomColor(capi, pos.AddCopy(offsetInv), facing, rndIndex);

    public int MBGetColorWithoutTint(ICoreClientAPI capi, BlockPos pos, Vec3i offsetInv)
        => GetColorWithoutTint(capi, pos.AddCopy(offsetInv));
}
