/*
 * Handles a click on a roofed-station gate. It returns false only when the click is not on a gate;
 * every later refusal still reports the click as handled. Clients stop once a gate is picked. The
 * server checks reach, dimension, claims, pending refunds or returns and route locks before
 * toggling. It will not toggle a gate whose stored bit is set while a player stands in it. It then
 * toggles the persisted mask and copies the stored result to each loaded owned gate cell and to
 * the controller. Exceptions from the toggle or the propagation are logged.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>Server mutation first; clients receive only confirmed selector changes.</summary>
internal static class LargeStationGateInteraction
{
    /// <summary>Returns true only for a coherent station-gate selector. Never throws.</summary>
    internal static bool Handle(IWorldAccessor world, IPlayer player, BlockSelection selection)
    {
        if (selection?.HitPosition == null || selection.Position == null
            || player?.Entity is not { Alive: true } entity) return false;
        if (world.BlockAccessor.GetBlockEntity(selection.Position) is not BlockEntityLargeSingleStructure block
            || block.Owner is not { } owner
            || owner.Profile != LargeSingleStructureDesign.For(LargeSingleStructureKind.RoofedStation, -1).Code) return false;
        ICoreAPI api = block.Api; if (api == null) return false;
        block.RefreshGateOwner();
        LargeSingleSiteGeometry geometry = LargeSingleSiteAssets.Geometry(api, owner.SiteView());
        // The clicked block becomes a cell offset from the owner origin; a block at X 105 with
        // owner X 100 gives cell X 5.
        int gate = geometry.PickGate(new CollisionCell(block.Pos.X - owner.X, block.Pos.Y - owner.Y,
            block.Pos.Z - owner.Z), selection.HitPosition, block.GateMask);
        if (gate < 0) return false;
        if (world.Side != EnumAppSide.Server) return true; // client retains its unchanged visual mask
        GondolaCableCarModSystem system = GondolaCableCarModSystem.For(world);
        LargeSingleRouteStore store = system?.LargeWorld?.Store;
        LargeSingleRouteRecord route = store?.FindNode(owner.SiteId);
        LargeSingleNode station = route?.Nodes.Single(n => n.Id == owner.SiteId);
        // Selection coordinates were measured from the client target, not from the current access box
        // or the locally stale gate mask. Validate that original hit against actual range and current
        // front-edge connectivity before any serial update or owner-idempotent refresh.
        Vec3d hit = LargeWorldCoordinates.Internal(selection.Position).Add(selection.HitPosition);
        double range = player.WorldData.PickingRange;
        ConstructionSiteState site = station?.Construction;
        // The reach limit is range plus 0.25, compared squared from the eye position. A range of 5
        // allows a squared distance up to 27.5625; a non-finite or non-positive range is refused.
        if (site == null || !owner.Owns(site) || site.Refund != null
            || system?.ConstructionSites?.HasReturn(site.SiteId) == true
            || !double.IsFinite(range) || range <= 0d
            || entity.Pos.Dimension != owner.Dimension
            || entity.Pos.XYZ.Add(entity.LocalEyePos).SquareDistanceTo(hit) > (range + .25) * (range + .25)
            || !world.Claims.TryAccess(player, block.Pos, EnumBlockAccessFlags.Use)
            || !world.Claims.TryAccess(player, ConstructionSiteGeometry.Controller(site),
                EnumBlockAccessFlags.Use)
            || VirtualTransportInteractionLocks.IsRouteLocked(world, false, route.Id)) return true;
        // When this gate's bit is set in the stored mask, an occupied gate keeps it unchanged.
        if ((station.GateMask & (1 << gate)) != 0 && Occupied(world, geometry, site, gate)) return true;
        try
        {
            // A concurrent winner makes the server selector unchanged; propagate evidence below is skipped.
            if (!LargeStationGateState.Toggle(store, site.SiteId,
                    site.CompletionOperationId, gate, block.GateMask)) return true;
            // The mask is read back from the store after the toggle, so propagation uses the
            // persisted value rather than the block's local one.
            int actualMask = store.RuntimeNodeOwner(site.SiteId).Nodes
                .Single(n => n.Id == site.SiteId).GateMask;
            foreach (BlockPos pos in geometry.GateCells
                .Select(c => LargeSingleSiteGeometry.World(c, ConstructionSiteGeometry.Origin(site)))
                .Append(ConstructionSiteGeometry.Controller(site)).Distinct())
            {
                // Cells in unloaded chunks are skipped.
                if (world.BlockAccessor.GetChunkAtBlockPos(pos) == null) continue;
                // Never create replacement owners merely because a stale interaction raced persistence.
                if (world.BlockAccessor.GetBlockEntity(pos)
                    is BlockEntityLargeSingleStructure target && target.Owner?.Owns(site) == true)
                    target.SetGateMask(actualMask);
            }
            // The sound follows the gate's resulting bit and is heard within 32 blocks at volume
            // 0.8.
            world.PlaySoundAt(
                LargeStationGates.Sound((actualMask & (1 << gate)) != 0),
                hit.X, hit.Y, hit.Z, null, false, 32, .8f);
        }
        catch (Exception error)
        {
            // Autosave/client refresh retries the durable selector without exposing optimistic state.
            api.Logger.Error("[GondolaCableCar] Huge safety gate operation remains unchanged or awaits owner refresh: {0}", error);
        }
        return true;
    }

    /// <summary>
    /// Tests whether any living online player in the site's dimension overlaps the gate's selection
    /// boxes. Each box is offset by its cell and the site origin, and the overlap test is strict,
    /// so boxes that only touch faces do not count.
    /// </summary>
    private static bool Occupied(IWorldAccessor world, LargeSingleSiteGeometry geometry,
        ConstructionSiteState site, int gate)
    {
        Vec3d origin = LargeWorldCoordinates.Internal(ConstructionSiteGeometry.Origin(site));
        foreach (IPlayer candidate in world.AllOnlinePlayers)
        {
            if (candidate.Entity is not { Alive: true } seen || seen.Pos.Dimension != site.Dimension) continue;
            Vec3d p = seen.Pos.XYZ; Cuboidf c = seen.CollisionBox;
            foreach (KeyValuePair<CollisionCell, Cuboidf[]> part in geometry.GateSelection(gate, 0))
                foreach (Cuboidf b in part.Value)
                    if (p.X + c.X2 > origin.X + part.Key.X + b.X1 && p.X + c.X1 < origin.X + part.Key.X + b.X2
                        && p.Y + c.Y2 > origin.Y + part.Key.Y + b.Y1 && p.Y + c.Y1 < origin.Y + part.Key.Y + b.Y2
                        && p.Z + c.Z2 > origin.Z + part.Key.Z + b.Z1 && p.Z + c.Z1 < origin.Z + part.Key.Z + b.Z2)
                        return true;
        }
        return false;
    }
}
