/*
 * Block entity for the ceiling lever. Its mesh comes from the construction utility, and
 * RefreshLever keeps the block's "state" variant in step with the route cabin's gear direction on
 * the server.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace GondolaCableCar;

public sealed class BlockEntityCeilingStationControl : BlockEntityStationPowerPort
{
    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator) => BEBehaviorConstructionUtility.Tessellate(this, Block, mesher, tesselator);

    internal void RefreshLever(RouteRecord route)
    {
        if (Api?.Side != EnumAppSide.Server) return;
        var direction = route.Cabin.Direction == GondolaGearDirection.Forward ? "forward" : route.Cabin.Direction == GondolaGearDirection.Reverse ? "reverse" : "neutral";
        // The block is swapped only when the variant differs, and a missing replacement block
        // leaves the lever as it is.
        if (Block.Variant["state"] == direction) return;
        var replacement = Api.World.GetBlock(Block.CodeWithVariant("state", direction));
        if (replacement == null) return;
        Api.World.BlockAccessor.ExchangeBlock(replacement.Id, Pos);
        MarkDirty();
    }
}
