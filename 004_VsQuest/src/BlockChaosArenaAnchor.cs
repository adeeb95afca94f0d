/*
 * Routes player use and removal of the arena anchor block to its block entity. Interaction is
 * handed to BlockEntityChaosArenaAnchor.OnInteract. On the server, removal first lets the block
 * entity unregister its arena and tick listener, and any exception there is logged rather than
 * stopping the removal. The base removal and a final block entity removal run after that.
 */
using System;
using ArcanumLib.Common;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class BlockChaosArenaAnchor : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world is null || byPlayer is null || blockSel is null)
            {
                return false;
            }

            // Returns true only when an anchor block entity exists at the position; OnInteract
            // itself does nothing on the client.
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityChaosArenaAnchor be)
            {
                be.OnInteract(byPlayer);
                return true;
            }

            return false;
        }

        public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            if (world != null && world.IsServer())
            {
                try
                {
                    // The block entity is fetched here, before base.OnBlockRemoved runs.
                    if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityChaosArenaAnchor be)
                    {
                        be.OnRemovedServerSide();
                    }
                }
                catch (Exception ex)
                {
                    QuestLog.Error("bosses/boss-combat",
                        $"[vsquest] Exception in OnBlockRemoved (ChaosArenaAnchor): {ex}");
                }
            }

            base.OnBlockRemoved(world, pos);

            if (world?.BlockAccessor == null || EntityClass == null)
            {
                return;
            }

            world.BlockAccessor.RemoveBlockEntity(pos);
        }
    }
}
