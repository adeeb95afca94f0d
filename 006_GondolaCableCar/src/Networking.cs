/*
 * Client and server messaging for the gondola mod over one channel, plus a client route cache.
 * GondolaNetwork registers the channel on each side and sends or broadcasts packets. It passes
 * server-bound requests to the route manager and placement handlers, and re-raises client-bound
 * messages as events. ClientRouteCache subscribes to the snapshot, delta and cabin-state events
 * and keeps routes by id. Until a side has registered, its sends do nothing.
 */
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace GondolaCableCar;

internal sealed class GondolaNetwork
{
    /// <summary>
    /// This is null on a side that has not registered. Every send checks it, so calls made before
    /// RegisterServer are dropped instead of throwing.
    /// </summary>
    private IServerNetworkChannel? serverChannel;
    private IClientNetworkChannel? clientChannel;
    /// <summary>
    /// Created on the first construction error message and then reused. DisposeClientFeedback
    /// clears it, so a later message builds a new one.
    /// </summary>
    private ConstructionErrorHud? constructionErrors;

    internal void DisposeClientFeedback()
    {
        constructionErrors?.Dispose();
        constructionErrors = null;
    }

    /// <summary>
    /// Reports whether a packet was handed to the channel, which is false until RegisterServer has
    /// run.
    /// </summary>
    internal bool SendConstructionError(IServerPlayer player, string text)
    {
        if (serverChannel is null) return false;
        serverChannel.SendPacket(new ConstructionMaterialErrorMessage { Text = text }, player);
        return true;
    }

    internal void RegisterClient(ICoreClientAPI capi)
    {
        // This type list mirrors the one in RegisterServer, in the same order. Change both
        // together so that the two sides agree on the channel's messages.
        clientChannel = capi.Network.RegisterChannel("gondolacablecar:main")
            .RegisterMessageType<RouteSnapshotMessage>()
            .RegisterMessageType<RouteDeltaMessage>()
            .RegisterMessageType<CabinStateBatchMessage>()
            .RegisterMessageType<RouteControlMessage>()
            .RegisterMessageType<StructurePlacementRequestMessage>()
            .RegisterMessageType<StructurePlacementResultMessage>()
            .RegisterMessageType<CablePreviewRequestMessage>()
            .RegisterMessageType<CablePreviewResultMessage>()
            .RegisterMessageType<RouteAudioEventMessage>()
            .RegisterMessageType<SmallCircuitTopologyMessage>()
            .RegisterMessageType<SmallCablePreviewMessage>()
            .RegisterMessageType<SmallCircuitMotionBatch>()
            .RegisterMessageType<SmallAudioEventBatch>()
            .RegisterMessageType<ConstructionMaterialErrorMessage>();
        clientChannel.SetMessageHandler<ConstructionMaterialErrorMessage>(message => (constructionErrors ??= new ConstructionErrorHud(capi)).Show(message.Text));
        // Each handler only re-raises its message as an event. With no subscriber attached, the
        // message is dropped.
        clientChannel
            .SetMessageHandler<RouteSnapshotMessage>(message => SnapshotReceivedClient?.Invoke(message))
            .SetMessageHandler<SmallCircuitTopologyMessage>(message => SmallTopologyReceivedClient?.Invoke(message))
            .SetMessageHandler<SmallCablePreviewMessage>(message => SmallPreviewReceived?.Invoke(message))
            .SetMessageHandler<SmallCircuitMotionBatch>(message => SmallMotionReceived?.Invoke(message))
            .SetMessageHandler<SmallAudioEventBatch>(message => SmallAudioReceived?.Invoke(message))
            .SetMessageHandler<RouteDeltaMessage>(message => DeltaReceivedClient?.Invoke(message))
            .SetMessageHandler<CabinStateBatchMessage>(message => CabinStateBatchReceivedClient?.Invoke(message))
            .SetMessageHandler<CablePreviewResultMessage>(message => CablePreviewReceivedClient?.Invoke(message))
            .SetMessageHandler<RouteAudioEventMessage>(message => AudioEventReceivedClient?.Invoke(message))
            .SetMessageHandler<StructurePlacementResultMessage>(message =>
            {
                // Handles the reply to a placement request. Success clears the planner's pending
                // construction through this client's mod system, and failure shows the server's
                // text as an in-game error.
                if (message.Success)
                {
                    GondolaCableCarModSystem.For(capi)?.ClearPlannerConstruction();
                    return;
                }
                capi.TriggerIngameError(this, "gondolacablecar-placement", message.Message);
            });
    }

