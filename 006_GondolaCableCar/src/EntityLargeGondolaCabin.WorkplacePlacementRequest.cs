/*
 * On the client, asks the server to place a workplace at a cell with a rotation and an upper flag,
 * sending the cabin identity and the layout revision it last saw.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace GondolaCableCar;

public sealed partial class EntityLargeGondolaCabin
{
    internal void RequestWorkplacePlacement(LargeHouseCell cell, int rotation,
        bool upper = false)
    {
        // Rotation must be 0 to 3; invalid cells or rotations are never sent.
        if (Api is not ICoreClientAPI client || rotation is < 0 or > 3 ||
            !LargeHouseLayout.CanPlace(cell)) return;
        long revision = WatchedAttributes.GetTreeAttribute(PublicLayoutKey)
            ?.GetLong("revision", -1) ?? -1;
        // Nothing goes out before both a layout revision and the cabin identity are known.
        if (revision < 0 || CabinIdentity == Guid.Empty) return;
        client.Network.SendEntityPacket(EntityId, LargeWorkplacePlacementWire.Place,
            LargeWorkplacePlacementWire.Encode(new LargeWorkplacePlacementRequest(
                CabinIdentity, revision, cell, rotation, upper)));
    }
}
