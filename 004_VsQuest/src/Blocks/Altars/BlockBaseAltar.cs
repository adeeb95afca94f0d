/*
 * Routes a player's interaction with an altar block to the altar block entity at the clicked
 * position, and removes that entity when the block is removed. Blocks with no such entity fall
 * back to the default interaction.
 */
using VsQuest.BlockEntities.Altars;
using Vintagestory.API.Common;

namespace VsQuest.Blocks.Altars
{
    public abstract class BlockBaseAltar : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (blockSel?.Position == null) return false;
            var altar = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityBaseAltar;
            if (altar == null) return base.OnBlockInteractStart(world, byPlayer, blockSel);
            altar.OnInteract(byPlayer);
            return true;
        }

        public override void OnBlockRemoved(IWorldAccessor world, Vintagestory.API.MathTools.BlockPos pos)
        {
            base.OnBlockRemoved(world, pos);
            if (world?.BlockAccessor == null) return;
            world.BlockAccessor.RemoveBlockEntity(pos);
        }
    }
}