    internal event Action<RouteSnapshotMessage>? SnapshotReceivedClient;
    internal event Action<RouteDeltaMessage>? DeltaReceivedClient;
    internal event Action<CabinStateBatchMessage>? CabinStateBatchReceivedClient;
    internal event Action<CablePreviewResultMessage>? CablePreviewReceivedClient;
    internal event Action<RouteAudioEventMessage>? AudioEventReceivedClient;

    internal void RegisterServer(ICoreServerAPI sapi, GondolaRouteManager manager)
    {
        serverChannel = sapi.Network.RegisterChannel("gondolacablecar:main")
            .RegisterMessageType<RouteSnapshotMessage>()
            .RegisterMessageType<RouteDeltaMessage>()
            .RegisterMessageType<CabinStateBatchMessage>()
            .RegisterMessageType<RouteControlMessage>()
            .RegisterMessageType<StructurePlacementRequestMessage>()
            .RegisterMessageType<StructurePlacementResultMessage>()
            .RegisterMessageType<CablePreviewRequestMessage>()
            .RegisterMessageType<CablePreviewResultMessage>()
            .RegisterMessageType<RouteAudioEventMessage>()
            .RegisterMessageType<SmallCircuitTopologyMessage>()
            .RegisterMessageType<SmallCablePreviewMessage>()
            .RegisterMessageType<SmallCircuitMotionBatch>()
            .RegisterMessageType<SmallAudioEventBatch>()
            .RegisterMessageType<ConstructionMaterialErrorMessage>();
        serverChannel.SetMessageHandler<RouteControlMessage>((player, message) => manager.HandleControl(player, message));
        serverChannel.SetMessageHandler<StructurePlacementRequestMessage>((player, message) =>
        {
            // Picks a handler from the active hotbar stack, tested top to bottom so the first
            // match wins. The order is: planner, medium loop kit or any stack with a
            // construction-kit profile; then the boarding platform kit; then the ceiling control
            // kit; then the small structure kit or a shared small ceiling support. Anything else
            // goes to ItemStructureKit. The result goes back only to the requesting player.
            var result = player.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible is ItemRoutePlanner
                || player.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible is ItemMediumLoopKit
                || ConstructionKitPlacement.Profile(player.InventoryManager.ActiveHotbarSlot?.Itemstack) is not null
                ? ConstructionKitPlacement.Handle(player, message, manager)
                : player.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible is ItemStationBoardingPlatformKit
                ? ItemStationBoardingPlatformKit.HandlePlacementRequest(player, manager)
                : player.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible is ItemCeilingStationControlKit
                ? ItemCeilingStationControlKit.HandlePlacementRequest(player, message, manager)
                : player.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible is ItemSmallStructureKit
                    || SmallCeilingMounting.UseSharedSupport(player.InventoryManager.ActiveHotbarSlot?.Itemstack, player.Entity)
                ? ItemSmallStructureKit.HandlePlacementRequest(player, message)
                : ItemStructureKit.HandlePlacementRequest(player, message, manager, manager.Config);
            serverChannel?.SendPacket(result, player);
        });
        serverChannel.SetMessageHandler<CablePreviewRequestMessage>((player, message) =>
        {
            // Previews are computed at once and answered to the requester only.
            serverChannel?.SendPacket(manager.EvaluateCablePreview(player, message), player);
        });
    }

    internal void SendSnapshot(IServerPlayer player, IEnumerable<RouteRecord> routes)
    {
        var snapshot = new RouteSnapshotMessage();
        foreach (var route in routes) snapshot.Routes.Add(route.DeepClone(false));
        serverChannel?.SendPacket(snapshot, player);
    }

