/*
 * Block for an encounter control point that routes right-clicks, placement and removal to a
 * BlockEntityEncounterControl. If the clicked position has no such entity, nearby positions are
 * searched, so a larger model can be clicked on any part. On the server the found entity's
 * OnInteract gets an admin flag, and any exception is logged instead of breaking the interaction.
 * Placement forwards the item stack to the entity only after the base placement succeeds. Removal
 * runs the entity's server cleanup before the base removal.
 */
using ArcanumLib.Common;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class BlockEncounterControl : Block
    {
        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            // Gives this block's placed interaction priority so a right-click reaches
            // OnBlockInteractStart.
            PlacedPriorityInteract = true;
        }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            var bec = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityEncounterControl;
            // Search the neighbouring positions for the control entity.
            if (bec == null)
            {
                // Checks the 3×2×3 box of dx −1..1, dy 0..1 and dz −1..1 except the clicked
                // position, which is 17 positions, and never looks below. The break only leaves
                // the dz loop; the "bec == null" conditions stop the outer loops once a match is
                // found.
                for (int dx = -1; dx <= 1 && bec == null; dx++)
                {
                    for (int dy = 0; dy <= 1 && bec == null; dy++)
                    {
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            if (dx == 0 && dy == 0 && dz == 0) continue;
                            if (world.BlockAccessor.GetBlockEntity(blockSel.Position.AddCopy(dx, dy, dz)) is BlockEntityEncounterControl candidate)
                            {
                                bec = candidate;
                                break;
                            }
                        }
                    }
                }
            }
            if (bec != null)
            {
                // On the server, hand the interaction to the block entity.
                if (world.IsServer())
                {
                    try
                    {
                        // Admin mode needs both the controlserver privilege and a held sneak
                        // (Shift) key. A privileged player clicking without sneaking is treated
                        // like anyone else.
                        bool isAdmin = byPlayer is IServerPlayer sp
                            && sp.HasPrivilege(Privilege.controlserver)
                            && byPlayer.Entity?.Controls?.ShiftKey == true;
                        bec.OnInteract(byPlayer, isAdmin);
                    }
                    catch (System.Exception ex)
                    {
                        QuestLog.Error("encounter/combat", "[BlockEncounterControl] OnInteract failed for encounter control at {0}: {1}", new object[] { bec.Pos, ex });
                    }
                }
                return true; // Consumed — don't fall through to the base choice block hit test.
            }

            QuestLog.Warning("encounter/combat", "[BlockEncounterControl] No BlockEntityEncounterControl found for right-click at {0} (block: {1}).", new object[] { blockSel.Position, Code });
            // Reached only when no control entity exists here or nearby; the warning records the
            // position and block code before default handling runs.
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }

        public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
        {
            bool placed = base.DoPlaceBlock(world, byPlayer, blockSel, byItemStack);

            // The entity exists only after a successful placement, so OnBlockPlaced is skipped
            // when placement fails.
            if (placed && world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityEncounterControl bec)
            {
                bec.OnBlockPlaced(byItemStack);
            }

            return placed;
        }

        public override void OnBlockRemoved(IWorldAccessor world, Vintagestory.API.MathTools.BlockPos pos)
        {
            if (world != null && world.IsServer())
            {
                try
                {
                    if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityEncounterControl bec)
                        bec.OnRemovedServerSide();
                }
                catch (System.Exception ex)
                {
                    QuestLog.Error("encounter/combat", "[BlockEncounterControl] Exception in OnBlockRemoved: {0}", new object[] { ex });
                }
            }
            base.OnBlockRemoved(world, pos);
            // As with the arena anchor, the entity is removed explicitly only when an entity class
            // is declared.
            if (world?.BlockAccessor == null || EntityClass == null) return;
            world.BlockAccessor.RemoveBlockEntity(pos);
        }
    }
}
