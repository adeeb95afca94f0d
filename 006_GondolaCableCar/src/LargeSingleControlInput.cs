/*
 * Reports true while the position below the control (or, through a power floor, two below) is in
 * an unloaded chunk, or when it holds a power block with an upward connector for this consumer.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;

namespace GondolaCableCar;

internal static class LargeSingleControlInput
{
    internal static bool WaitingForNetwork(IWorldAccessor world, BlockPos control,
        BlockMPBase consumer)
    {
        var source = control.DownCopy();
        var accessor = world.BlockAccessor;
        if (accessor.GetChunkAtBlockPos(source) is null)
        {
            return true;
        }
        var block = accessor.GetBlock(source);
        if (block is BlockLargeSinglePowerFloor)
        {
            source = source.DownCopy();
            if (accessor.GetChunkAtBlockPos(source) is null)
            {
                return true;
            }
            block = accessor.GetBlock(source);
        }
        return block is BlockMPBase power
            && power.HasMechPowerConnectorAt(world, source, BlockFacing.UP, consumer);
    }
}
