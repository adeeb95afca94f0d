using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace GondolaCableCar;

/// <summary>
/// The server's route service for cable routes of stations, guides and towers: it owns the route
/// records (saved under gondolacablecar:routes), builds and changes them for the kits and spools,
/// answers cable previews and route control, runs the cabins on ticks and keeps clients in step
/// with snapshots, deltas and cabin states.
/// </summary>
internal sealed class GondolaRouteManager : IDisposable
{
    private readonly ICoreServerAPI api;
    private readonly GondolaNetwork network;
    private readonly Dictionary<string, RouteRecord> routes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> nodeOwners = new(StringComparer.Ordinal);
    private readonly Dictionary<string, BlockEntityCableNode> liveNodes = new(StringComparer.Ordinal);
    private readonly HashSet<BlockEntityStationPowerPort> powerPorts = new();
    private readonly Dictionary<string, OrderedRoutePath> paths = new(StringComparer.Ordinal);
    private readonly GondolaRouteAudioState audio = new();
    private IVirtualTransportTravel? virtualTravel;
    private long tickListener, syncListener;
    private long saveGeneration;
    private bool loaded, disposed;

    internal GondolaRouteManager(ICoreServerAPI api, GondolaCableCarConfig config, GondolaNetwork network)
    {
        this.api = api;
        Config = config;
        this.network = network;
        SharedChunkLeases = new RouteChunkLeaseManager(api);
        api.Event.SaveGameLoaded += Load;
        api.Event.GameWorldSave += Save;
        api.Event.PlayerNowPlaying += SendSnapshot;
        tickListener = api.Event.RegisterGameTickListener(Tick, Math.Max(10, config.ServerTickIntervalMs));
        syncListener = api.Event.RegisterGameTickListener(_ => SyncCabins(), Math.Max(50, config.ClientRouteSyncIntervalMs));
    }

    internal GondolaCableCarConfig Config { get; }
    /// <summary>While set, cabins do not move; cleared when the virtual session connects.</summary>
    internal bool VirtualStartupPending { get; set; }
    internal RouteChunkLeaseManager SharedChunkLeases { get; }
    internal IEnumerable<RouteRecord> Routes => routes.Values;

    internal RouteRecord? GetRoute(string routeId) =>
        routeId is not null && routes.TryGetValue(routeId, out RouteRecord? route) ? route : null;

    /// <summary>
    /// The route that holds the node. The given route id is tried first; an empty or stale id
    /// falls back to the node's owner, since nodes move between routes when routes join or split.
    /// </summary>
    internal RouteRecord? GetRouteForNode(string routeId, string nodeId)
    {
        if (GetRoute(routeId) is { } named && named.FindNode(nodeId) is not null) return named;
        return nodeId is not null && nodeOwners.TryGetValue(nodeId, out string? owner) ? GetRoute(owner) : null;
    }

    internal RouteNodeRecord? GetNode(string routeId, string nodeId) => GetRouteForNode(routeId, nodeId)?.FindNode(nodeId);

    internal bool TryGetOrderedPath(RouteRecord route, out OrderedRoutePath? path)
    {
        if (route.Validity == GondolaRouteValidity.Valid && paths.TryGetValue(route.RouteId, out path)) return true;
        path = null;
        return false;
    }

    internal bool HasDirectCable(string routeId, string firstNodeId, string secondNodeId) =>
        GetRouteForNode(routeId, firstNodeId)?.Edges.Any(e => e.Matches(firstNodeId, secondNodeId)) == true;

    /// <summary>
    /// Stores a changed route: its revision goes up by one, it is validated again, its nodes are
    /// indexed to it, their loaded blocks point at it (a merged route's absorbed nodes too) and the
    /// clients get the new record.
    /// </summary>
    internal void CommitRouteMutation(RouteRecord route)
    {
        route.Revision++;
        Store(route);
        ReconcileRouteStructures(route);
        network.BroadcastRoute(route);
    }

