/*
 * Block whose placement, once the base placement succeeds, passes the placing item stack to its
 * spawn-point block entity so it can read its settings.
 */
using Vintagestory.API.Common;

namespace VsQuest
{
    public class BlockEncounterSpawnPoint : Block
    {
        public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
        {
            bool placed = base.DoPlaceBlock(world, byPlayer, blockSel, byItemStack);
            if (placed && world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityEncounterSpawnPoint bes)
            {
                bes.OnBlockPlaced(byItemStack);
            }
            return placed;
        }
    }
}
