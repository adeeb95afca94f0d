/*
 * Breaking any boarding-platform block is routed to the platform's controller, so the whole
 * structure is removed at once. Ordinary block breaking is used only when no controller can be
 * found.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

public sealed class BlockStationBoardingPlatform : BlockGondolaStructure
{
    public override string
        GetPlacedBlockName(IWorldAccessor world, BlockPos pos) =>
        Lang.Get("gondolacablecar:block-stationplatform-master");

    public override void OnBlockBroken(
        IWorldAccessor world, BlockPos pos,
        IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        BlockEntityStationBoardingPlatform? entity =
            world.BlockAccessor.GetBlockEntity(pos) as
                BlockEntityStationBoardingPlatform;
        // When the broken block is a part rather than the master, the master is looked up through
        // the position the part stores.
        if (entity is null && world.BlockAccessor.GetBlockEntity(pos) is
                BlockEntityStationBoardingPlatformPart part)
        {
            entity = world.BlockAccessor.GetBlockEntity(
                part.MasterPosition) as BlockEntityStationBoardingPlatform;
        }
        if (entity is not null)
        {
            // Only the server removes the structure. Both sides return here without calling the
            // base break, so that path's drops never run for a platform.
            if (world.Side == EnumAppSide.Server)
            {
                entity.RemoveStructure(byPlayer, true);
            }
            return;
        }

        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }
}
