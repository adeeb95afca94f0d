/*
 * Handles using a cabin kit on a block, on the server only. If the block is a medium loop
 * structure, the click goes to the medium placement flow. Otherwise the block must resolve to a
 * station node of a route that is valid once its structures are reconciled. An existing cabin
 * record is first offered a respawn, and if the route still has a cabin nothing is placed.
 * Otherwise the record is filled from the kit, the entity is spawned and the initial module
 * loadout is applied. A failure at either of those steps rolls the record back, bumps the route
 * revision and commits it, and only full success consumes the kit outside creative mode.
 */
using System;
using System.IO;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>
/// Places a cabin at a gondola station from the saved materials on the item.
/// An invalid saved cabin never changes the route and the item is kept.
/// </summary>
public sealed class ItemCabinKit : ItemConstructedCabin
{
    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel, EntitySelection? entitySel, bool firstEvent, ref EnumHandHandling handHandling)
    {
        if (blockSel is null) return;

        // Set before the side check so the client also suppresses the default use action; all
        // route work below runs on the server only.
        handHandling = EnumHandHandling.PreventDefaultAction;
        if (byEntity.World.Side != EnumAppSide.Server || byEntity is not EntityPlayer entityPlayer)
        {
            return;
        }

        var node = GondolaUtil.ResolveCableNode(byEntity.World, blockSel.Position);
        var mod = GondolaCableCarModSystem.For(byEntity.World);
        if (byEntity.World.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityMediumLoopStructure)
        {
            // Only the first event of a held interaction begins medium placement, so holding the
            // button does not start it again; returning afterwards skips the station checks
            // entirely.
            if (firstEvent && entityPlayer.Player is IServerPlayer mediumPlayer && mod is not null)
            {
                mod.MediumPlacement?.Begin(mediumPlayer, blockSel);
            }

            return;
        }

        var route = node is not null && mod is not null
            ? mod.RouteManager?.GetRoute(node.RouteId)
            : null;
        if (node is null || node.Kind != GondolaNodeKind.Station || route is null)
        {
            GondolaUtil.Notify(entityPlayer.Player, "The cabin must be built at a gondola station.");
            return;
        }

        // Reconciling first lets the validity check below see the current state of the route's
        // structures.
        mod.RouteManager?.ReconcileRouteStructures(route);
        if (route.Validity != GondolaRouteValidity.Valid)
        {
            GondolaUtil.Notify(entityPlayer.Player, $"The route is not ready: {route.InvalidReason}");
            return;
        }

        if (route.Cabin.Exists)
        {
            // An entity id of 0, or an id that no longer resolves to a cabin entity, means the
            // record exists without its entity; this flag only picks the message shown after a
            // successful respawn.
            bool missingEntity = route.Cabin.EntityId == 0
                || byEntity.World.GetEntityById(route.Cabin.EntityId) is not EntityGondolaCabin;
            if (byEntity.World.Api is ICoreServerAPI serverForRestore
                && mod.RouteManager is not null
                && GondolaCabinSimulation.TrySpawnImmediately(serverForRestore, mod.Config, mod.RouteManager, route))
            {
                GondolaUtil.Notify(entityPlayer.Player, missingEntity ? "The missing gondola cabin was restored." : "This route already has a cabin.");
                return;
            }

            // Reached when the respawn attempt failed; if the record still marks a cabin the kit
            // is not used, and if it no longer does, placement continues as for an empty route.
            if (route.Cabin.Exists)
            {
                GondolaUtil.Notify(entityPlayer.Player, "This route already has a cabin.");
                return;
            }
        }

        if (mod is null
            || !RouteTopology.TryBuildOrderedPath(route, mod.Config, out var path, out _, out _)
            || path is null)
        {
            return;
        }

        // FindIndex yields -1 if the clicked station is not on the ordered path.
        int nodeIndex = path.OrderedNodes.FindIndex(candidate => candidate.NodeId == node.NodeId);

        // Saved materials that fail validation leave route and inventory untouched.
        if (slot.Itemstack?.Collectible != this) return;
        byte[] saved;
        // Capture runs before any route field is written, so the catch can return with nothing to
        // undo.
        try { saved = CabinBuildCodec.Capture(slot.Itemstack.Attributes, Code.Path); }
        catch (InvalidDataException)
        {
            GondolaUtil.Notify(entityPlayer.Player, "The cabin's saved materials are invalid. Its item has not been used.");
            return;
        }

        route.Cabin.Exists = true;
        route.Cabin.ConstructionMaterials = saved;
        // The variant comes from the kit item's own attributes; null is passed when it has no
        // cabinVariant entry.
        route.Cabin.Variant = GondolaConstants.PlacedCabinVariant(Attributes?["cabinVariant"].AsString(null));
        // Starts the cabin at the clicked station's distance along the path: index 2 with
        // cumulative distances [0, 12, 30] gives 30, while an index of -1 falls back to index 0,
        // the path start.
        route.Cabin.DistanceAlongRoute = path.CumulativeNodeDistances[Math.Max(0, nodeIndex)];
        route.Cabin.Direction = GondolaGearDirection.Neutral;
        route.Cabin.DwellSecondsRemaining = 0;
        route.Cabin.LastDockedNodeId = node.NodeId;
        route.Cabin.EntityId = 0;
        route.Cabin.SpawnSuspended = false;
        route.Cabin.SpawnError = string.Empty;

        var server = byEntity.World.Api as ICoreServerAPI;
        if (server is null || mod.RouteManager is null
            || !GondolaCabinSimulation.TrySpawnImmediately(server, mod.Config, mod.RouteManager, route))
        {
            string spawnError = string.IsNullOrWhiteSpace(route.Cabin.SpawnError)
                ? "The cabin entity could not be created."
                : route.Cabin.SpawnError;
            // Rolls back the record written above; the revision bump and commit publish the
            // rollback.
            route.Cabin.Exists = false;
            route.Cabin.EntityId = 0;
            route.Revision++;
            mod.RouteManager?.CommitRouteMutation(route);
            GondolaUtil.Notify(entityPlayer.Player, $"Gondola placement failed: {spawnError}");
            return;
        }

        var cabin = byEntity.World.GetEntityById(route.Cabin.EntityId) as EntityGondolaCabin;
        // Loadout name from the item attributes, defaulting to "empty" when absent.
        string initialLoadout = Attributes?["initialLoadout"].AsString("empty") ?? "empty";
        string moduleError = string.Empty;
        if (cabin is null || !GondolaCabinModules.TryApplyInitialLoadout(cabin, initialLoadout, out moduleError))
        {
            // Remove the partly set up cabin so the route returns to its previous state.
            if (cabin is not null)
            {
                GondolaCabinModules.Inventory(cabin)?.Clear();
                cabin.Die(EnumDespawnReason.Removed);
            }

            route.Cabin.Exists = false;
            route.Cabin.EntityId = 0;
            route.Cabin.Speed = 0;
            route.Cabin.Direction = GondolaGearDirection.Neutral;
            route.Revision++;
            mod.RouteManager.CommitRouteMutation(route);
            GondolaUtil.Notify(entityPlayer.Player, $"Gondola placement failed: {(string.IsNullOrWhiteSpace(moduleError) ? "The initial cabin modules could not be installed." : moduleError)}");
            return;
        }

        route.Revision++; // Publish the spawned entity under its final cabin identity.
        mod.RouteManager.CommitRouteMutation(route);
        GondolaUtil.Notify(entityPlayer.Player, "Gondola cabin installed.");
        // The kit is consumed only after the cabin and its modules are in place, and never in
        // creative mode.
        if (entityPlayer.Player.WorldData.CurrentGameMode != EnumGameMode.Creative)
        {
            slot.TakeOut(1);
            slot.MarkDirty();
        }
    }
}