    internal bool TryCreateRoute(IPlayer player, GondolaNodeKind kind, BlockPos position, float yawRadians,
        out RouteRecord? route, out RouteNodeRecord? node, out string reason,
        GondolaStructureStyle structureStyle = GondolaStructureStyle.Surface)
    {
        route = null; node = null;
        if (!CanPlaceNode(position, out reason)) return false;
        route = new RouteRecord { RouteId = NewId(), OwnerUid = player.PlayerUID };
        node = NewNode(kind, position, yawRadians, structureStyle);
        route.Nodes.Add(node);
        CommitRouteMutation(route);
        return true;
    }

    /// <summary>
    /// Adds a node after the selected one. The selection's revision must still be the route's, so a
    /// route changed in between is not extended from a stale view. A guide is attached to the
    /// selected station; any other node is planned to continue from the selected node.
    /// </summary>
    internal bool TryAddNode(IPlayer player, string routeId, string previousNodeId, long expectedRevision,
        GondolaNodeKind kind, BlockPos position, float yawRadians, out RouteRecord? route, out RouteNodeRecord? node,
        out string reason, GondolaStructureStyle structureStyle = GondolaStructureStyle.Surface)
    {
        node = null;
        route = GetRouteForNode(routeId, previousNodeId);
        RouteNodeRecord? previous = route?.FindNode(previousNodeId);
        if (route is null || previous is null) { reason = "The selected route node no longer exists."; return false; }
        if (route.Revision != expectedRevision) { reason = "The route changed since it was selected. Select the node again."; return false; }
        if (route.Nodes.Count >= Config.MaxNodesPerRoute) { reason = "The route has reached the configured node limit."; return false; }
        if (!CanPlaceNode(position, out reason)) return false;
        node = NewNode(kind, position, yawRadians, structureStyle);
        if (kind == GondolaNodeKind.StationGuide && previous.Kind == GondolaNodeKind.Station)
        {
            node.AttachedStationNodeId = previous.NodeId;
            node.StationPort = StationPortOf(previous, node);
            node.CableAnchorY = previous.CableAnchorY;
        }
        else node.PlannedPreviousNodeId = previous.NodeId;
        route.Nodes.Add(node);
        CommitRouteMutation(route);
        return true;
    }

