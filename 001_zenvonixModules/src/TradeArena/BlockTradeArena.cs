using TradeArena;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace zenvonix.Modules.TradeArena
{
    /// <summary>
    /// The trade arena anchor block: using it opens the arena broker window for the player. The
    /// server decides, so the client only marks the interaction handled.
    /// </summary>
    public class BlockTradeArena : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world == null || byPlayer == null) return false;
            if (world.Side == EnumAppSide.Client) return true;

            world.Api.ModLoader.GetModSystem<TradeArenaNetworkSystem>()?.OpenFor(byPlayer as IServerPlayer);
            return true;
        }
    }
}
