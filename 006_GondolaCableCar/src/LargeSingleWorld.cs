/*
 * Keeps the server's persisted route store for Huge gondola routes and connects it to construction
 * sites, cabin controls, house lifting and structure or cable removal. Load rebuilds all state
 * from the save game when a save is loaded, and writes route bytes back through a callback that
 * throws once disposed. A failed load leaves Store null, so Writable is false and the editing
 * entry points refuse. UseVirtualTravel must run after a successful load to attach the runtime,
 * travel session and dismantling helper that lifting and cable removal need. Route edits use
 * optimistic revisions: read Revision, increment it, then TryCommit against the old value.
 * Planning changes are broadcast to clients along with throttled motion batches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.Server;
using AssetLocation = Vintagestory.API.Common.AssetLocation;

namespace GondolaCableCar;
/// Root, guideway, and cable persistence for Huge routes.

sealed class LargeSingleWorld : IDisposable
{
    readonly ICoreServerAPI api;
    readonly GondolaCableCarConfig config;
    /// <summary>
    /// Removal groups decoded from prepared save keys during Load; GroupFor expects at most one
    /// group to list a given site id.
    /// </summary>
    internal List<LargeSingleRemovalGroup> RemovalGroups { get; } = new();
    readonly LargeSinglePlanningNetwork? planningNetwork;
    /// <summary>
    /// Last planning message sent; PublishPlanning compares new geometry against it so that only
    /// real geometry changes are rebroadcast.
    /// </summary>
    LargeSinglePlanningMessage? lastPlanning;
    internal LargeSingleRouteStore? Store { get; private set; }
    /// <summary>
    /// Editing requires a loaded store and a live instance; a load failure or Dispose turns this
    /// false.
    /// </summary>
    internal bool Writable => !disposed && Store is not null;
    /// <summary>
    /// warnedRemoval makes removal failures log once per instance instead of on every retry.
    /// </summary>
    bool disposed, warnedRemoval;
    LargeSingleRuntime? runtime;
    VirtualTransportServerSession? travel;
    LargeSingleDismantling? dismantling;
    /// <summary>
    /// Starting at -1000 means the first unforced PublishMotion passes the 200 ms throttle as soon
    /// as the world clock is at or above -800 ms.
    /// </summary>
    long lastMotionMs = -1000;
    /// <summary>
    /// Counter stamped on each motion batch, so clients can order batches; it resets to 0 on each
    /// Load.
    /// </summary>
    long motionPublication;
    /// <summary>
    /// Routes whose states were published as existing in the last batch; MotionSnapshot queries
    /// them again even if the runtime no longer lists them as cabin routes.
    /// </summary>
    readonly HashSet<string> motionOwners = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-route lamp history: the cabin id, sample time, signed speed and state last published,
    /// used to fill in previous-sample fields for the next batch.
    /// </summary>
    readonly Dictionary<string, (Guid Cabin, double Sample, double Signed, LargeSingleMotionState? State)>
        lampMotionSamples = new(StringComparer.Ordinal);

    /// <summary>
    /// Server-authoritatively lifts an eligible House and commits a physical
    /// source to one Huge gondola or to durable native retirement.
    /// </summary>
    internal bool TryLiftHouse(
        Vintagestory.API.Server.IServerPlayer player,
        EntityLargeGondolaCabin house,
        out string error)
    {
        // Generic error for every early refusal that does not set a more specific key below.
        error = "gondolacablecar:lifting-unavailable";
        // The store must be writable and travel bound, the house must be a live server entity that
        // is not locked and is in the player's dimension, the player must hold the lifting tool,
        // and the house must match the route found by its cabin identity.
        if (!Writable || travel is null
            || !house.Alive || house.Api?.Side != EnumAppSide.Server
            || VirtualTransportInteractionLocks.IsLocked(house)
            || player.Entity.Pos.Dimension != house.Pos.Dimension
            || player.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible
                is not ItemGondolaLiftingTool
            || Store?.FindCabin(house.CabinIdentity) is not { } route
            || !LargeSingleTransportIdentity.Matches(house, route))
            return false;
        // The house must carry no modules before it can be lifted.
        if (!CabinLiftingContents.Empty(house)) { error = "gondolacablecar:lifting-modules"; return false; }
        // The cabin must be stationary and in neutral; a cabin at zero speed that is still in gear
        // is refused.
        if (!GondolaLiftingRules.Stationary(route.Cabin.Speed)
            || route.Cabin.Direction != GondolaGearDirection.Neutral)
        { error = "gondolacablecar:lifting-stop"; return false; }
        // The path is needed to locate the boarding station; if no path can be built, the refusal
        // keeps the generic error.
        if (!LargeSingleTopology.TryPath(route, config, out var path, out _, out _))
            return false;
        // Lifting is allowed only when the cabin's distance along the route places it at a
        // boarding station; that station's block is checked for claims below.
        if (GondolaLiftingRules.BoardingStation(path, route.Cabin.DistanceAlongRoute)
                is not { } station)
        { error = "gondolacablecar:lifting-station"; return false; }
        // Reach is measured from the eye position, converted into house-local coordinates using
        // the house position and yaw.
        var playerPosition = player.Entity.Pos.XYZ.AddCopy(player.Entity.LocalEyePos);
        // The player needs build-or-break access at both the station block and the house block, as
        // well as reach.
        if (!LargeSingleLiftingRules.WithinReach(
                LargeHousePicking.ToLocal(playerPosition, house.Pos.XYZ, house.Pos.Yaw),
                player.WorldData.PickingRange)
            || !api.World.Claims.TryAccess(
                player, station.BlockPosition, EnumBlockAccessFlags.BuildOrBreak)
            || !api.World.Claims.TryAccess(
                player, house.Pos.AsBlockPos, EnumBlockAccessFlags.BuildOrBreak))
        { error = "gondolacablecar:lifting-access"; return false; }
        // Any online player counted as occupying the house blocks the lift.
        if (VirtualTransportOccupancy.HasPlayers(
                house,
                from candidate in api.World.AllOnlinePlayers select candidate.Entity))
        { error = "gondolacablecar:lifting-occupied"; return false; }
        // Admission/capacity/access are only the surface reservation.  The
        // durable plan must exist and prove every live return fits before the
        // house generation is captured.  Nothing else can leave the house while
        // its journey is pending.
        if (!CabinPickupDelivery.TryPrepare(
                player, "large-gondola-cabin", out var delivery, out error))
            return false;
        // Passed as false both to the dormant recovery preparation and to BeginHouseLift.
        var committedReturn = false;
        try
        {
            // A snapshot under a fresh GUID with generation 1 feeds a local ledger that is
            // detached and exported with no-op callbacks, so the dormant plan is prepared before
            // travel starts.
            var snapshot = VirtualCabinSnapshotCodec.Capture(house, Guid.NewGuid().ToString("N"), 1);
            var ledger = new VirtualTransportLedger();
            var detach = ledger.PrepareDetach(snapshot, _ => { });
            ledger.FinishDetach(detach, _ => { });
            // Any exception from the recovery preparation reaches the catch below before
            // BeginHouseLift runs.
            VirtualTransportRecoveryPlan.PrepareDormant(
                ledger.Export(), api.World, name => api.World.ClassRegistry.CreateEntity(name),
                committedReturn, api.World.RemappedEntities, api);
            // Delivery lands half a block above the player's feet, in the player's dimension.
            var destination = new Vec3d(
                player.Entity.Pos.X, player.Entity.Pos.Y + .5, player.Entity.Pos.Z);
            var result = travel.BeginHouseLift(route, path,
                new NativeTransportDestination(destination, 0,
                    player.Entity.Pos.Dimension, delivery),
                committedReturn);
            // Success clears the error; a false result from BeginHouseLift keeps the generic
            // error.
            if (result) error = string.Empty;
            return result;
        }
        catch (Exception ex)
        {
            // The car has either not started or has already committed native
            // return. Never invent a second owner for the physical entity.
            api.Logger.Error(
                "[GondolaCableCar] Huge lifting retained its source or pending native return: {0}",
                ex);
            // Exceptions are logged and reported as failure, leaving the house or its pending
            // return as they were.
            return false;
        }
    }

    /// <summary>
    /// Registers for save-loaded and world-save events; the join handler is added only when a
    /// planning network exists, matching the check in Dispose.
    /// </summary>
    internal LargeSingleWorld(
        ICoreServerAPI api,
        GondolaCableCarConfig config,
        LargeSinglePlanningNetwork? planningNetwork = null)
    {
        this.api = api;
        this.config = config;
        this.planningNetwork = planningNetwork;
        api.Event.SaveGameLoaded += Load;
        api.Event.GameWorldSave += Save;
        if (planningNetwork is not null)
            api.Event.PlayerNowPlaying += SendPlanning;
    }

    /// <summary>
    /// Resets all runtime, removal, planning and motion state before reading the save, so that
    /// reloading the world never mixes state from the previous load.
    /// </summary>
    void Load()
    {
        runtime?.Dispose(); runtime = null;
        travel = null;
        dismantling?.Dispose(); dismantling = null;
        RemovalGroups.Clear();
        // Detaching from the old store stops it calling PublishPlanning after it is replaced.
        if (Store is not null) Store.PlanningChanged -= PublishPlanning;
        Store = null;
        lastPlanning = null;
        lastMotionMs = -1000;
        motionOwners.Clear();
        lampMotionSamples.Clear();
        motionPublication = 0;
        try
        {
            // House-insertion recovery runs only if the save holds at least one insertion key, and
            // it runs before the route store is built from saved data.
            if (api.WorldManager.SaveGame is SaveGame loadedSave
                && loadedSave.ModData?.Keys.Any(
                    k => k.StartsWith(
                        "gondolacablecar:large-single-insertion-",
                        StringComparison.Ordinal)) == true)
                // Only an actual prepared insertion can select the
                // award-removal path.  Do not pay for a parse of the One
                // route store on every ordinary save.
                new ConstructionPaymentPersistence(api).RecoverHouseInsertions();
            // The store gets the saved bytes and a writer callback; every persisted route write
            // goes through that callback.
            Store = new LargeSingleRouteStore(
                api.WorldManager.SaveGame.GetData("gondolacablecar:large-single-routes"),
                bytes =>
                {
                    // A write arriving after Dispose throws here instead of touching the save
                    // game.
                    if (disposed) throw new ObjectDisposedException(nameof(LargeSingleWorld));
                    api.WorldManager.SaveGame.StoreData(
                        "gondolacablecar:large-single-routes", bytes);
                });
            // Each removal key becomes a reserved group on the store; a decode or reserve failure
            // drops the whole load into the catch below.
            foreach (var prepared in (api.WorldManager.SaveGame as SaveGame)?.ModData
                ?? new ConcurrentDictionary<string, byte[]>())
            {
                if (!prepared.Key.StartsWith("gondolacablecar:large-single-removal-",
                    StringComparison.Ordinal)) continue;
                var group = LargeSingleRemovalGroup.Decode(
                    prepared.Key, prepared.Value,
                    api.WorldManager.SaveGame.SavegameIdentifier);
                Store.ReserveRemoval(group);
                RemovalGroups.Add(group);
            }

            // Planning changes are subscribed to only after a fully successful load.
            Store.PlanningChanged += PublishPlanning;
        }
        catch (Exception ex)
        {
            // On any failure Store stays null, so Writable is false and Huge editing is refused
            // until the next load.
            Store = null;
            api.Logger.Error("[GondolaCableCar] Huge route data retained unchanged; Huge editing disabled: {0}", ex);
        }
    }

    /// <summary>Bind the companion native server before the world signal says Huge is ready.</summary>
    internal void UseVirtualTravel(VirtualTransportServerSession session)
    {
        // Binding is one-time per load; Load disposes runtime and clears travel, so a reload
        // allows binding again.
        if (!Writable || runtime is not null)
            throw new InvalidOperationException("Large native travel prerequisites are unavailable or already bound.");
        // The runtime calls PublishMotion to push cosmetic motion while routes move.
        runtime = new LargeSingleRuntime(api, Store!, config, session, PublishMotion);
        travel = session;
        // Dismantling is created only when the mod system has a construction site datastore;
        // without one, cable removal returns false and non-empty structure removal cannot begin.
        var datastore = GondolaCableCarModSystem.For(api)?.ConstructionSites;
        if (datastore is not null)
            dismantling = new LargeSingleDismantling(api, this, datastore, config, session);
    }

    /// <summary>
    /// Runtime motion is flushed into the store on each world save; a failure is logged so the save
    /// itself continues.
    /// </summary>
    void Save()
    {
        try { Store?.FlushRuntime(); }
        catch (Exception ex)
        { api.Logger.Error(
            "[GondolaCableCar] Huge motion remains pending for save: {0}", ex); }
    }

    /// <summary>
    /// Builds a planning message from the store and broadcasts it only when its geometry differs
    /// from the last one sent; a change also refreshes station ends and forces a motion publish.
    /// </summary>
    void PublishPlanning()
    {
        if (Store is null || planningNetwork is null) return;
        try
        {
            var message = LargeSinglePlanningMessage.From(Store);
            if (lastPlanning is null || !message.SameGeometry(lastPlanning))
            {
                lastPlanning = message;
                RefreshStationEnds(message);
                planningNetwork.Broadcast(message);
                // Forcing skips the 200 ms throttle, so clients get motion for the new geometry
                // straight away.
                PublishMotion(force: true);
            }
        }
        catch (Exception ex)
        {
            api.Logger.Warning("[GondolaCableCar] Large planning synchronization failed: {0}", ex.Message);
        }
    }

    /// <summary>
    /// For every station with geometry revision 1 or higher, pushes the closed-end mask to each
    /// loaded end or controller block entity that still belongs to that station's construction.
    /// </summary>
    void RefreshStationEnds(LargeSinglePlanningMessage message)
    {
        foreach (var route in message.Routes)
        foreach (var station in route.Nodes.Where(
            node => node.Kind == LargeSingleStructureKind.Station && node.GeometryRevision >= 1))
        {
            // The construction state is read from the node that owns the runtime record; stations
            // without one are skipped.
            var owner = Store!.RuntimeNodeOwner(station.Id);
            var state = owner.Nodes.Single(candidate => candidate.Id == station.Id).Construction;
            if (state is null) continue;
            var ends = LargeStationEnds.ClosedMask(route, station);
            var geometry = LargeSingleSiteAssets.Geometry(api, state);
            // Distinct avoids visiting a cell twice when the controller cell is also an end cell.
            foreach (var local in geometry.EndCells.Append(geometry.ControllerCell).Distinct())
            {
                var position = LargeSingleSiteGeometry.World(
                    local, ConstructionSiteGeometry.Origin(state));
                // Unloaded chunks are skipped; a later geometry change refreshes them again.
                if (api.World.BlockAccessor.GetChunkAtBlockPos(position) is null)
                    continue;
                // Only a block entity whose owner still owns this exact state is updated, so a
                // block reused by another site is left alone.
                if (api.World.BlockAccessor.GetBlockEntity(position)
                    is BlockEntityLargeSingleStructure blockOwner
                    && blockOwner.Owner?.Owns(state) == true)
                    blockOwner.SetClosedEnds(ends);
            }
        }
    }

    /// <summary>
    /// A joining player gets the cached planning message, built lazily if none exists yet, followed
    /// by a fresh motion snapshot.
    /// </summary>
    void SendPlanning(IServerPlayer player)
    {
        if (Store is null || planningNetwork is null) return;
        try
        {
            lastPlanning ??= LargeSinglePlanningMessage.From(Store);
            planningNetwork.Send(player, lastPlanning);
            planningNetwork.SendMotion(player, MotionSnapshot());
        }
        catch (Exception ex)
        {
            api.Logger.Warning("[GondolaCableCar] Large planning join synchronization failed: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Elapsed world time in seconds, clamped so a negative clock reads as 0.
    /// </summary>
    internal static double MotionSeconds(IWorldAccessor world)
        => Math.Max(0, world.ElapsedMilliseconds) / 1000.0;

    /// <summary>
    /// Collects a state for each runtime cabin route plus the last published owners, deduplicated;
    /// each state is marked reserved if the store has reserved the route or the route is locked.
    /// </summary>
    LargeSingleMotionBatch MotionSnapshot()
    {
        var batch = new LargeSingleMotionBatch {
            GeometryGeneration = lastPlanning!.Generation,
            Publication = ++motionPublication,
            States = Store!.RuntimeCabinRoutes().Concat(motionOwners)
                .Distinct(StringComparer.Ordinal)
                .Select(Store.RuntimeRecord)
                .Where(r => r is not null)
                .Select(r => LargeSingleMotionState.From(r!, Store.Reserved(r!.Id) ||
                    VirtualTransportInteractionLocks.IsRouteLocked(api.World, false, r.Id)))
                .ToList()
        };
        var now = MotionSeconds(api.World);
        foreach (var state in batch.States)
        {
            // Without a usable prior sample, the previous fields equal the current sample, giving
            // zero change.
            state.SampleSeconds = Math.Max(0, now); state.PreviousSampleSeconds = state.SampleSeconds;
            state.PreviousSignedSpeed = state.Speed * state.Direction;
            // Prior history counts only for the same cabin within one second. Example: prior at
            // 10.0 s with signed speed 3 and now 10.4 s gives previous 10.0 s and 3; now 11.5 s or
            // a new cabin id discards it.
            if (lampMotionSamples.TryGetValue(state.RouteId, out var prior)
                && prior.Cabin == state.CabinId && now >= prior.Sample && now - prior.Sample <= 1)
            {
                // A second snapshot at the same instant reuses the previous fields of the state
                // already published, so repeated sends do not collapse the previous sample onto
                // the current one.
                if (now == prior.Sample && prior.State is not null)
                {
                    state.PreviousSampleSeconds = prior.State.PreviousSampleSeconds;
                    state.PreviousSignedSpeed = prior.State.PreviousSignedSpeed;
                }
                else
                {
                    state.PreviousSampleSeconds = prior.Sample;
                    state.PreviousSignedSpeed = prior.Signed;
                }
            }
            // Signed speed is speed times direction; this entry becomes the prior for the next
            // batch.
            lampMotionSamples[state.RouteId] = (state.CabinId, state.SampleSeconds,
                state.Speed * state.Direction, state);
        }
        // History is kept only for routes whose states still exist, so removed routes stop
        // accumulating entries.
        var retained = batch.States.Where(s => s.Exists).Select(s => s.RouteId).ToHashSet(StringComparer.Ordinal);
        foreach (var route in lampMotionSamples.Keys.Where(k => !retained.Contains(k)).ToArray())
            lampMotionSamples.Remove(route);
        return batch;
    }

    /// <summary>
    /// Publishes at most every 200 ms unless forced. Example: last publish at 1000 ms, now 1150 ms,
    /// and not forced means the call returns without sending.
    /// </summary>
    void PublishMotion(bool force = false)
    {
        if (Store is null || planningNetwork is null) return;
        var now = api.World.ElapsedMilliseconds;
        if (!force && now - lastMotionMs < 200) return;
        try
        {
            lastPlanning ??= LargeSinglePlanningMessage.From(Store);
            var batch = MotionSnapshot();
            // Empty batches are not broadcast, but they still advance the publication counter and
            // the throttle time.
            if (batch.States.Count > 0) planningNetwork.BroadcastMotion(batch);
            // The next batch includes routes that exist now, even if the runtime stops listing
            // them.
            motionOwners.Clear();
            foreach (var state in batch.States.Where(s => s.Exists)) motionOwners.Add(state.RouteId);
            lastMotionMs = now;
        }
        catch (Exception ex)
        {
            api.Logger.Warning("[GondolaCableCar] Large cosmetic motion synchronization failed: {0}", ex.Message);
        }
    }

    /// <summary>
    /// The route key is the first insertion site.  Later placements attach to
    /// a native endpoint or to the exact link recorded before any later cable.
    /// </summary>
    internal string RouteFor(ConstructionSiteState site)
    {
        // Returns an empty string when not writable or when the profile is not a large single
        // construction kind.
        if (!Writable
            || !LargeSingleConstructionAssembly.TryKind(site.ProfileCode, out _))
            return string.Empty;
        // The site's own node wins; otherwise the station's node, or the planned previous node
        // when there is no station id.
        var adjacency = Store!.FindNode(site.SiteId)?.Id
            ?? Store.FindNode(string.IsNullOrEmpty(site.StationId)
                ? site.PlannedPreviousId : site.StationId)?.Id;
        // Only a site with no station may found a route, keyed "large-" plus its id; for example,
        // site "a1" gives "large-a1". A site with a station but no known owner gets an empty
        // string.
        return adjacency ?? (string.IsNullOrEmpty(site.StationId)
            ? "large-" + site.SiteId : string.Empty);
    }

    /// <summary>
    /// Builds a node from the site's position and heading, with deep copies of the wear and the
    /// whole site, so later edits to either do not reach the stored node.
    /// </summary>
    internal static LargeSingleNode PreparedNode(
        ConstructionSiteState site, RollerWearState wear) => new()
    {
        Id = site.SiteId, Kind = LargeSingleConstructionAssembly.Kinds[site.ProfileCode],
        X = site.X, Y = site.Y, Z = site.Z, Dimension = site.Dimension,
        Heading = site.Heading, StationId = site.StationId,
        StationSide = site.StationSide, RollerWear = wear.DeepClone(),
        Construction = ProtoBuf.Serializer.DeepClone(site)
    };

    /// <summary>
    /// Complete a match interrupted after Huge commits and before the small
    /// datastore receives its durable snapshot.  The datastore now writes the
    /// prepared input before this call, so the clean record replay/commit
    /// cannot lose its ownership winner.
    /// </summary>
    internal bool HasRegistered(ConstructionSiteState site, string routeId)
    {
        // False unless the site's node is in the route with this id and its stored construction
        // matches the site's identity fields.
        var route = Store?.FindNode(site.SiteId);
        var node = route?.Nodes.Single(n => n.Id == site.SiteId);
        if (route?.Id != routeId || node?.Construction is not { } owned
            || !BlockEntityLargeSingleStructureOwns(owned, site)) return false;
        // A site with a station also needs a built-in cable with zero spool count linking it to
        // that station.
        return string.IsNullOrEmpty(site.StationId) || route!.Cables.Any(
            c => c.BuiltIn && c.CableSpoolCount == 0 && c.Matches(site.SiteId, site.StationId));
    }

    /// <summary>
    /// Compares identity only (site id, completion operation, profile, position, dimension,
    /// heading), not phase or refund, so a matching row counts whatever its progress.
    /// </summary>
    internal static bool BlockEntityLargeSingleStructureOwns(
        ConstructionSiteState actual, ConstructionSiteState expected) =>
        actual.SiteId == expected.SiteId
        && actual.CompletionOperationId == expected.CompletionOperationId
        && actual.ProfileCode == expected.ProfileCode
        && actual.X == expected.X && actual.Y == expected.Y && actual.Z == expected.Z
        && actual.Dimension == expected.Dimension && actual.Heading == expected.Heading;

    /// <summary>
    /// Commit a construction into its shared route before Huge publishes a
    /// normal material-return operation.  Only owning stations and dedicated
    /// endpoints enter the persisted route; ordinary placements are safely
    /// idempotent no-ops.
    /// </summary>
    internal bool Register(
        ConstructionSiteState site, string routeId, RollerWearState wear)
    {
        if (!PrepareRegistration(
                site, routeId, wear, out var candidate, out var revision))
            return false;
        // No changes means the exact owner is already present.  A changed
        // candidate must still win the optimistic route revision it read.
        return candidate is null || Store!.TryCommit(candidate, revision);
    }

    /// <summary>
    /// Runs the same preparation as Register and discards the candidate, reporting whether
    /// registration would be accepted.
    /// </summary>
    internal bool CanRegister(
        ConstructionSiteState site, string routeId, RollerWearState wear) =>
        PrepareRegistration(site, routeId, wear, out _, out _);

    /// <summary>
    /// Returns true with a null candidate when the site is already registered; otherwise builds a
    /// candidate copy of the route with the new node and a revision one higher than the one read.
    /// </summary>
    bool PrepareRegistration(
        ConstructionSiteState site, string routeId, RollerWearState wear,
        out LargeSingleRouteRecord? candidate, out long revision)
    {
        candidate = null; revision = -1;
        // Incomplete or invalid data, a default phase, a pending refund or an empty route id are
        // refused.
        if (!Writable || !CompletedConstructionData.Valid(site)
            || site.Phase == default
            || site.Refund is not null || routeId.Length == 0) return false;
        if (HasRegistered(site, routeId)) return true;
        // An unknown route id starts a new record owned by the site's owner.
        var route = Store!.Find(routeId) ?? new LargeSingleRouteRecord {
            Id = routeId, OwnerUid = site.OwnerUid
        };
        if (Returning(route)) return false;
        // A preexisting long-poll CAS conflict must retain its unique durable
        // recovery input and must not mutate in memory before replay resolves.
        revision = Store.Find(routeId)?.Revision ?? -1;
        // A site id already present in any other form is refused rather than added twice.
        if (route.Nodes.Any(n => n.Id == site.SiteId)) return false;
        // All nodes of a route must share one dimension.
        var node = PreparedNode(site, wear);
        if (!LargeSingleTopology.ValidNode(node)
            || route.Nodes.Any(n => n.Dimension != node.Dimension)) return false;
        // An entry needs its owning station in the route, a valid approach, no other entry on the
        // same station side, and a cable it can build; that cable is added with the node.
        if (node.Kind == LargeSingleStructureKind.Entry)
        {
            var owner = route.Nodes.SingleOrDefault(n => n.Id == node.StationId);
            if (owner is null
                || !LargeSingleTopology.IsApproach(owner, node)
                || route.Nodes.Any(n => n.Kind == LargeSingleStructureKind.Entry
                    && n.StationId == node.StationId
                    && n.StationSide == node.StationSide)
                || !LargeSingleTopology.TryCable(owner, node, config,
                    out var cable, out _)) return false;
            route.Cables.Add(cable);
        }
        route.Nodes.Add(node);
        // A new route reads revision -1, so its first committed revision is 0.
        route.Revision = revision + 1;
        // The whole record is validated after the change, so a node that is valid alone can still
        // be refused in context.
        if (!LargeSingleTopology.ValidRecord(route)) return false;
        candidate = route; return true;
    }

    /// <summary>
    /// Finalize only this exact recreated row.  Raw or claimed-but-not-awarded
    /// payloads must never become completed route geometry or runtime input.
    /// </summary>
    internal bool Complete(ConstructionSiteState site, string routeId)
    {
        // Only a registered site whose completed snapshot is available can be finalized.
        if (!HasRegistered(site, routeId)
            || ConstructionCompletion.CompletedSnapshot(site) is not { } complete)
            return false;
        var route = Store!.Find(routeId)!;
        var owner = route.Nodes.Single(n => n.Id == site.SiteId);
        // Repeating the call after completion succeeds without another commit.
        if (owner.Construction?.Phase == ConstructionCompletionPhase.Complete)
            return true;
        // The revision is read before the change, so TryCommit fails if another write advanced the
        // route in the meantime.
        var revision = route.Revision;
        owner.Construction = complete;
        route.Revision++;
        return Store.TryCommit(route, revision);
    }

    /// <summary>
    /// An empty structure can be removed directly only if its route is not reserved, the removal
    /// can be prepared, no other node has a return pending, and no unrefunded controller site is
    /// hosted by it.
    /// </summary>
    internal bool CanRemoveEmptyStructure(ConstructionSiteState site)
    {
        var route = Store?.FindNode(site.SiteId);
        return Writable && route is not null && !Store!.Reserved(route.Id)
            && LargeSingleStructureRemoval.TryPrepare(route, site, out _)
            && !Returning(route, site.SiteId)
            && GondolaCableCarModSystem.For(api)?.ConstructionSites?.Snapshot().Any(
                s => s.StationId == site.SiteId
                    && s.ProfileCode == "large-single-control" && s.Refund is null) != true;
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, a node other than except counts if it has a refund
    /// or pending return, and any node, including except, counts if one of its controls has a
    /// pending return.
    /// </summary>
    internal bool Returning(LargeSingleRouteRecord route, string except = "")
    {
        var sites = GondolaCableCarModSystem.For(api)?.ConstructionSites;
        return route.Nodes.Any(n => n.Id != except
            && (n.Construction?.Refund is not null || sites?.HasReturn(n.Id) == true)
            || n.Controls.Any(c => sites?.HasReturn(c.Id) == true));
    }

    /// <summary>
    /// SingleOrDefault throws if two groups list the same site.
    /// </summary>
    internal LargeSingleRemovalGroup? GroupFor(string siteId) =>
        RemovalGroups.SingleOrDefault(g => g.Returns.ContainsKey(siteId));

    /// <summary>
    /// A site is grouped if a removal group lists it, or if its station or planned previous node
    /// lies in a reserved route.
    /// </summary>
    internal bool GroupsSite(ConstructionSiteState site) =>
        GroupFor(site.SiteId) is not null
        || Store?.FindNode(string.IsNullOrEmpty(site.StationId)
            ? site.PlannedPreviousId : site.StationId)
            is { } route && Store!.Reserved(route.Id);

    /// <summary>
    /// Grouped sites must present their group's recorded operation; ungrouped sites must present an
    /// empty one.
    /// </summary>
    internal bool GroupReturnMatches(ConstructionSiteState site, string operation)
        => GroupFor(site.SiteId) is { } group
            ? group.Returns[site.SiteId] == operation
            : operation.Length == 0;

    /// <summary>
    /// A grouped return may publish only after the store reports the group detached and the group
    /// owns this site; ungrouped returns always may.
    /// </summary>
    internal bool GroupReturnMayPublish(ConstructionSiteState site)
        => GroupFor(site.SiteId) is { } group
            ? Store?.GroupDetached(group) == true && group.OwnsReturn(site) : true;

    /// <summary>
    /// Applies a control change from a controller site, then pushes the committed route to the
    /// hosted cabin entity and forces motion.
    /// </summary>
    internal bool TryControl(ConstructionSiteState site, out string reason)
    {
        reason = "The Huge route owner is unavailable.";
        if (!Writable) return false;
        var hostedRoute = Store!.FindNode(site.StationId);
        if (hostedRoute is not null
            && VirtualTransportInteractionLocks.IsRouteLocked(
                api.World, false, hostedRoute.Id))
        { reason = "Wait for the Huge gondola's current save operation."; return false; }
        LargeHouseUseState? houseUse = null;
        EntityLargeGondolaCabin? houseCabin = null;
        // An entity id of 0 or less means no cabin entity to consult.
        if (hostedRoute?.Cabin.EntityId > 0
            && api.World.GetEntityById(hostedRoute.Cabin.EntityId)
                is EntityLargeGondolaCabin hostedCabin)
        {
            // Revalidate rather than trusting an accessible but stale entity
            // still living in the update event.
            if (hostedCabin.CabinIdentity != hostedRoute.CabinIdentity) return false;
            houseUse = hostedCabin.HouseUse;
            houseCabin = hostedCabin;
        }
        // The house use state passed on is null when no matching cabin entity is loaded.
        var changed = LargeSingleControlCommands.TryChange(
            Store!, site, config, houseUse, out reason);
        // The route is looked up again after the change, so the cabin receives the committed
        // record.
        if (changed && houseCabin is not null
            && Store!.FindCabin(houseCabin.CabinIdentity) is { } committedRoute)
            houseCabin.PublishRouteControl(committedRoute);
        if (changed) PublishMotion(force: true);
        return changed;
    }

    /// <summary>
    /// Applies a control change sent by a cabin at a given revision; the cabin must match its
    /// route, be the world's live entity with its id, and its route must not be locked.
    /// </summary>
    internal bool TryCabinControl(
        EntityLargeGondolaCabin cabin, long revision, out string reason)
    {
        reason = "The Huge route owner is unavailable.";
        if (!Writable || Store!.FindCabin(cabin.CabinIdentity) is not { } route
            || !LargeSingleTransportIdentity.Matches(cabin, route)
            || api.World.GetEntityById(cabin.EntityId) != cabin
            || VirtualTransportInteractionLocks.IsRouteLocked(
                api.World, false, route.Id)) return false;
        var changed = LargeSingleControlCommands.TryChangeCabin(
            Store, cabin.CabinIdentity, cabin.EntityId, revision, config,
            cabin.HouseUse, out reason);
        if (changed && Store.FindCabin(cabin.CabinIdentity) is { } committedRoute)
            cabin.PublishRouteControl(committedRoute);
        if (changed) PublishMotion(force: true);
        return changed;
    }

    /// <summary>
    /// Copies the wear into the node and commits a new revision; it returns false for an unchanged
    /// wear, where the decay timestamp, part count and every part's four values all match.
    /// </summary>
    internal bool UpdateWear(string nodeId, RollerWearState wear)
    {
        var route = Store?.FindNode(nodeId);
        var node = route?.Nodes.Single(n => n.Id == nodeId);
        if (!Writable || node?.Construction is null
            || GondolaCableCarModSystem.For(api)?.ConstructionSites?.HasReturn(nodeId) == true
            || !LargeSingleTopology.ValidWear(node.Kind, wear)
            || node.RollerWear is not null && node.RollerWear.LastDecayUpdate == wear.LastDecayUpdate
            && node.RollerWear.Parts.Count == wear.Parts.Count
            && node.RollerWear.Parts.All(p => wear.Parts.TryGetValue(p.Key, out var part)
                && p.Value.Durability == part.Durability
                && p.Value.RepairedDurability == part.RepairedDurability
                && p.Value.ProtectionModifier == part.ProtectionModifier
                && p.Value.DecayModifier == part.DecayModifier)) return false;
        // The old revision is passed to TryCommit, so a concurrent route write makes this update
        // fail.
        var revision = route!.Revision;
        node.RollerWear = wear.DeepClone();
        route.Revision++;
        return Store!.TryCommit(route, revision);
    }

    /// <summary>
    /// Exceptions become a false result so the caller can retry; only the first one is logged.
    /// </summary>
    internal bool TryRemoveEmptyStructure(BlockPos position, IPlayer? player = null)
    {
        try { return RemoveEmptyStructure(position, player); }
        catch (Exception ex)
        {
            if (!warnedRemoval) api.Logger.Error(
                "[GondolaCableCar] Huge material return retained for retry: {0}", ex);
            warnedRemoval = true;
            return false;
        }
    }

    /// <summary>
    /// Cable removal is delegated to the dismantling helper and is false when none is bound.
    /// </summary>
    internal bool TryRemoveCable(IServerPlayer player, string first, string second)
    {
        if (!Writable) return false;
        try { return dismantling?.BeginCable(player, first, second) ?? false; }
        catch (Exception ex)
        {
            if (!warnedRemoval) api.Logger.Error(
                "[GondolaCableCar] Huge cable return retained for retry: {0}", ex);
            warnedRemoval = true;
            return false;
        }
    }

    /// <summary>
    /// Removes an empty, completed structure at a block position and returns its materials; a
    /// structure that cannot be removed directly is handed to dismantling.
    /// </summary>
    bool RemoveEmptyStructure(BlockPos position, IPlayer? player)
    {
        if (!Writable
            || api.World.BlockAccessor.GetBlockEntity(position)
                is not BlockEntityLargeSingleStructure { Owner: { } owner }) return false;
        var datastore = GondolaCableCarModSystem.For(api);
        var site = datastore?.ConstructionSites?.Find(owner.SiteId);
        // With a player present, the player must be in the site's dimension and within picking
        // range plus 1.75 of the block center. Example: range 4.5 allows a squared distance up to
        // 39.0625.
        if (site is null || !owner.Owns(site)
            || site.Phase != ConstructionCompletionPhase.Complete
            || player is not null && (player.Entity.Pos.Dimension != site.Dimension
                || player.Entity.Pos.XYZ.Add(player.Entity.LocalEyePos)
                    .SquareDistanceTo(LargeWorldCoordinates.Internal(position).Add(.5, .5, .5))
                > Math.Pow(player.WorldData.PickingRange + 1.75, 2))) return false;
        // A site with no route node has already been removed from the store; only the pending
        // return is resumed, and success means a refund exists.
        if (Store!.FindNode(site.SiteId) is null)
        {
            // The single datastore commit crossed the award boundary but the
            // server stopped before this old callback could publish.  Recovery
            // only emits the already-committed input; it never recommits the
            // same exact award.
            datastore!.ConstructionSites!.ResumeReturn(site.SiteId);
            return site.Refund is not null;
        }
        var current = Store.FindNode(site.SiteId)!;
        // If direct removal is refused, dismantling decides instead, returning false when it is
        // not bound.
        if (!CanRemoveEmptyStructure(site)
            || !LargeSingleStructureRemoval.TryPrepare(current, site, out var removal))
            return dismantling?.Begin(site, position, player) ?? false;
        // An existing refund's creative flag takes precedence; with neither refund nor player, the
        // removal is treated as non-creative.
        var creative = site.Refund?.Creative ?? player?.WorldData.CurrentGameMode == EnumGameMode.Creative;
        var spools = Array.Empty<ItemStack>();
        if (!creative && removal.CableSpools > 0)
        {
            var cable = api.World.GetItem(new AssetLocation("gondolacablecar", "cablespool"))
                ?? throw new InvalidOperationException("Cable spool return item is unavailable.");
            // At most 4096 full stacks are returned; with a stack size of 64 that is 262144
            // spools.
            if (cable.MaxStackSize <= 0 || removal.CableSpools > 4096L * cable.MaxStackSize)
                throw new InvalidOperationException("Invalid or excessive cable spool return batch.");
            var stacks = new List<ItemStack>();
            // Spools are split into full stacks plus a remainder. Example: 150 spools with a stack
            // size of 64 give 64, 64 and 22.
            for (var remaining = removal.CableSpools; remaining > 0;)
            {
                var amount = Math.Min(remaining, cable.MaxStackSize);
                stacks.Add(new ItemStack(cable, amount));
                remaining -= amount;
            }
            spools = stacks.ToArray();
        }
        var wear = current.Nodes.Single(n => n.Id == site.SiteId).RollerWear;
        // The return is prepared before the route store drops the structure; if either step fails,
        // nothing is resumed.
        if (!datastore!.ConstructionSites!.PrepareFinishedReturn(
                   site, wear, player, position, spools, creative)
            || !Store.TryRemoveStructure(removal))
            return false;
        // Small datastore turns this exact prepared input into one commit.
        datastore.ConstructionSites!.ResumeReturn(site.SiteId);
        return true;
    }

    /// <summary>
    /// Releases helpers, flushes once, then detaches all event handlers; later calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        dismantling?.Dispose(); dismantling = null;
        runtime?.Dispose(); runtime = null;
        travel = null;
        // Save runs before disposed is set, because the store's writer throws once disposed.
        Save();
        disposed = true;
        api.Event.SaveGameLoaded -= Load;
        api.Event.GameWorldSave -= Save;
        if (planningNetwork is not null) api.Event.PlayerNowPlaying -= SendPlanning;
        if (Store is not null) Store.PlanningChanged -= PublishPlanning;
        Store = null;
        lastPlanning = null;
        lampMotionSamples.Clear();
    }
}