    /// <summary>
    /// Splices a new station guide into the station's approach: a built-in cable joins it to its
    /// station, and a cable that ran from the station out on the guide's side is moved to start at
    /// the guide. capturedStationCable tells whether such a cable was moved.
    /// </summary>
    internal bool TryCompleteStationApproachSupportInsertion(string routeId, string nodeId, out bool capturedStationCable, out string reason)
    {
        capturedStationCable = false;
        RouteRecord? route = GetRouteForNode(routeId, nodeId);
        RouteNodeRecord? guide = route?.FindNode(nodeId);
        RouteNodeRecord? station = guide is null ? null : route!.FindNode(guide.AttachedStationNodeId);
        if (route is null || guide is null || station is null || station.Kind != GondolaNodeKind.Station)
        {
            reason = "The entry/exit support has no station to attach to.";
            return false;
        }
        if (route.Nodes.Any(n => n != guide && n.AttachedStationNodeId == station.NodeId && n.StationPort == guide.StationPort))
        {
            reason = "This station port already has an entry/exit support.";
            return false;
        }
        if (RouteTopology.TryFindStationGuideInsertionNeighbor(route, station, guide.AnchorPosition, Config, out RouteNodeRecord? neighbour, out _)
            && neighbour is not null)
        {
            RouteEdgeRecord old = route.Edges.First(e => e.Matches(station.NodeId, neighbour.NodeId));
            if (!CableGeometry.TryCalculateSpan(guide.AnchorPosition, neighbour.AnchorPosition, Config, out RouteEdgeRecord moved, out reason))
                return false;
            moved.NodeAId = guide.NodeId; moved.NodeBId = neighbour.NodeId;
            moved.CableSpoolCount = old.CableSpoolCount; moved.ClearanceValid = old.ClearanceValid; moved.ClearanceMessage = old.ClearanceMessage;
            route.Edges.Remove(old);
            route.Edges.Add(moved);
            capturedStationCable = true;
        }
        if (!CableGeometry.TryCalculateSpan(station.AnchorPosition, guide.AnchorPosition, Config, out RouteEdgeRecord approach, out reason, forceStraight: true))
            return false;
        approach.NodeAId = station.NodeId; approach.NodeBId = guide.NodeId;
        approach.BuiltIn = true; approach.CableSpoolCount = 0; approach.ClearanceValid = true; approach.ClearanceMessage = string.Empty;
        route.Edges.Add(approach);
        CommitRouteMutation(route);
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Removes a node and its cables. What is left of the route splits into its connected pieces;
    /// the piece with the cabin (or the removed node's first neighbour) keeps the route id.
    /// </summary>
    internal void RemoveNode(string routeId, string nodeId)
    {
        RouteRecord? route = GetRouteForNode(routeId, nodeId);
        if (route is null || route.FindNode(nodeId) is null) return;
        string preferred = route.NeighborsOf(nodeId).FirstOrDefault() ?? string.Empty;
        if (route.Cabin.Exists && TryGetOrderedPath(route, out OrderedRoutePath? path) && path is not null
            && CabinRecoveryLogic.PreferredSurvivingNode(path, route.Cabin.DistanceAlongRoute, nodeId) is { Length: > 0 } surviving)
            preferred = surviving;
        RouteRecord next = route.DeepClone();
        next.Nodes.RemoveAll(n => n.NodeId == nodeId);
        next.Edges.RemoveAll(e => e.Contains(nodeId));
        foreach (RouteNodeRecord other in next.Nodes)
        {
            if (other.PlannedPreviousNodeId == nodeId) other.PlannedPreviousNodeId = string.Empty;
            if (other.AttachedStationNodeId == nodeId) { other.AttachedStationNodeId = string.Empty; other.StationPort = 0; }
        }
        next.Cabin.RequestedStopNodeIds.Remove(nodeId);
        nodeOwners.Remove(nodeId);
        liveNodes.Remove(nodeId);
        Drop(route.RouteId);
        if (next.Nodes.Count == 0) { network.BroadcastRemoval(route.RouteId); return; }
        foreach (RouteRecord piece in RouteComponentLogic.SplitDisconnected(next, preferred, NewId))
        {
            if (piece.RouteId != route.RouteId) piece.Revision = 0;
            CommitRouteMutation(piece);
        }
    }

    /// <summary>
    /// Joins two nodes with a cable. Nodes of different routes merge into one route. The player must
    /// hold the spools the cable needs; the cost comes back for the caller to take.
    /// </summary>
    internal bool TryLinkNodes(IPlayer player, string firstRouteId, string firstNodeId, string secondRouteId, string secondNodeId,
        long expectedRevision, int availableSpools, out int spoolCost, out string reason)
    {
        spoolCost = 0;
        if (!TryPlanLink(firstRouteId, firstNodeId, secondRouteId, secondNodeId, expectedRevision, out RouteRecord? candidate,
                out string absorbed, out RouteEdgeRecord? edge, out reason))
            return false;
        spoolCost = edge!.CableSpoolCount;
        bool creative = player.WorldData?.CurrentGameMode == EnumGameMode.Creative;
        if (creative) spoolCost = 0;
        else if (availableSpools < spoolCost)
        {
            reason = $"This cable needs {spoolCost} cable spool(s); you have {availableSpools}.";
            spoolCost = 0;
            return false;
        }
        if (absorbed.Length > 0)
        {
            Drop(absorbed);
            network.BroadcastRemoval(absorbed);
        }
        CommitRouteMutation(candidate!);
        reason = candidate!.Validity == GondolaRouteValidity.Valid ? "Cable connected. The route is ready." : "Cable connected. " + candidate.InvalidReason;
        return true;
    }

    /// <summary>
    /// Removes the direct cable between two nodes; the cable's spools come back (none for a
    /// built-in approach cable). The route splits where the cable held it together.
    /// </summary>
    internal bool TryUnlinkNodes(IPlayer player, string routeId, string firstNodeId, string secondNodeId, long expectedRevision,
        out int spoolCost, out string reason)
    {
        spoolCost = 0;
        RouteRecord? route = GetRouteForNode(routeId, firstNodeId);
        RouteEdgeRecord? edge = route?.Edges.FirstOrDefault(e => e.Matches(firstNodeId, secondNodeId));
        if (route is null || edge is null) { reason = "These nodes are not connected by a cable."; return false; }
        if (route.Revision != expectedRevision) { reason = "The route changed since it was selected. Select the node again."; return false; }
        if (edge.BuiltIn) { reason = "A station's entry/exit cable is part of the station."; return false; }
        if (route.Cabin.Exists) { reason = "Remove the gondola before cutting a cable of its route."; return false; }
        RouteRecord next = route.DeepClone();
        next.Edges.RemoveAll(e => e.Matches(firstNodeId, secondNodeId));
        spoolCost = player.WorldData?.CurrentGameMode == EnumGameMode.Creative ? 0 : CableSpoolEconomy.StoredOrRequired(edge);
        Drop(route.RouteId);
        foreach (RouteRecord piece in RouteComponentLogic.SplitDisconnected(next, firstNodeId, NewId))
        {
            if (piece.RouteId != route.RouteId) piece.Revision = 0;
            CommitRouteMutation(piece);
        }
        reason = "Cable removed.";
        return true;
    }

    /// <summary>
    /// Checks a cable between two nodes without changing anything: span limits, branches, the
    /// route revision and the node limit. The status is Valid with the cable's sag, else Blocked
    /// with the reason.
    /// </summary>
    internal CablePreviewResultMessage EvaluateCablePreview(IServerPlayer player, CablePreviewRequestMessage request)
    {
        var result = new CablePreviewResultMessage
        {
            FirstNodeId = request.FirstNodeId, SecondNodeId = request.SecondNodeId, RequestId = request.RequestId
        };
        bool ok = TryPlanLink(request.FirstRouteId, request.FirstNodeId, request.SecondRouteId, request.SecondNodeId,
            request.ExpectedRevision, out _, out _, out RouteEdgeRecord? edge, out string reason);
        result.Status = (int)(ok ? CablePreviewStatus.Valid : CablePreviewStatus.Blocked);
        result.Reason = reason;
        result.Sag = edge?.Sag ?? 0;
        return result;
    }

    /// <summary>
    /// Applies a control command from a lever, a ceiling control or the cabin: stop, parking latch,
    /// gear, or a stop request at the node. Unknown commands (0 included) change nothing.
    /// </summary>
    internal void HandleControl(IServerPlayer player, RouteControlMessage message)
    {
        RouteRecord? route = GetRoute(message.RouteId) ?? GetRouteForNode(string.Empty, message.NodeId);
        if (route is null || !route.Cabin.Exists) return;
        CabinRouteState cabin = route.Cabin;
        switch ((RouteControlCommand)message.Command)
        {
            case RouteControlCommand.RequestStop:
                if (cabin.Speed > 0) audio.EmitManualStop(route, message.NodeId, cabin.Speed, network.BroadcastAudioEvent);
                cabin.Speed = 0;
                cabin.Direction = GondolaGearDirection.Neutral;
                break;
            case RouteControlCommand.ToggleParkingLatch:
                cabin.ParkingLatch = !cabin.ParkingLatch;
                break;
            case RouteControlCommand.GearReverse:
            case RouteControlCommand.GearNeutral:
            case RouteControlCommand.GearForward:
                cabin.Direction = message.Command == (int)RouteControlCommand.GearForward ? GondolaGearDirection.Forward
                    : message.Command == (int)RouteControlCommand.GearReverse ? GondolaGearDirection.Reverse : GondolaGearDirection.Neutral;
                audio.EmitLeverDetent(route, message.NodeId, network.BroadcastAudioEvent);
                break;
            case RouteControlCommand.RequestNextStop:
                if (route.FindNode(message.NodeId) is not { Kind: GondolaNodeKind.Station }
                    || cabin.RequestedStopNodeIds.Contains(message.NodeId)) return;
                cabin.RequestedStopNodeIds.Add(message.NodeId);
                break;
            default:
                return;
        }
        network.BroadcastCabinState(route);
    }

    internal void ProcessCabinAudioTick(RouteRecord route, OrderedRoutePath path, double oldDistance, double oldSpeed,
        double targetSpeed, double newDistance, double newSpeed, int direction) =>
        audio.ProcessTick(route, path, oldDistance, oldSpeed, targetSpeed, newDistance, newSpeed, direction, network.BroadcastAudioEvent);

    internal void BroadcastCabinVisualState(RouteRecord route) => network.BroadcastCabinState(route);

    /// <summary>
    /// A structure of a route whose cabin travels virtually (held by the transport session) is not
    /// broken now; the player is told to wait until the cabin is back. True when the break was
    /// deferred.
    /// </summary>
    internal bool DeferVirtualStructureBreak(BlockEntityCableNode node, IPlayer? player, float dropQuantityMultiplier)
    {
        RouteRecord? route = GetRouteForNode(node.RouteId, node.NodeId);
        if (route is null || !route.Cabin.Exists || virtualTravel is not VirtualTransportServerSession session ||
            !session.HasSavedCabin(route.Cabin.EntityId)) return false;
        GondolaUtil.Notify(player, "The cabin of this route is travelling through unloaded land; remove the structure once it is back.");
        return true;
    }

    internal void UseVirtualTravel(IVirtualTransportTravel travel)
    {
        virtualTravel = travel;
        VirtualStartupPending = false;
    }

    internal void RegisterLiveNode(BlockEntityCableNode node)
    {
        if (!string.IsNullOrEmpty(node.NodeId)) liveNodes[node.NodeId] = node;
    }

    internal void UnregisterLiveNode(BlockEntityCableNode node)
    {
        if (liveNodes.TryGetValue(node.NodeId, out BlockEntityCableNode? live) && ReferenceEquals(live, node)) liveNodes.Remove(node.NodeId);
    }

    internal void RegisterPowerPort(BlockEntityStationPowerPort port) => powerPorts.Add(port);

    /// <summary>A port broken (not merely unloaded) takes its sample off the station.</summary>
    internal void UnregisterPowerPort(BlockEntityStationPowerPort port, bool removed)
    {
        powerPorts.Remove(port);
        if (removed && GetNode(port.RouteId, port.NodeId) is { } station) station.Power.RemovePort(PortKey(port));
    }

    internal void RegisterLoadedCabin(EntityGondolaCabin cabin)
    {
        RouteRecord? route = GetRoute(cabin.RouteId);
        if (route is not null && route.Cabin.Exists && route.Cabin.EntityId == 0) route.Cabin.EntityId = cabin.EntityId;
    }

    /// <summary>
    /// A cabin entity from before cabins were kept on the route: its route takes it over when the
    /// route has no cabin yet. Returns true when nothing is left to migrate.
    /// </summary>
    internal bool TryMigrateLegacyCabin(EntityGondolaCabin cabin)
    {
        if (!loaded) return false;
        RouteRecord? route = GetRoute(cabin.RouteId);
        if (route is null || route.Cabin.Exists) return true;
        route.Cabin.Exists = true;
        route.Cabin.EntityId = cabin.EntityId;
        route.Cabin.Variant = cabin.CabinVariant;
        CommitRouteMutation(route);
        return true;
    }

    /// <summary>
    /// A cabin can be lifted off only at rest and emptied of its modules; it leaves its route and the
    /// world, and its kit, with the cabin's materials, goes to the player.
    /// </summary>
    internal bool TryLiftCabin(IServerPlayer player, EntityGondolaCabin cabin, out string message)
    {
        RouteRecord? route = GetRoute(cabin.RouteId);
        Item? kit = api.World.GetItem(GondolaConstants.RecoveredCabinItemCode(cabin.CabinVariant));
        if (route is null || !route.Cabin.Exists || route.Cabin.EntityId != cabin.EntityId || kit is null) { message = "gondolacablecar:lifting-unavailable"; return false; }
        if (!CabinLiftingContents.Empty(cabin)) { message = CabinLiftingContents.Error; return false; }
        if (route.Cabin.Speed > 0) { message = "gondolacablecar:lifting-stop"; return false; }
        ItemStack stack = CabinBuildCodec.RecoveredItem(kit, cabin.WatchedAttributes);
        route.Cabin = new CabinRouteState();
        CommitRouteMutation(route);
        cabin.Die(EnumDespawnReason.Removed);
        if (!player.InventoryManager.TryGiveItemstack(stack, true)) api.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ);
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Breaking a node's structure gives back the spools of its cables that are not built in, at
    /// the structure (none in creative).
    /// </summary>
    internal void DropCableSpoolsAtRemovedNode(string routeId, string nodeId, BlockPos origin, IPlayer? byPlayer)
    {
        RouteRecord? route = GetRouteForNode(routeId, nodeId);
        if (route is null || byPlayer?.WorldData?.CurrentGameMode == EnumGameMode.Creative) return;
        int spools = route.Edges.Where(e => e.Contains(nodeId) && !e.BuiltIn).Sum(CableSpoolEconomy.StoredOrRequired);
        Item? spool = api.World.GetItem(new AssetLocation(GondolaConstants.ModId, "cablespool"));
        if (spools <= 0 || spool is null) return;
        api.World.SpawnItemEntity(new ItemStack(spool, spools), origin.ToVec3d().Add(0.5, 0.5, 0.5));
    }

    internal void UpdateRollerWear(BlockEntityCableNode node, RollerWearState state)
    {
        if (GetNode(node.RouteId, node.NodeId) is { } record) record.RollerWear = state.DeepClone();
    }

    /// <summary>Points the loaded structure blocks of the route's nodes at the route again.</summary>
    internal void ReconcileRouteStructures(RouteRecord route)
    {
        foreach (RouteNodeRecord node in route.Nodes)
            if (liveNodes.TryGetValue(node.NodeId, out BlockEntityCableNode? live) && live.RouteId != route.RouteId) live.ReassignRoute(route.RouteId);
    }

    /// <summary>
    /// A finished construction site becomes a node: it joins the route of its planned neighbour
    /// (or of its station, for a guide) or starts a new route.
    /// </summary>
    internal bool TryRegisterFinishedConstruction(IPlayer player, ConstructionSiteState site, RollerWearState? wear, out string reason)
    {
        if (GetRouteForNode(string.Empty, site.SiteId) is not null) { reason = string.Empty; return true; }
        RouteNodeRecord node = ConstructionPlanning.MediumNode(site, Config);
        node.RollerWear = wear?.DeepClone();
        node.Construction = ProtoBuf.Serializer.DeepClone(site);
        string anchor = node.AttachedStationNodeId.Length > 0 ? node.AttachedStationNodeId : node.PlannedPreviousNodeId;
        RouteRecord route = GetRouteForNode(string.Empty, anchor) ?? new RouteRecord { RouteId = NewId(), OwnerUid = player.PlayerUID };
        if (route.Nodes.Count >= Config.MaxNodesPerRoute) { reason = "The route has reached the configured node limit."; return false; }
        route.Nodes.Add(node);
        CommitRouteMutation(route);
        if (node.Kind == GondolaNodeKind.StationGuide && node.AttachedStationNodeId.Length > 0)
            return TryCompleteStationApproachSupportInsertion(route.RouteId, node.NodeId, out _, out reason);
        reason = string.Empty;
        return true;
    }

    /// <summary>Single supports of a medium loop are not route nodes; nothing to adopt here.</summary>
    internal bool TryAdoptSingleSupport(object? owner, string structureId, string circuitId, out string? reason)
    {
        reason = "This support belongs to a medium loop, not to a cable route.";
        return false;
    }

    internal NativeTransportOwnerSave CaptureTransportOwnerSave()
    {
        if (!loaded || disposed) throw new InvalidOperationException("Route store is not loaded.");
        return new NativeTransportOwnerSave(GondolaConstants.SaveDataKey, Serialize());
    }

    internal void ApplyConfirmedReturn(VirtualTransportCheckpoint receipt)
    {
        RouteRecord? next = VirtualTransportReturnReconciliation.PrepareLarge(receipt, routes.Values);
        if (next is null) return;
        Store(next);
        network.BroadcastRoute(next);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        api.Event.UnregisterGameTickListener(tickListener);
        api.Event.UnregisterGameTickListener(syncListener);
        api.Event.SaveGameLoaded -= Load;
        api.Event.GameWorldSave -= Save;
        api.Event.PlayerNowPlaying -= SendSnapshot;
        SharedChunkLeases.Dispose();
        audio.Clear();
    }

    private void Load()
    {
        byte[]? data = api.WorldManager.SaveGame.GetData(GondolaConstants.SaveDataKey)
            ?? api.WorldManager.SaveGame.GetData(GondolaConstants.LegacySaveDataKey);
        routes.Clear(); nodeOwners.Clear(); paths.Clear();
        if (data is { Length: > 0 })
        {
            RouteWorldSave save = SerializerUtil.Deserialize<RouteWorldSave>(data);
            saveGeneration = save.SaveGeneration;
            foreach (RouteRecord route in save.Routes) Store(route);
        }
        loaded = true;
        api.Logger.Notification("[GondolaCableCar] Loaded {0} cable route(s).", routes.Count);
    }

    private void Save()
    {
        if (loaded && !disposed) api.WorldManager.SaveGame.StoreData(GondolaConstants.SaveDataKey, Serialize());
    }

    /// <summary>Every save form carries the next generation, so a later capture orders after an earlier one.</summary>
    private byte[] Serialize()
    {
        var save = new RouteWorldSave { SaveGeneration = ++saveGeneration };
        save.Routes.AddRange(routes.Values.Select(r => r.DeepClone()));
        return SerializerUtil.Serialize(save);
    }

    private void SendSnapshot(IServerPlayer player)
    {
        if (loaded) network.SendSnapshot(player, routes.Values);
    }

    private void Tick(float dt)
    {
        if (!loaded || VirtualStartupPending || disposed) return;
        SamplePower();
        foreach (RouteRecord route in routes.Values.ToList())
        {
            if (!route.Cabin.Exists || !TryGetOrderedPath(route, out OrderedRoutePath? path) || path is null) continue;
            // Under virtual transport a route's cabin is bound (or adopted from saved chunks) before it may move.
            if (virtualTravel is VirtualTransportServerSession session && !session.EnsureLargeBinding(route, path)) continue;
            VirtualTravelMode mode = virtualTravel?.PrepareLarge(route, path, dt) ?? VirtualTravelMode.Native;
            if (mode == VirtualTravelMode.Paused) continue;
            GondolaCabinSimulation.Tick(api, Config, this, route, Drive(route), dt, mode == VirtualTravelMode.Native);
        }
    }

    private void SyncCabins()
    {
        if (loaded && !disposed) network.BroadcastCabinStates(routes.Values.Where(r => r.Cabin.Exists));
    }

    private void SamplePower()
    {
        foreach (BlockEntityStationPowerPort port in powerPorts.ToList())
            if (GetNode(port.RouteId, port.NodeId) is { Kind: GondolaNodeKind.Station } station)
                port.SampleMechanicalContribution(station.Power, PortKey(port));
    }

    /// <summary>The drive of a route is the sum of its stations' power.</summary>
    private static double Drive(RouteRecord route) =>
        route.Nodes.Where(n => n.Kind == GondolaNodeKind.Station).Sum(n => n.Power.Contribution);

    private void Store(RouteRecord route)
    {
        if (routes.TryGetValue(route.RouteId, out RouteRecord? old))
            foreach (RouteNodeRecord node in old.Nodes) nodeOwners.Remove(node.NodeId);
        routes[route.RouteId] = route;
        foreach (RouteNodeRecord node in route.Nodes) nodeOwners[node.NodeId] = route.RouteId;
        bool built = RouteTopology.TryBuildOrderedPath(route, Config, out OrderedRoutePath? path, out GondolaRouteValidity validity, out string reason);
        route.Validity = validity;
        route.InvalidReason = reason;
        route.LastValidationMs = api.World.ElapsedMilliseconds;
        if (built && path is not null) paths[route.RouteId] = path; else paths.Remove(route.RouteId);
        if (route.Cabin.Exists && route.Cabin.DistanceAlongRoute > (path?.TotalLength ?? 0))
            route.Cabin.DistanceAlongRoute = path?.TotalLength ?? 0;
    }

    private void Drop(string routeId)
    {
        if (routes.Remove(routeId, out RouteRecord? old))
            foreach (RouteNodeRecord node in old.Nodes)
                if (nodeOwners.TryGetValue(node.NodeId, out string? owner) && owner == routeId) nodeOwners.Remove(node.NodeId);
        paths.Remove(routeId);
        audio.Remove(routeId);
    }

    private bool TryPlanLink(string firstRouteId, string firstNodeId, string secondRouteId, string secondNodeId, long expectedRevision,
        out RouteRecord? candidate, out string absorbed, out RouteEdgeRecord? edge, out string reason)
    {
        candidate = null; absorbed = string.Empty; edge = null;
        RouteRecord? first = GetRouteForNode(firstRouteId, firstNodeId), second = GetRouteForNode(secondRouteId, secondNodeId);
        RouteNodeRecord? a = first?.FindNode(firstNodeId), b = second?.FindNode(secondNodeId);
        if (first is null || second is null || a is null || b is null) { reason = "A cable endpoint no longer exists."; return false; }
        if (a.NodeId == b.NodeId) { reason = "Select two different nodes."; return false; }
        if (first.Revision != expectedRevision) { reason = "The route changed since it was selected. Select the node again."; return false; }
        if (a.Dimension != b.Dimension) { reason = "Both nodes must be in the same dimension."; return false; }
        if (first.Edges.Any(e => e.Matches(a.NodeId, b.NodeId))) { reason = "These nodes are already connected."; return false; }
        if (first.DegreeOf(a.NodeId) >= 2 || second.DegreeOf(b.NodeId) >= 2) { reason = "A node can hold at most two cables."; return false; }
        if (a.Kind == GondolaNodeKind.Station && a.AttachedStationNodeId.Length == 0 && first.Nodes.Any(n => n.AttachedStationNodeId == a.NodeId)
            || b.Kind == GondolaNodeKind.Station && second.Nodes.Any(n => n.AttachedStationNodeId == b.NodeId))
        {
            reason = "Connect the cable to the station's entry/exit support.";
            return false;
        }
        if (!CableGeometry.TryCalculateSpan(a.AnchorPosition, b.AnchorPosition, Config, out RouteEdgeRecord span, out reason)) return false;
        span.NodeAId = a.NodeId; span.NodeBId = b.NodeId;
        span.CableSpoolCount = CableSpoolEconomy.RequiredSpools(span.ApproximateLength);
        if (!ReferenceEquals(first, second))
        {
            if (!RouteMergeLogic.TryCreateCandidate(first, second, Config.MaxNodesPerRoute, out candidate, out absorbed, out reason)) return false;
        }
        else candidate = first.DeepClone();
        candidate!.Edges.Add(span);
        edge = span;
        reason = string.Empty;
        return true;
    }

    private bool CanPlaceNode(BlockPos position, out string reason)
    {
        if (routes.Values.SelectMany(r => r.Nodes).Any(n => n.X == position.X && n.Y == position.Y && n.Z == position.Z && n.Dimension == position.dimension))
        {
            reason = "A route node already stands here.";
            return false;
        }
        reason = string.Empty;
        return true;
    }

    private RouteNodeRecord NewNode(GondolaNodeKind kind, BlockPos position, float yawRadians, GondolaStructureStyle style) => new()
    {
        NodeId = NewId(), Kind = kind, StructureStyle = style,
        X = position.X, Y = position.Y, Z = position.Z, Dimension = position.dimension, YawRadians = yawRadians,
        CableAnchorY = position.Y + StructureProfile.Resolve(kind, style, Config).CableAnchorOffset,
        CorridorProfileVersion = GondolaCorridorProfiles.Current
    };

    /// <summary>The port is the side of the station the guide stands on: +1 along the station's +1 snap, else -1.</summary>
    private int StationPortOf(RouteNodeRecord station, RouteNodeRecord guide)
    {
        Vec3d axis = StructureDefinition.GetStationGuideSnapPosition(station, 1, Config).ToVec3d() - station.BlockPosition.ToVec3d();
        Vec3d offset = guide.BlockPosition.ToVec3d() - station.BlockPosition.ToVec3d();
        return axis.X * offset.X + axis.Z * offset.Z >= 0 ? 1 : -1;
    }

    private static string PortKey(BlockEntityStationPowerPort port) => port.Pos.ToString();

    private static string NewId() => Guid.NewGuid().ToString("N");
}
