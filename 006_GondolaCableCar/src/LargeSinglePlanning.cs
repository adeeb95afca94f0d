/*
 * Builds planning views, placement checks and cable previews for the large single-cable route
 * system, and carries route snapshots from server to client. LargeSinglePlanning merges live route
 * nodes with unfinished construction sites into a view. Resolve uses that view to move and link a
 * new site, and uses Turn to check the curve at the previous node. LargeSinglePlanningMessage
 * packages a store snapshot, checks it with Valid and compares geometry.
 * LargeSinglePlanningNetwork carries it over one channel, and ClientLargeSinglePlanningCache keeps
 * only the newest valid generation, indexed by node id.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Cairo;
using HarmonyLib;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.CommandAbbr;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
#pragma warning disable CS8632

namespace GondolaCableCar;

internal static class LargeSinglePlanning
{
    /// <summary>
    /// Copies only identity and placement into a fresh node, with GeometryRevision carried as
    /// StructureRevision; every other member keeps the node type's own defaults.
    /// </summary>
    internal static LargeSingleNode Hint(LargeSingleNode node) => new()
    {
        Id = node.Id,
        Kind = node.Kind,
        X = node.X,
        Y = node.Y,
        Z = node.Z,
        Dimension = node.Dimension,
        Heading = node.Heading,
        StationId = node.StationId,
        StationSide = node.StationSide,
        StructureRevision = node.GeometryRevision
    };

    /// <summary>
    /// Builds a planning node from a site; the kind comes from the Kinds lookup by ProfileCode,
    /// which Resolve checks with TryKind before calling this.
    /// </summary>
    internal static LargeSingleNode Node(ConstructionSiteState site) => new()
    {
        Id = site.SiteId,
        Kind = LargeSingleConstructionAssembly.Kinds[site.ProfileCode],
        X = site.X,
        Y = site.Y,
        Z = site.Z,
        Dimension = site.Dimension,
        Heading = site.Heading,
        StationId = site.StationId,
        StationSide = site.StationSide,
        StructureRevision = site.PlanRevision
    };

    /// <summary>
    /// Live route nodes go in first and win: a site whose id is already present is not added again,
    /// but a non-empty PlannedPreviousId on it still overrides the previous link. Previous maps a
    /// node id to its planned predecessor, with an empty string meaning none.
    /// </summary>
    internal static LargeSinglePlanningView View(LargeSingleRouteRecord? live, IEnumerable<ConstructionSiteState> sites)
    {
        LargeSinglePlanningView view = new();
        if (live is not null)
        {
            foreach (LargeSingleNode node in live.Nodes)
            {
                view.Nodes.Add(node.Id, Hint(node));
                view.Previous[node.Id] = node.Construction?.PlannedPreviousId ?? string.Empty;
            }
            // The view's cable list holds DeepClone results rather than the live record's cable
            // instances.
            view.Cables.AddRange(live.Cables.Select(cable => cable.DeepClone()));
        }
        foreach (ConstructionSiteState site in sites.Where(s => ConstructionPlanning.Available(s) && ConstructionPlanning.SystemOf(s) == PlannerSystem.Large))
        {
            // Completed sites enter the view only through the live route; unfinished sites that
            // are available and belong to the large system are added.
            if (site.Phase != ConstructionCompletionPhase.Complete && !view.Nodes.ContainsKey(site.SiteId)) view.Nodes.Add(site.SiteId, Node(site));
            if (view.Nodes.ContainsKey(site.SiteId) && !string.IsNullOrEmpty(site.PlannedPreviousId)) view.Previous[site.SiteId] = site.PlannedPreviousId;
        }
        return view;
    }

    /// <summary>
    /// Kinds whose design has 8 headings use the station heading rule for the yaw, and all other
    /// kinds use the gate rule.
    /// </summary>
    internal static int Heading(float yaw, LargeSingleStructureKind kind) => SmallStructurePlacement.HeadingForYaw(yaw,
        LargeSingleStructureDesign.For(kind).HeadingCount == 8 ? SmallStructureKind.Station : SmallStructureKind.Gate);

    /// <summary>
    /// Heading counts eighths of a turn (π/4 each), and the result is the sign of the target offset
    /// dotted with (−sin a, cos a). Example: heading 0 gives a = 0, so the value is just target Z
    /// minus station Z; Z above the station gives 1, below gives −1, and exactly level gives 1.
    /// </summary>
    private static int Side(LargeSingleNode station, BlockPos target)
    {
        double a = station.Heading * Math.PI / 4d;
        return -(target.X - station.X) * Math.Sin(a) + (target.Z - station.Z) * Math.Cos(a) >= 0 ? 1 : -1;
    }

    /// <summary>
    /// Builds a temporary Entry node at the station's port origin, so cable and curve checks run
    /// against the entry support rather than the station itself.
    /// </summary>
    private static LargeSingleNode Approach(LargeSingleNode station, int side)
    {
        BlockPos origin = LargeSingleTopology.EntryOrigin(station, side);
        return new LargeSingleNode
        {
            Id = "preview-entry:" + station.Id,
            Kind = LargeSingleStructureKind.Entry,
            X = origin.X,
            Y = origin.Y,
            Z = origin.Z,
            Dimension = origin.dimension,
            Heading = station.Heading,
            StationId = station.Id,
            StationSide = side,
            StructureRevision = LargeSingleConstructionAssembly.Profiles[LargeSingleStructureKind.Entry].PlanRevision
        };
    }

    /// <summary>
    /// The site is edited in place: heading, station link and previous link are reset before any
    /// check, so they are rewritten even when false is returned. Early exits return the default
    /// placement reason.
    /// </summary>
    internal static bool Resolve(ConstructionSiteState site, LargeSinglePlanningView view, LargeSingleNode? previous, BlockFacing? face, float yaw, GondolaCableCarConfig config, out string reason)
    {
        reason = "Place a Huge building on the top of a ground block.";
        if (!float.IsFinite(yaw) || !LargeSingleConstructionAssembly.TryKind(site.ProfileCode, out LargeSingleStructureKind kind)) return false;
        // Only Entry may be placed on a face other than the top, because its position is replaced
        // by the station port below.
        if (kind != LargeSingleStructureKind.Entry && face != BlockFacing.UP) return false;
        site.Heading = Heading(yaw, kind); site.StationId = string.Empty; site.StationSide = 0; site.PlannedPreviousId = string.Empty;
        // The previous node must still be in the view and share the site's dimension.
        if (previous is not null && (previous.Dimension != site.Dimension || view.Find(previous.Id) is null))
        {
            reason = "The previous Huge planning point is no longer available in this dimension.";
            return false;
        }
        if (kind == LargeSingleStructureKind.Entry)
        {
            // The station is the previous node itself, or the station that the previous node's
            // StationId names (for example when continuing from an entry).
            LargeSingleNode? station = previous?.Kind == LargeSingleStructureKind.Station ? previous : previous is null ? null : view.Find(previous.StationId);
            if (station?.Kind != LargeSingleStructureKind.Station) { reason = "Select a Huge station to attach its entry/exit support."; return false; }
            // The preferred port is the side of the station the player placed on; ports already
            // held by other entries of the same station are skipped, excluding this site so that
            // re-resolving it does not count itself.
            int side = Side(station, new BlockPos(site.X, site.Y, site.Z, site.Dimension));
            bool Occupied(int port) => view.Nodes.Values.Any(n => n.Id != site.SiteId && n.Kind == LargeSingleStructureKind.Entry && n.StationId == station.Id && n.StationSide == port);
            if (Occupied(side)) side = -side;
            if (Occupied(side)) { reason = "Both Huge station ports already have an entry/exit support."; return false; }
            // Snaps the entry to the chosen port using the site's own PlanRevision, and links it
            // to the station as both station and previous node.
            BlockPos origin = LargeSingleTopology.EntryOrigin(station, side, site.PlanRevision);
            site.X = origin.X; site.Y = origin.Y; site.Z = origin.Z; site.Heading = station.Heading;
            site.StationId = station.Id; site.StationSide = side; site.PlannedPreviousId = station.Id;
            reason = string.Empty;
            return true;
        }
        // A route cannot run directly from a station; it must continue from that station's entry
        // support.
        if (previous is not null && previous.Kind == LargeSingleStructureKind.Station) { reason = "Continue from the Huge station's entry/exit support."; return false; }
        if (previous is not null)
        {
            LargeSingleNode target = Node(site);
            // For a new station, the span is tested to its approach entry on the side facing the
            // previous node, not to the station's centre.
            if (kind == LargeSingleStructureKind.Station) target = Approach(target, Side(target, previous.Origin));
            // The span must pass the cable rules first, then the curve check at the previous node
            // toward the target anchor.
            if (!LargeSingleTopology.TryCable(previous, target, config, out _, out reason) || !Turn(view, previous, target.Anchor, config, out reason)) return false;
        }
        site.PlannedPreviousId = previous?.Id ?? string.Empty;
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Finds the directions already arriving at the previous node and fails if any makes the turn
    /// toward end exceed MaxCurveDegrees. The 1e-6 slack means a limit of 30 accepts 30.0000001 but
    /// rejects 30.00001.
    /// </summary>
    internal static bool Turn(LargeSinglePlanningView view, LargeSingleNode previous, Vec3d end, GondolaCableCarConfig config, out string reason)
    {
        reason = "The planned Huge cable exceeds the curve limit.";
        LargeSingleNode[] directions = view.Cables.Where(c => c.NodeAId == previous.Id || c.NodeBId == previous.Id)
            .Select(c => view.Find(c.NodeAId == previous.Id ? c.NodeBId : c.NodeAId)).Where(n => n is not null).Select(n => n!).ToArray();
        // Two existing cable neighbours leave no free side for a new span.
        if (directions.Length >= 2) { reason = "This Huge roller already has two cable connections."; return false; }
        // Without built cables, the planned predecessor from the view's Previous map supplies the
        // incoming direction.
        if (directions.Length == 0 && view.Find(view.Previous.GetValueOrDefault(previous.Id) ?? string.Empty) is { } before) directions = [before];
        // For an entry whose station is in the view, the station replaces any other direction, so
        // the turn is measured from the station through the entry.
        if (previous.Kind == LargeSingleStructureKind.Entry && view.Find(previous.StationId) is { } station) directions = [station];
        if (directions.Any(n => CableGeometry.HorizontalTurnDegrees(previous.Anchor - n.Anchor, end - previous.Anchor) > config.MaxCurveDegrees + 1e-6)) return false;
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Start and end are always set, even when null is returned: start is the previous anchor or
    /// the target's own anchor. Null means there is no previous node, the entry belongs to another
    /// station, or TryCable failed.
    /// </summary>
    internal static RouteEdgeRecord? PreviewSpan(LargeSingleNode? previous, LargeSingleNode target, GondolaCableCarConfig config, out Vec3d start, out Vec3d end)
    {
        start = previous?.Anchor ?? target.Anchor; end = target.Anchor;
        if (previous is null) return null;
        if (target.Kind == LargeSingleStructureKind.Entry && target.StationId != previous.Id) return null;
        target = PreviewTarget(previous, target);
        end = target.Anchor;
        return LargeSingleTopology.TryCable(previous, target, config, out RouteEdgeRecord span, out _) ? span : null;
    }

    /// <summary>
    /// Stations are previewed through the approach entry on the side facing the previous node's
    /// origin; other kinds are used as given.
    /// </summary>
    internal static LargeSingleNode PreviewTarget(LargeSingleNode previous, LargeSingleNode target) => target.Kind == LargeSingleStructureKind.Station
        ? Approach(target, Side(target, previous.Origin)) : target;

    /// <summary>
    /// Selection needs a structure block with an owner, a player actor in the owner's dimension,
    /// Use access under claims, and the eye within picking range plus 1.75 of the block centre. The
    /// test compares squares: a range of 4.5 allows 6.25² = 39.0625.
    /// </summary>
    internal static bool Select(EntityAgent actor, BlockPos position)
    {
        if (actor.World.BlockAccessor.GetBlockEntity(position) is not BlockEntityLargeSingleStructure { Owner: { } owner } marker
            || actor is not EntityPlayer { Player: { } player } || actor.Pos.Dimension != owner.Dimension
            || !actor.World.Claims.TryAccess(player, position, EnumBlockAccessFlags.Use)
            || actor.Pos.XYZ.AddCopy(actor.LocalEyePos).SquareDistanceTo(LargeWorldCoordinates.Internal(position).Add(.5, .5, .5)) > Math.Pow(player.WorldData.PickingRange + 1.75, 2)) return false;
        GondolaCableCarModSystem? mod = GondolaCableCarModSystem.For(actor.World);
        // The server reads the real construction site. The client builds one from the cached plan
        // node, marked Complete with full material cost, so the checks below can pass.
        ConstructionSiteState? site = actor.World.Side == EnumAppSide.Server ? mod?.ConstructionSites?.Find(owner.SiteId) : null;
        if (actor.World.Side == EnumAppSide.Client && mod?.ClientLargePlans?.FindNode(owner.SiteId) is { } plan
            && plan.Nodes.SingleOrDefault(n => n.Id == owner.SiteId) is { } hint)
            site = new ConstructionSiteState
            {
                SiteId = hint.Id,
                ProfileCode = owner.Profile,
                X = hint.X,
                Y = hint.Y,
                Z = hint.Z,
                Dimension = hint.Dimension,
                Heading = hint.Heading,
                StationId = hint.StationId,
                StationSide = hint.StationSide,
                Revision = plan.Revision,
                PlanRevision = hint.GeometryRevision,
                FullMaterialCost = true,
                Phase = ConstructionCompletionPhase.Complete
            };
        // Both sides require an available, completed site. The server also requires the marker to
        // own the site and the node to be registered in the large world store.
        if (!ConstructionPlanning.Available(site) || site!.Phase != ConstructionCompletionPhase.Complete
            || actor.World.Side == EnumAppSide.Server && (!owner.Owns(site) || mod?.LargeWorld?.Store?.FindNode(owner.SiteId) is not { } node
                || !mod.LargeWorld!.HasRegistered(site, node.Id))) return false;
        // Records the selection, then charges planner durability and tells the player which
        // structure was chosen.
        ConstructionPlanning.WriteSelection(actor, site);
        RoutePlannerDurability.ChargeSelection(actor, site.SiteId);
        GondolaUtil.Notify(player, "Selected " + Lang.Get(BlockConstructionSite.StructureNameKey(site)) + ".");
        return true;
    }
}

/// <summary>
/// Planning snapshot sent over the network, with Version and System fixed to the values that Valid
/// accepts.
/// </summary>
[ProtoContract]
internal sealed class LargeSinglePlanningMessage
{
    [ProtoMember(1)] public int Version { get; set; } = 1;
    [ProtoMember(2)] public string System { get; set; } = "large-single";
    [ProtoMember(3)] public long Generation { get; set; }
    [ProtoMember(4)] public List<LargeSingleRouteRecord> Routes { get; set; } = [];

    /// <summary>
    /// Takes the store's generation and planning snapshot as they are at the time of the call.
    /// </summary>
    internal static LargeSinglePlanningMessage From(LargeSingleRouteStore store) => new()
    {
        Generation = store.Generation,
        Routes = store.PlanningSnapshot()
    };

    /// <summary>
    /// Compares routes by id, regardless of order: node placement fields and cable measurements
    /// must match. Duplicate route or node ids would make ToDictionary throw, which Valid rules out
    /// for received messages.
    /// </summary>
    internal bool SameGeometry(LargeSinglePlanningMessage other)
    {
        if (Routes.Count != other.Routes.Count) return false;
        Dictionary<string, LargeSingleRouteRecord> theirRoutes = other.Routes.ToDictionary(r => r.Id, StringComparer.Ordinal);
        foreach (LargeSingleRouteRecord route in Routes)
        {
            if (!theirRoutes.TryGetValue(route.Id, out LargeSingleRouteRecord? match) || route.Nodes.Count != match.Nodes.Count
                || route.Cables.Count != match.Cables.Count) return false;
            Dictionary<string, LargeSingleNode> nodes = match.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
            if (route.Nodes.Any(n => !nodes.TryGetValue(n.Id, out LargeSingleNode? old)
                || n.Kind != old.Kind || n.X != old.X || n.Y != old.Y || n.Z != old.Z
                || n.Dimension != old.Dimension || n.Heading != old.Heading || n.StationId != old.StationId
                || n.StationSide != old.StationSide || n.GeometryRevision != old.GeometryRevision)) return false;
            Dictionary<(string, string), RouteEdgeRecord> edges = [];
            // Two cables in the other message with the same endpoint pair make the geometry count
            // as different.
            foreach (RouteEdgeRecord edge in match.Cables) if (!edges.TryAdd(Key(edge), edge)) return false;
            if (route.Cables.Any(a => !edges.TryGetValue(Key(a), out RouteEdgeRecord? old)
                || a.Sag != old.Sag || a.HorizontalLength != old.HorizontalLength || a.ApproximateLength != old.ApproximateLength
                || a.CableSpoolCount != old.CableSpoolCount || a.BuiltIn != old.BuiltIn || a.ClearanceValid != old.ClearanceValid)) return false;
        }
        return true;
    }

    /// <summary>
    /// Orders the endpoints ordinally so both directions give the same key; ("b","a") becomes
    /// ("a","b").
    /// </summary>
    private static (string, string) Key(RouteEdgeRecord cable) => string.CompareOrdinal(cable.NodeAId, cable.NodeBId) < 0
        ? (cable.NodeAId, cable.NodeBId) : (cable.NodeBId, cable.NodeAId);

    /// <summary>
    /// Accepts only geometry: at most 32768 routes, with no owner, cabin, construction, wear,
    /// controls or gate mask. No cable pair may repeat within a route, and route ids and node ids
    /// must be unique across the whole message.
    /// </summary>
    internal bool Valid() => Version == 1 && System == "large-single" && Generation >= 0 && Routes is not null
        && Routes.Count <= 32768 && Routes.All(r => LargeSingleTopology.ValidRecord(r) && r.OwnerUid == string.Empty
            && !r.Cabin.Exists && r.Cabin.EntityId == 0 && r.CabinIdentity == Guid.Empty
            && r.Nodes.All(n => n.Construction is null && n.RollerWear is null && n.ControlPower.Count == 0 && n.Controls.Count == 0 && n.GateMask == 0)
            && r.Cables.Select(Key).Distinct().Count() == r.Cables.Count)
        && Routes.Select(r => r.Id).Distinct(StringComparer.Ordinal).Count() == Routes.Count
        && Routes.SelectMany(r => r.Nodes.Select(n => n.Id)).Distinct(StringComparer.Ordinal).Count()
            == Routes.Sum(r => r.Nodes.Count);
}

/// <summary>
/// One named channel carries planning snapshots, cable previews and motion batches, each exposed on
/// the client as an event.
/// </summary>
internal sealed class LargeSinglePlanningNetwork
{
    private const string Channel = "gondolacablecar-large-single";
    private IServerNetworkChannel? server;
    internal event Action<LargeSinglePlanningMessage>? Received;
    internal event Action<LargeSingleCablePreviewMessage>? PreviewReceived;
    internal event Action<LargeSingleMotionBatch>? MotionReceived;

    /// <summary>
    /// Registers the same three message types in the same order as the client registration.
    /// </summary>
    internal void RegisterServer(ICoreServerAPI api) => server = api.Network.RegisterChannel(Channel)
        .RegisterMessageType<LargeSinglePlanningMessage>().RegisterMessageType<LargeSingleCablePreviewMessage>().RegisterMessageType<LargeSingleMotionBatch>();

    internal void RegisterClient(ICoreClientAPI api) => api.Network.RegisterChannel(Channel)
        .RegisterMessageType<LargeSinglePlanningMessage>().RegisterMessageType<LargeSingleCablePreviewMessage>().RegisterMessageType<LargeSingleMotionBatch>()
        .SetMessageHandler<LargeSinglePlanningMessage>(message =>
        {
            // Planning snapshots are passed on unchecked here; the cache's Apply runs Valid and
            // the generation check.
            Received?.Invoke(message);
        }).SetMessageHandler<LargeSingleCablePreviewMessage>(message =>
        {
            // Preview messages must pass their own Valid before listeners see them, while motion
            // batches go straight through.
            if (message.Valid()) PreviewReceived?.Invoke(message);
        }).SetMessageHandler<LargeSingleMotionBatch>(message => MotionReceived?.Invoke(message));

    /// <summary>
    /// Before RegisterServer runs, server is null and sends do nothing.
    /// </summary>
    internal void Send(IServerPlayer player, LargeSinglePlanningMessage message) => server?.SendPacket(message, player);
    internal void Broadcast(LargeSinglePlanningMessage message) => server?.BroadcastPacket(message);
    internal void SendPreview(IServerPlayer player, LargeSingleCablePreviewMessage message) => server?.SendPacket(message, player);
    internal void SendMotion(IServerPlayer player, LargeSingleMotionBatch message) => server?.SendPacket(message, player);
    internal void BroadcastMotion(LargeSingleMotionBatch message) => server?.BroadcastPacket(message);
}

internal sealed class ClientLargeSinglePlanningCache : IDisposable
{
    private readonly LargeSinglePlanningNetwork network;
    private Dictionary<string, LargeSingleRouteRecord> routes = new(StringComparer.Ordinal);
    private Dictionary<string, string> owners = new(StringComparer.Ordinal);
    internal IReadOnlyDictionary<string, LargeSingleRouteRecord> Routes => routes;
    /// <summary>
    /// Starts at −1, so the first valid message with any generation of 0 or more is accepted.
    /// </summary>
    internal long Generation { get; private set; } = -1;
    internal event Action? Changed;

    internal ClientLargeSinglePlanningCache(LargeSinglePlanningNetwork network)
    {
        this.network = network;
        network.Received += Receive;
    }

    private void Receive(LargeSinglePlanningMessage message) => Apply(message);

    /// <summary>
    /// Returns a Copy of the whole route that contains the node, or null if the id is unknown.
    /// </summary>
    internal LargeSingleRouteRecord? FindNode(string id) => owners.TryGetValue(id, out string? route) ? routes[route].Copy() : null;
    /// <summary>
    /// Unknown ids give the dictionary default, which is null.
    /// </summary>
    internal string OwnerOf(string id) => owners.GetValueOrDefault(id);

    internal bool Apply(LargeSinglePlanningMessage? message)
    {
        // Messages that are older, the same age, or invalid are dropped; with generation 5 cached,
        // 5 is ignored and 6 is applied.
        if (message is null || message.Generation <= Generation || !message.Valid()) return false;
        Dictionary<string, LargeSingleRouteRecord> newRoutes = message.Routes.ToDictionary(r => r.Id, r => r.Copy(), StringComparer.Ordinal);
        // Maps each node id to its route id; Valid has already ensured node ids are unique across
        // routes, so this ToDictionary finds no duplicates.
        Dictionary<string, string> newOwners = newRoutes.Values.SelectMany(r => r.Nodes.Select(n => new KeyValuePair<string, string>(n.Id, r.Id)))
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Both maps are replaced together, and only then are Changed listeners told.
        routes = newRoutes; owners = newOwners; Generation = message.Generation;
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Unsubscribes from the network and resets Generation to −1, so a later Apply would accept any
    /// valid generation again.
    /// </summary>
    public void Dispose()
    {
        network.Received -= Receive;
        routes.Clear(); owners.Clear(); Generation = -1;
    }
}
