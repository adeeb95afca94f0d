/*
 * Block that passes right-clicks to its arena-anchor block entity and tells that entity when the
 * block is removed. On the server, only players with the controlserver privilege reach the
 * entity's OnInteract. Removal first lets the entity unregister itself, with any exception logged
 * rather than thrown. The base removal runs next, and then the block entity is removed explicitly.
 */
using ArcanumLib.Common;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class BlockEncounterArenaAnchor : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world == null || byPlayer == null || blockSel == null) return false;

            var bea = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityEncounterArenaAnchor;
            if (bea == null) return false;

            if (world.IsServer())
            {
                var sp = byPlayer as IServerPlayer;
                // Returning true still consumes the click, so a player without the privilege gets
                // nothing and no other handling runs.
                if (sp == null || !sp.HasPrivilege(Privilege.controlserver))
                    return true;
            }

            bea.OnInteract(byPlayer);
            return true;
        }

        public override void OnBlockRemoved(IWorldAccessor world, Vintagestory.API.MathTools.BlockPos pos)
        {
            if (world != null && world.IsServer())
            {
                try
                {
                    var be = world.BlockAccessor.GetBlockEntity(pos) as BlockEntityEncounterArenaAnchor;
                    be?.OnRemovedServerSide();
                }
                catch (System.Exception ex)
                {
                    QuestLog.Error("encounter/combat", $"[vsquest] Exception in OnBlockRemoved: {ex}");
                }
            }
            base.OnBlockRemoved(world, pos);
            // The explicit removal only happens when the block declares an entity class and the
            // world has a block accessor.
            if (world?.BlockAccessor == null || EntityClass == null) return;
            world.BlockAccessor.RemoveBlockEntity(pos);
        }
    }
}
