using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace zenvonix.Modules.TradeArena
{
    /// <summary>
    /// Anchors a trade arena region: the region is the land claim the block stands in, named by
    /// the claim's description (the service finds the claim by that name). On the server the
    /// anchor is registered with the service, which opens an auction at the block's start price
    /// for a region it does not know yet; removing the last anchor removes the region.
    /// </summary>
    public class BlockEntityTradeArena : BlockEntity
    {
        public string RegionName;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            if (api.Side != EnumAppSide.Server) return;

            RegionName ??= api.World.Claims.Get(Pos)?.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c.Description))?.Description;
            if (RegionName == null) return;

            TradeArenaService.RegisterAnchor(RegionName, Pos);
            if (TradeArenaService.GetRegionInfo(RegionName) == null)
            {
                TradeArenaService.SetRegionConfig(RegionName, Block?.Attributes?["startPriceRustyGears"].AsInt(0) ?? 0);
            }
        }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            if (Api?.Side == EnumAppSide.Server && RegionName != null)
            {
                TradeArenaService.UnregisterAnchorAndMaybeRemoveRegion(RegionName, Pos);
            }
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            RegionName = tree.GetString("regionName", RegionName);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            if (RegionName != null) tree.SetString("regionName", RegionName);
        }
    }
}
