/*
 * Decides whether a block stops a cable. Leaves and any fluid always block. Other non-air blocks
 * block only if their Replaceable value is below 6000 and they have at least one collision box.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal static class CableTerrainObstacle
{
    internal static bool Blocks(IBlockAccessor accessor, BlockPos pos)
    {
        var block = accessor.GetBlock(pos);
        if (block.BlockMaterial == EnumBlockMaterial.Leaves || accessor.GetBlock(pos, BlockLayersAccess.Fluid).Id != 0) return true;
        if (block.Id != 0 && block.Replaceable < 6000)
        {
            var collisionBoxes = block.GetCollisionBoxes(accessor, pos);
            return collisionBoxes != null && collisionBoxes.Length != 0;
        }
        return false;
    }
}
