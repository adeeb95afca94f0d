/*
 * Forwards interaction to the temporal rift projector block entity, on the server only for players
 * holding controlserver, and removes that block entity after the base removal.
 */
using ArcanumLib.Common;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class BlockTemporalRiftProjector : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world is null || byPlayer is null || blockSel is null)
            {
                return false;
            }

            // Without a projector entity at the position, the interaction is left unhandled.
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityTemporalRiftProjector be)
            {
                if (world.IsServer())
                {
                    if (byPlayer is not IServerPlayer serverPlayer || !serverPlayer.HasPrivilege(Privilege.controlserver))
                    {
                        // Other players get true, so the interaction counts as handled but nothing
                        // happens; on the client every player reaches OnInteract.
                        return true;
                    }
                }

                be.OnInteract(byPlayer);
                return true;
            }

            return false;
        }

        public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            base.OnBlockRemoved(world, pos);

            if (world?.BlockAccessor == null || EntityClass == null)
            {
                return;
            }

            world.BlockAccessor.RemoveBlockEntity(pos);
        }
    }
}