    internal void BroadcastRoute(RouteRecord route) =>
        serverChannel?.BroadcastPacket(new RouteDeltaMessage { Route = route.DeepClone(false) });

    internal void BroadcastCabinStates(IEnumerable<RouteRecord> routes)
    {
        var message = new CabinStateBatchMessage();
        // Each state is tagged with its RouteId so that clients can match it to a cached route. An
        // empty route list sends nothing.
        foreach (var route in routes) message.States.Add(new CabinStateMessage { RouteId = route.RouteId, Cabin = route.Cabin.DeepClone(false) });
        if (message.States.Count > 0) serverChannel?.BroadcastPacket(message);
    }

    /// <summary>
    /// Reuses the batch path, so a single update also arrives as a CabinStateBatchMessage.
    /// </summary>
    internal void BroadcastCabinState(RouteRecord route) => BroadcastCabinStates([route]);

    /// <summary>
    /// A removal delta carries only the id and no Route, and ClientRouteCache.ApplyDelta removes
    /// that entry.
    /// </summary>
    internal void BroadcastRemoval(string routeId) =>
        serverChannel?.BroadcastPacket(new RouteDeltaMessage { RemovedRouteId = routeId });

    internal void BroadcastAudioEvent(RouteAudioEventMessage message) =>
        serverChannel?.BroadcastPacket(message);

    internal void SendControl(RouteControlMessage message) => clientChannel?.SendPacket(message);

    internal void SendStructurePlacement(StructurePlacementRequestMessage message) =>
        clientChannel?.SendPacket(message);

    internal void SendCablePreview(CablePreviewRequestMessage message) => clientChannel?.SendPacket(message);

    internal void SendCablePreviewResult(IServerPlayer player, CablePreviewResultMessage message) =>
        serverChannel?.SendPacket(message, player);

    internal event Action<SmallAudioEventBatch>? SmallAudioReceived;

    internal void BroadcastSmallAudio(List<SmallAudioEvent> events)
    {
        // The caller's list becomes the packet's Events as it is. Empty lists are not sent.
        if (events.Count > 0) serverChannel?.BroadcastPacket(new SmallAudioEventBatch { Events = events });
    }

    internal event Action<SmallCablePreviewMessage>? SmallPreviewReceived;

    internal void SendSmallPreview(IServerPlayer player, SmallCablePreviewMessage message) =>
        serverChannel?.SendPacket(message, player);

    internal event Action<SmallCircuitMotionBatch>? SmallMotionReceived;

    internal void BroadcastSmallMotion(List<SmallCircuitMotion> states)
    {
        if (states.Count > 0) serverChannel?.BroadcastPacket(new SmallCircuitMotionBatch { States = states });
    }

    internal event Action<SmallCircuitTopologyMessage>? SmallTopologyReceivedClient;

    internal void SendSmallSnapshot(IServerPlayer player, IEnumerable<SmallCircuitRecord> records)
    {
        // The only topology message in this class sent with Snapshot set. It goes to one player
        // and holds every record given.
        serverChannel?.SendPacket(
            CopySmallMessage(new SmallCircuitTopologyMessage { Snapshot = true, Circuits = records.ToList() }),
            player);
    }

    internal void BroadcastSmallTopology(SmallCircuitRecord? replacement, IEnumerable<string>? removed = null)
    {
        // Without a channel, nothing is built. A null replacement sends no circuits, and a null
        // removed list sends an empty one.
        if (serverChannel is null) return;
        var message = new SmallCircuitTopologyMessage
        {
            Removed = removed?.ToList() ?? [],
            Circuits = replacement is null ? [] : [replacement]
        };
        serverChannel.BroadcastPacket(CopySmallMessage(message));
    }

    /// <summary>
    /// Serializes and then deserializes the message, so the packet holds a fresh object graph
    /// instead of references to the records passed in.
    /// </summary>
    private static SmallCircuitTopologyMessage CopySmallMessage(SmallCircuitTopologyMessage message) =>
        SerializerUtil.Deserialize<SmallCircuitTopologyMessage>(
            SerializerUtil.Serialize(message));

