/*
 * Passes a player's interaction with the block to the BlockEntityLootChest at the clicked
 * position. When the block is removed, it also deletes the block entity at that position.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;
using Vintagestory.API.MathTools;
using VsQuest;
using Vintagestory.API.Server;
using VsQuest.Systems.LootChest;

namespace VsQuest.Systems.LootChest
{
    /// <summary>
    /// Block wrapper that proxies interaction back to BlockEntity.
    /// </summary>
    public class BlockLootChest : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world == null || byPlayer == null || blockSel == null) 
            {
                return false;
            }

            // If no loot chest entity is at that position, the method returns false, so the
            // interaction is not treated as handled.
            var be = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityLootChest;
            if (be == null) return false;

            be.OnInteract(byPlayer);
            return true;
        }

        public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            base.OnBlockRemoved(world, pos);
            if (world == null) return;
            // The entity is removed after the base removal, and only when both world and its block
            // accessor are non-null.
            world.BlockAccessor?.RemoveBlockEntity(pos);
        }
    }
}
