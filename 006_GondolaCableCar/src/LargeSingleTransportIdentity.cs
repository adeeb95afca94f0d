/*
 * Ties a cabin entity and a serialized virtual-cabin snapshot to one route record. Matches accepts
 * only a large cabin whose entity id, non-empty identity and dimension agree with the route's live
 * cabin and first node. Validate decodes the snapshot's single entity into a fresh cabin, runs
 * Matches and checks any furnishing tree, throwing InvalidDataException on the first mismatch.
 */
using Vintagestory.API.Common.Entities;
using VintagestoryData = Vintagestory.API.Datastructures;

namespace GondolaCableCar;

internal static class LargeSingleTransportIdentity
{
    /// <summary>True only for the exact virtual cabin entity recorded in the canonical route.</summary>
    internal static bool Matches(Entity entity, LargeSingleRouteRecord route) =>
        entity is EntityLargeGondolaCabin cabin
        && route.Cabin.Exists && route.Cabin.EntityId > 0L
        && cabin.EntityId == route.Cabin.EntityId
        && cabin.CabinIdentity != Guid.Empty
        && cabin.CabinIdentity == route.CabinIdentity
        && route.Nodes.Count > 0
        && cabin.Pos.Dimension == route.Nodes[0].Dimension;

    /// <summary>Every public snapshot entry validates this closed set. Extra, malformed or
    /// duplicated native or furnishing data makes the payload non-recoverable.</summary>
    internal static void Validate(VirtualCabinSnapshot snapshot, LargeSingleRouteRecord route)
    {
        VirtualCabinSnapshotCodec.Validate(snapshot);
        // The snapshot must hold exactly one entity, and that entity must use this cabin class
        // name.
        if (!LargeSingleTopology.ValidRecord(route) || snapshot.Entities.Count != 1
            || snapshot.Entities[0].ClassName != "EntityLargeGondolaCabin")
            throw new InvalidDataException("Large house native payload belongs to a different transport system.");
        EntityLargeGondolaCabin cabin = new();
        // A truncated stream is rethrown as InvalidDataException, keeping the original as its
        // inner exception.
        try { VirtualCabinSnapshotCodec.ReadEntity(snapshot.Entities[0], cabin, null); }
        catch (EndOfStreamException error) { throw new InvalidDataException("Truncated native Large house payload.", error); }
        // Matches ties the decoded cabin to the route's first node dimension; the snapshot must
        // also declare that same dimension.
        if (!Matches(cabin, route) || snapshot.Dimension != cabin.Pos.Dimension)
            throw new InvalidDataException("Large house identity, dimension or route ownership changed.");
        if (cabin.Attributes.HasAttribute("largeHouseFurnishings"))
        {
            VintagestoryData.TreeAttribute furnishings =
                cabin.Attributes.GetTreeAttribute("largeHouseFurnishings")
                as VintagestoryData.TreeAttribute;
            // A missing furnishing attribute is accepted. One that is present but not a
            // TreeAttribute, or that fails to load, rejects the payload.
            if (furnishings == null || !LargeHouseFurnishing.TryLoad(furnishings, out _))
                throw new InvalidDataException("Large house furnishings are invalid; original native data must be retained.");
        }
    }
}