    internal void BroadcastSmallTopologyBatch(
        List<SmallCircuitRecord> replacements,
        IEnumerable<string> removed)
    {
        // Works like BroadcastSmallTopology but for many circuits. Snapshot stays unset, and the
        // replacements list goes into the copy as given.
        serverChannel?.BroadcastPacket(CopySmallMessage(new SmallCircuitTopologyMessage
        {
            Circuits = replacements,
            Removed = removed.ToList()
        }));
    }
}

/// <summary>
/// The ProtoMember numbers identify each field on the wire. Keep them unchanged and unique, and
/// give any new field a new number.
/// </summary>
[ProtoContract]
public sealed class GondolaRadioSettingsMessage
{
    [ProtoMember(1)] public long EntityId;
    [ProtoMember(2)] public int Slot;
    [ProtoMember(3)] public string Operation = "";
    [ProtoMember(4)] public string Value = "";
    [ProtoMember(5)] public string Token = "";
    [ProtoMember(6)] public string Cabin = "";
    [ProtoMember(7)] public string Module = "";
}

/// <summary>
/// Client copy of the server's routes, keyed by RouteId with ordinal comparison.
/// </summary>
internal sealed class ClientRouteCache
{
    private readonly Dictionary<string, RouteRecord> routes = new(StringComparer.Ordinal);

    /// <summary>
    /// A live read-only view that reflects later snapshot and delta changes without fetching again.
    /// </summary>
    internal IReadOnlyDictionary<string, RouteRecord> Routes => routes;
    internal event Action? Changed;

    /// <summary>
    /// Call this once. Attaching twice subscribes twice, so every message would be handled twice.
    /// </summary>
    internal void Attach(GondolaNetwork network)
    {
        network.SnapshotReceivedClient += OnSnapshot;
        network.DeltaReceivedClient += OnDelta;
        network.CabinStateBatchReceivedClient += OnCabinStateBatch;
    }

    internal void Clear()
    {
        routes.Clear();
        Changed?.Invoke();
    }

    /// <summary>
    /// Blank or null ids return null before the lookup, which keeps a null key away from the
    /// dictionary.
    /// </summary>
    internal RouteRecord? Get(string routeId) =>
        string.IsNullOrWhiteSpace(routeId) ? null : routes.GetValueOrDefault(routeId);

    /// <summary>
    /// Scans every route in turn. If two routes held the same node id, the first one enumerated
    /// wins.
    /// </summary>
    internal (RouteRecord Route, RouteNodeRecord Node)? FindNode(string nodeId)
    {
        foreach (var route in routes.Values)
        {
            var node = route.FindNode(nodeId);
            if (node is not null) return (route, node);
        }
        return null;
    }

    internal void ApplySnapshot(RouteSnapshotMessage message)
    {
        // A snapshot replaces the whole cache. If the message holds duplicate ids, the last one
        // stays.
        routes.Clear();
        foreach (var route in message.Routes) routes[route.RouteId] = route;
        Changed?.Invoke();
    }

    internal void ApplyDelta(RouteDeltaMessage message)
    {
        // Removal runs before insertion, so a delta carrying both for the same id leaves the new
        // route. Changed fires even when neither field is set.
        if (!string.IsNullOrWhiteSpace(message.RemovedRouteId)) routes.Remove(message.RemovedRouteId);
        if (message.Route is not null) routes[message.Route.RouteId] = message.Route;
        Changed?.Invoke();
    }

    internal void ApplyCabinStateBatch(CabinStateBatchMessage message)
    {
        // States for routes not in the cache are ignored, and this method does not raise Changed.
        foreach (var state in message.States)
        {
            if (routes.TryGetValue(state.RouteId, out var route)) route.Cabin = state.Cabin.DeepClone(true);
        }
    }

    private void OnCabinStateBatch(CabinStateBatchMessage message) => ApplyCabinStateBatch(message);

    private void OnSnapshot(RouteSnapshotMessage message) => ApplySnapshot(message);

    private void OnDelta(RouteDeltaMessage message) => ApplyDelta(message);
}
