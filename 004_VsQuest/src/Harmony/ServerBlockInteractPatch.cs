using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest.Harmony
{
    /// <summary>
    /// Tells the quest system of a server-side block interaction that a block reports itself, with
    /// the block's code as it was when used.
    /// </summary>
    public static class ServerBlockInteractPatch
    {
        public static void NotifyQuests(Block block, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world?.Side != EnumAppSide.Server || byPlayer is not IServerPlayer player || blockSel?.Position == null) return;
            world.Api.ModLoader.GetModSystem<QuestSystem>()?.NotifyBlockUsed(player, blockSel, block?.Code?.ToString());
        }
    }
}
