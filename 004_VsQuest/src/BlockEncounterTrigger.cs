/*
 * Block that forwards right-clicks and successful placements to its trigger block entity. A click
 * is consumed only when that entity exists. Placement passes the item stack on only after the base
 * placement succeeds.
 */
using Vintagestory.API.Common;

namespace VsQuest
{
    public class BlockEncounterTrigger : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityEncounterTrigger bet)
            {
                bet.OnInteract(byPlayer);
                return true;
            }
            // With no trigger entity at this position, normal block interaction handling takes
            // over.
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }

        public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
        {
            bool placed = base.DoPlaceBlock(world, byPlayer, blockSel, byItemStack);
            if (placed && world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityEncounterTrigger bet)
            {
                bet.OnBlockPlaced(byItemStack);
            }
            return placed;
        }
    }
}
