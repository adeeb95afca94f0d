/*
 * Holds the saved data model for gondola cable routes as protobuf contracts, along with static
 * helpers that work on that model. RollerWearCodec converts roller wear between attribute trees
 * and wear objects, for both item stacks and route nodes. RouteComponentLogic splits a route whose
 * graph has come apart into one route per connected piece, and RouteMergeLogic builds one combined
 * candidate from two routes. GondolaCorridorProfiles supplies clearance envelopes keyed by a
 * node's profile version. StationPowerCache keeps one sample per port and takes the station's
 * contribution from the strongest port.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Cairo;
using HarmonyLib;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>
/// Each part's durability sits in the NativeTree subtree under the part's code, with the repaired
/// value under code plus "_Repaired". ProtectionModifier and DecayModifier sit at the top level of
/// the tree, so every part in one tree shares a single pair of modifiers.
/// </summary>
internal static class RollerWearCodec
{
    internal const string NativeTree = "WearAndTear-Durability";
    internal const string ItemTree = "gondolaWheelWear";
    internal const float LifeSpanYears = 5f;
    internal const int MaximumRollers = 6;
    /// <summary>
    /// Rejects negative indexes but has no upper bound here, so index 2 gives
    /// "gondolacablecar:roller-2".
    /// </summary>
    internal static string PartCode(int index)
    {
        if (index < 0) throw new ArgumentOutOfRangeException(nameof(index));
        return "gondolacablecar:roller-" + index;
    }

    /// <summary>
    /// A missing subtree or missing key falls back to durability 1, repaired 0 and modifiers 1.
    /// These are the same defaults that WriteItem treats as unworn.
    /// </summary>
    internal static RollerWearPart ReadPart(ITreeAttribute tree, string code)
    {
        var durability = tree.GetTreeAttribute(NativeTree);
        return new RollerWearPart
        {
            Durability = durability?.GetFloat(code, 1f) ?? 1f,
            RepairedDurability = durability?.GetFloat(code + "_Repaired", 0f) ?? 0f,
            ProtectionModifier = tree.GetFloat("ProtectionModifier", 1f),
            DecayModifier = tree.GetFloat("DecayModifier", 1f)
        };
    }

    internal static void WritePart(ITreeAttribute tree, string code, RollerWearPart part)
    {
        var durability = tree.GetOrAddTreeAttribute(NativeTree);
        durability.SetFloat(code, part.Durability);
        durability.SetFloat(code + "_Repaired", part.RepairedDurability);
        tree.SetFloat("ProtectionModifier", part.ProtectionModifier);
        tree.SetFloat("DecayModifier", part.DecayModifier);
    }

    /// <summary>
    /// An item keeps its wear under ItemTree, keyed by its own collectible code. A stack without
    /// that attribute reads through an empty tree and so gets the defaults.
    /// </summary>
    internal static RollerWearPart ReadItem(ItemStack stack)
    {
        var tree = stack.Attributes.GetTreeAttribute(ItemTree) ?? new TreeAttribute();
        return ReadPart(tree, stack.Collectible.Code.ToString());
    }

    internal static void WriteItem(ItemStack stack, RollerWearPart part)
    {
        // A part at all-default values removes the attribute instead of storing the defaults. A
        // stack with default wear then carries no wear attribute at all, and ReadItem still
        // returns the same defaults for it.
        if (part.Durability == 1f && part.RepairedDurability == 0f
            && part.ProtectionModifier == 1f && part.DecayModifier == 1f)
        {
            stack.Attributes.RemoveAttribute(ItemTree);
            return;
        }

        // A fresh tree replaces any earlier one, so keys left over from a previous write cannot
        // survive.
        var tree = new TreeAttribute();
        WritePart(tree, stack.Collectible.Code.ToString(), part);
        stack.Attributes[ItemTree] = tree;
    }

    /// <summary>
    /// Reads parts 0 to count-1 through PartCode, so a count of 0 gives an empty Parts map.
    /// LastDecayUpdate stays null when the key is absent.
    /// </summary>
    internal static RollerWearState ReadNative(ITreeAttribute tree, int count)
    {
        var state = new RollerWearState { LastDecayUpdate = tree.TryGetDouble("LastDecayUpdate") };
        for (var i = 0; i < count; i++) state.Parts.Add(PartCode(i), ReadPart(tree, PartCode(i)));
        return state;
    }

    /// <summary>
    /// Writes each part under its dictionary key as given. Because the modifiers are shared, the
    /// last part written decides the stored modifier pair. A null LastDecayUpdate is left out, and
    /// ReadNative reads it back as null.
    /// </summary>
    internal static TreeAttribute WriteNative(RollerWearState state)
    {
        var tree = new TreeAttribute();
        foreach (var part in state.Parts) WritePart(tree, part.Key, part.Value);
        if (state.LastDecayUpdate.HasValue) tree.SetDouble("LastDecayUpdate", state.LastDecayUpdate.Value);
        return tree;
    }
}

internal static class RouteComponentLogic
{
    /// <summary>
    /// Nodes with the same id collapse to the first one for adjacency. Edges whose ends are
    /// unknown, and self-loops, are ignored when finding connectivity. A breadth-first search runs
    /// from each unvisited node in list order. For example, nodes A, B and C with only the edge A-B
    /// and preferred node C give components {A,B} and {C}. C's piece keeps the original id and
    /// cabin, and is then swapped to index 0.
    /// </summary>
    internal static IReadOnlyList<RouteRecord> SplitDisconnected(
        RouteRecord source,
        string preferredNodeId,
        Func<string> createRouteId)
    {
        // An empty route gives an empty list, not one empty route.
        if (source.Nodes.Count == 0) return Array.Empty<RouteRecord>();
        var nodes = source.Nodes.GroupBy(node => node.NodeId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var adjacency = nodes.Keys.ToDictionary(nodeId => nodeId, _ => new List<string>(), StringComparer.Ordinal);
        foreach (var edge in source.Edges)
        {
            if (!nodes.ContainsKey(edge.NodeAId) || !nodes.ContainsKey(edge.NodeBId)
                || string.Equals(edge.NodeAId, edge.NodeBId, StringComparison.Ordinal)) continue;
            adjacency[edge.NodeAId].Add(edge.NodeBId);
            adjacency[edge.NodeBId].Add(edge.NodeAId);
        }

        var components = new List<HashSet<string>>();
        var visited = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in source.Nodes)
        {
            // Nodes already reached from an earlier start, or repeated ids, start no new
            // component.
            if (!visited.Add(node.NodeId)) continue;
            var component = new HashSet<string>(StringComparer.Ordinal) { node.NodeId };
            var pending = new Queue<string>(); pending.Enqueue(node.NodeId);
            while (pending.Count > 0)
            {
                var current = pending.Dequeue();
                foreach (var neighbor in adjacency[current])
                {
                    if (!visited.Add(neighbor)) continue;
                    component.Add(neighbor); pending.Enqueue(neighbor);
                }
            }
            components.Add(component);
        }

        // A stopped cabin overrides the caller's choice, so the cabin stays with the piece that
        // holds the support it stopped at.
        if (source.Cabin.Exists && source.Cabin.StoppedLocation is { } cabin)
            preferredNodeId = cabin.SupportA;
        var preferred = components.FindIndex(component => component.Contains(preferredNodeId));
        // If no piece contains the preferred node, the first piece found keeps the original id and
        // cabin.
        if (preferred < 0) preferred = 0;
        var partitions = new List<RouteRecord>(components.Count);
        for (var i = 0; i < components.Count; i++)
        {
            var ids = components[i]; var isPreferred = i == preferred;
            // Every piece is marked Incomplete, including the one that keeps the original id,
            // while the old reason and timestamp are copied over.
            var route = new RouteRecord
            {
                RouteId = isPreferred ? source.RouteId : createRouteId(),
                Revision = source.Revision, OwnerUid = source.OwnerUid,
                Cabin = isPreferred ? source.Cabin.DeepClone() : new CabinRouteState(),
                Validity = GondolaRouteValidity.Incomplete,
                InvalidReason = source.InvalidReason, LastValidationMs = source.LastValidationMs
            };
            // The filter runs over the raw node list, so repeated node ids are all copied into
            // their piece. Edges are kept only when both ends fall inside the piece.
            route.Nodes.AddRange(source.Nodes.Where(node => ids.Contains(node.NodeId)).Select(node => node.DeepClone()));
            route.Edges.AddRange(source.Edges
                .Where(edge => ids.Contains(edge.NodeAId) && ids.Contains(edge.NodeBId))
                .Select(edge => edge.DeepClone()));
            partitions.Add(route);
        }
        // The caller can rely on index 0 being the piece that kept the source RouteId.
        if (preferred != 0) (partitions[0], partitions[preferred]) = (partitions[preferred], partitions[0]);
        return partitions;
    }
}

internal static class RouteMergeLogic
{
    /// <summary>
    /// The count check allows a total equal to maxNodes. With maxNodes 64, routes of 40 and 24
    /// nodes pass, while 40 and 25 fail. The same-id case returns first, so it skips both the cabin
    /// check and the limit check.
    /// </summary>
    internal static bool TryCreateCandidate(RouteRecord firstRoute, RouteRecord secondRoute, int maxNodes,
        out RouteRecord? candidate, out string absorbedRouteId, out string reason)
    {
        if (string.Equals(firstRoute.RouteId, secondRoute.RouteId, StringComparison.Ordinal))
        {
            candidate = firstRoute.DeepClone();
            absorbedRouteId = string.Empty;
            reason = string.Empty;
            return true;
        }
        if (firstRoute.Cabin.Exists && secondRoute.Cabin.Exists)
        {
            candidate = null;
            absorbedRouteId = string.Empty;
            reason = "Both routes already have a gondola. Remove one gondola before joining the routes.";
            return false;
        }
        if (firstRoute.Nodes.Count + secondRoute.Nodes.Count > maxNodes)
        {
            candidate = null;
            absorbedRouteId = string.Empty;
            reason = "The combined route would exceed the configured node limit.";
            return false;
        }

        // The second route is preferred only when it alone has a cabin. Otherwise the first route
        // wins, including when neither has a cabin. The candidate keeps the preferred route's id,
        // revision, cabin and validity.
        var preferredRoute = secondRoute.Cabin.Exists && !firstRoute.Cabin.Exists ? secondRoute : firstRoute;
        var absorbedRouteSource = ReferenceEquals(preferredRoute, firstRoute) ? secondRoute : firstRoute;
        candidate = preferredRoute.DeepClone();
        // The absorbed route's nodes and edges are appended as they are. No edge joining the two
        // routes is added here, and nothing is deduplicated.
        candidate.Nodes.AddRange(absorbedRouteSource.Nodes.Select(node => node.DeepClone()));
        candidate.Edges.AddRange(absorbedRouteSource.Edges.Select(edge => edge.DeepClone()));
        absorbedRouteId = absorbedRouteSource.RouteId;
        reason = string.Empty;
        return true;
    }
}

/// <summary>
/// Profile versions are plain ints stored on nodes. Nodes saved before the field existed read back
/// as 0, which is Legacy.
/// </summary>
internal static class GondolaCorridorProfiles
{
    internal const int Legacy = 0;
    internal const int ExtendedLowerClearance = 1;
    internal const int Current = ExtendedLowerClearance;

    /// <summary>
    /// The margin widens only the horizontal reach. The vertical band for hangers stays fixed at -1
    /// to 1.
    /// </summary>
    internal static (double MinimumRelative, double MaximumRelative, double MaximumHorizontal)
        HangerEnvelope(double margin) => (-1.0, 1.0, 1.25 + margin);

    internal static (double MinimumRelative, double MaximumRelative)
        CurrentCabinVerticalEnvelope(double margin) => (-3.8, 1.8 + margin);

    internal static bool UsesExtendedLowerClearance(RouteNodeRecord first, RouteNodeRecord second) =>
        Math.Max(first.CorridorProfileVersion, second.CorridorProfileVersion) >= ExtendedLowerClearance;

    /// <summary>
    /// The extended band applies when either end node is at version 1 or higher. With a margin of
    /// 0.2, extended gives (-3.8, 2.0) and legacy gives (-3.3, 1.5). The margin only ever raises
    /// the upper bound.
    /// </summary>
    internal static (double MinimumRelative, double MaximumRelative) CabinVerticalEnvelope(
        RouteNodeRecord first,
        RouteNodeRecord second,
        double clearanceMargin) =>
        UsesExtendedLowerClearance(first, second)
            ? CurrentCabinVerticalEnvelope(clearanceMargin)
            : (-3.3, 1.3 + clearanceMargin);
}

/// <summary>
/// The ProtoMember numbers on these contracts are wire tags. Renumbering or reusing one would make
/// existing saves read into the wrong fields.
/// </summary>
[ProtoContract]
public sealed class RouteWorldSave
{
    [ProtoMember(1)] public int Version { get; set; } = 1;
    [ProtoMember(2)] public List<RouteRecord> Routes { get; set; } = new();
    [ProtoMember(3)] public long SaveGeneration { get; set; }
}

[ProtoContract]
public sealed class RouteRecord
{
    [ProtoMember(1)] public string RouteId { get; set; } = string.Empty;
    [ProtoMember(2)] public long Revision { get; set; }
    [ProtoMember(3)] public string OwnerUid { get; set; } = string.Empty;
    [ProtoMember(4)] public List<RouteNodeRecord> Nodes { get; set; } = new();
    [ProtoMember(5)] public List<RouteEdgeRecord> Edges { get; set; } = new();
    [ProtoMember(6)] public CabinRouteState Cabin { get; set; } = new();
    [ProtoMember(7)] public int ValidityValue { get; set; }
    /// <summary>
    /// The cast is unchecked, so an int with no matching enum member still round-trips unchanged.
    /// </summary>
    [ProtoIgnore] internal GondolaRouteValidity Validity
    {
        get => (GondolaRouteValidity)ValidityValue; set => ValidityValue = (int)value;
    }
    [ProtoMember(8)] public string InvalidReason { get; set; } = string.Empty;
    [ProtoMember(9)] public long LastValidationMs { get; set; }

    /// <summary>
    /// Nodes and edges are cloned one by one, so changes to the copy leave the original lists and
    /// records untouched. The flag is passed straight through to the cabin's clone.
    /// </summary>
    internal RouteRecord DeepClone(bool includeCabinMaterials = true) => new()
    {
        RouteId = RouteId,
        Revision = Revision,
        OwnerUid = OwnerUid,
        Cabin = Cabin.DeepClone(includeCabinMaterials),
        ValidityValue = ValidityValue,
        InvalidReason = InvalidReason,
        LastValidationMs = LastValidationMs,
        Nodes = Nodes.Select(node => node.DeepClone()).ToList(),
        Edges = Edges.Select(edge => edge.DeepClone()).ToList()
    };

    internal RouteNodeRecord? FindNode(string nodeId) =>
        Nodes.FirstOrDefault(node => string.Equals(node.NodeId, nodeId, StringComparison.Ordinal));
    /// <summary>
    /// Counts every edge that touches the node, so a duplicated edge counts twice and a self-loop
    /// counts once.
    /// </summary>
    internal int DegreeOf(string nodeId) =>
        Edges.Count(edge => edge.Contains(nodeId));
    /// <summary>
    /// Lazily yields the far end of each touching edge. A self-loop yields the node itself, and
    /// duplicated edges yield repeated neighbors.
    /// </summary>
    internal IEnumerable<string> NeighborsOf(string nodeId)
    {
        foreach (var edge in Edges)
        {
            if (string.Equals(edge.NodeAId, nodeId, StringComparison.Ordinal)) yield return edge.NodeBId;
            else if (string.Equals(edge.NodeBId, nodeId, StringComparison.Ordinal)) yield return edge.NodeAId;
        }
    }
}

[ProtoContract]
public sealed class RouteNodeRecord
{
    [ProtoMember(1)] public string NodeId { get; set; } = string.Empty;
    [ProtoMember(2)] public int KindValue { get; set; }
    [ProtoMember(3)] public int X { get; set; }
    [ProtoMember(4)] public int Y { get; set; }
    [ProtoMember(5)] public int Z { get; set; }
    [ProtoMember(6)] public int Dimension { get; set; }
    [ProtoMember(7)] public float YawRadians { get; set; }
    [ProtoMember(8)] public double CableAnchorY { get; set; }
    [ProtoMember(9)] public string PlannedPreviousNodeId { get; set; } = string.Empty;
    [ProtoMember(10)] public StationPowerCache Power { get; set; } = new();
    [ProtoMember(11)] public string AttachedStationNodeId { get; set; } = string.Empty;
    [ProtoMember(12)] public int StationPort { get; set; }
    [ProtoMember(13)] public int CorridorProfileVersion { get; set; }
    [ProtoMember(14)] public int StructureStyleValue { get; set; }
    [ProtoMember(15)] public RollerWearState? RollerWear { get; set; }
    [ProtoMember(16)] public ConstructionSiteState? Construction { get; set; }
    [ProtoIgnore] internal GondolaNodeKind Kind
    {
        get => (GondolaNodeKind)KindValue; set => KindValue = (int)value;
    }
    [ProtoIgnore] internal GondolaStructureStyle StructureStyle
    {
        get => (GondolaStructureStyle)StructureStyleValue; set => StructureStyleValue = (int)value;
    }
    internal BlockPos BlockPosition => new(X, Y, Z, Dimension);
    /// <summary>
    /// X and Z are moved to the block centre, while the height comes from CableAnchorY rather than
    /// the block's Y.
    /// </summary>
    internal Vec3d AnchorPosition => new(X + 0.5, CableAnchorY, Z + 0.5);

    /// <summary>
    /// Construction is copied by a protobuf serialize-and-deserialize round trip, while RollerWear
    /// and Power use their own DeepClone. Null values stay null.
    /// </summary>
    internal RouteNodeRecord DeepClone() => new()
    {
        NodeId = NodeId,
        KindValue = KindValue,
        X = X,
        Y = Y,
        Z = Z,
        Dimension = Dimension,
        YawRadians = YawRadians,
        CableAnchorY = CableAnchorY,
        PlannedPreviousNodeId = PlannedPreviousNodeId,
        Power = Power.DeepClone(),
        AttachedStationNodeId = AttachedStationNodeId,
        StationPort = StationPort,
        CorridorProfileVersion = CorridorProfileVersion,
        StructureStyleValue = StructureStyleValue,
        RollerWear = RollerWear?.DeepClone(),
        Construction = Construction is null
            ? null
            : Serializer.DeepClone(Construction)
    };
}

[ProtoContract]
public sealed class RouteEdgeRecord
{
    [ProtoMember(1)] public string NodeAId { get; set; } = string.Empty;
    [ProtoMember(2)] public string NodeBId { get; set; } = string.Empty;
    [ProtoMember(3)] public double Sag { get; set; }
    [ProtoMember(4)] public double HorizontalLength { get; set; }
    [ProtoMember(5)] public double ApproximateLength { get; set; }
    [ProtoMember(6)] public bool ClearanceValid { get; set; }
    [ProtoMember(7)] public string ClearanceMessage { get; set; } = string.Empty;
    [ProtoMember(8)] public int CableSpoolCount { get; set; }
    [ProtoMember(9)] public bool BuiltIn { get; set; }

    internal bool Contains(string nodeId)
    {
        return string.Equals(NodeAId, nodeId, StringComparison.Ordinal)
            || string.Equals(NodeBId, nodeId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Matching ignores direction, so (A,B) and (B,A) both match.
    /// </summary>
    internal bool Matches(string firstNodeId, string secondNodeId) =>
        (string.Equals(NodeAId, firstNodeId, StringComparison.Ordinal) &&
         string.Equals(NodeBId, secondNodeId, StringComparison.Ordinal)) ||
        (string.Equals(NodeAId, secondNodeId, StringComparison.Ordinal) &&
         string.Equals(NodeBId, firstNodeId, StringComparison.Ordinal));

    /// <summary>
    /// Any id that is not NodeAId gives NodeAId, including an id on neither end, so the result only
    /// means something for an endpoint.
    /// </summary>
    internal string Other(string nodeId) =>
        string.Equals(NodeAId, nodeId, StringComparison.Ordinal) ? NodeBId : NodeAId;

    internal RouteEdgeRecord DeepClone() => new()
    {
        NodeAId = NodeAId,
        NodeBId = NodeBId,
        Sag = Sag,
        HorizontalLength = HorizontalLength,
        ApproximateLength = ApproximateLength,
        ClearanceValid = ClearanceValid,
        ClearanceMessage = ClearanceMessage,
        CableSpoolCount = CableSpoolCount,
        BuiltIn = BuiltIn
    };
}

/// <summary>
/// MechanicalNetworkId and Contribution are derived values: RecalculatePorts rebuilds them from
/// PortSamples after each change made through SetPort or RemovePort.
/// </summary>
[ProtoContract]
public sealed class StationPowerCache
{
    [ProtoMember(1)] public long MechanicalNetworkId { get; set; }
    [ProtoMember(2)] public double Contribution { get; set; }
    [ProtoMember(3)] public long UpdatedWorldMs { get; set; }
    [ProtoMember(4)] public bool WasLiveWhenSaved { get; set; }
    [ProtoMember(5)] public List<StationPowerPortSample> PortSamples { get; set; } = new();
    [ProtoMember(6)] public bool HasLoadedDriveSample { get; set; }

    /// <summary>
    /// Updates the sample with this key in place, or adds one. A NaN or infinite contribution
    /// becomes 0, and negative values are clamped to 0, so -3 is stored as 0.
    /// </summary>
    internal void SetPort(string key, long networkId, double contribution)
    {
        var sample = PortSamples.Find(p => p.Key == key);
        if (sample is null) PortSamples.Add(sample = new StationPowerPortSample { Key = key });
        sample.NetworkId = networkId;
        sample.Contribution = double.IsFinite(contribution) ? Math.Max(0, contribution) : 0;
        RecalculatePorts();
    }
    internal void RemovePort(string key) { PortSamples.RemoveAll(p => p.Key == key); RecalculatePorts(); }
    internal bool SampleDrivePort(string key, bool connected, bool fullyLoaded, long networkId,
        float speed, float driveResistance, bool driving, long now)
    {
        // Because && binds tighter than ||, this rejects a connected but not fully loaded port, or
        // any non-finite speed. A disconnected port passes even when not fully loaded.
        if (connected && !fullyLoaded || !float.IsFinite(speed)) return false;
        var moving = connected && Math.Abs(speed) > 1e-05f;
        var previous = PortSamples.Find(p => p.Key == key);
        // A passive reading does not overwrite a loaded driving sample on the same network while
        // the port keeps moving, so the driving figure is kept.
        if (!driving && moving && previous?.HasLoadedDriveSample == true && previous.NetworkId == networkId) return false;
        // A disconnected port is stored with network 0, and a port that is not moving is stored
        // with contribution 0.
        SetPort(key, connected ? networkId : 0, moving ? GondolaPower.ConsumedPower(driveResistance, speed) : 0);
        PortSamples.Find(p => p.Key == key)!.HasLoadedDriveSample = driving && moving;
        UpdatedWorldMs = now; WasLiveWhenSaved = true; return true;
    }
    /// <summary>
    /// The largest contribution wins, and because the comparison is strict, ties go to the earlier
    /// port. With ports at 2.0 on network 5 and 3.5 on network 9, the result is 3.5 on network 9.
    /// With no samples, or only zeros, both values stay 0.
    /// </summary>
    private void RecalculatePorts()
    {
        Contribution = 0; MechanicalNetworkId = 0;
        foreach (var port in PortSamples)
        {
            if (port.Contribution <= Contribution) continue;
            Contribution = port.Contribution; MechanicalNetworkId = port.NetworkId;
        }
    }
    /// <summary>
    /// Port samples are copied into new objects, so the clone's samples can change without
    /// affecting the original.
    /// </summary>
    internal StationPowerCache DeepClone() => new()
    {
        MechanicalNetworkId = MechanicalNetworkId, Contribution = Contribution,
        UpdatedWorldMs = UpdatedWorldMs, WasLiveWhenSaved = WasLiveWhenSaved,
        HasLoadedDriveSample = HasLoadedDriveSample,
        PortSamples = PortSamples.ConvertAll(p => new StationPowerPortSample
            { Key = p.Key, NetworkId = p.NetworkId, Contribution = p.Contribution,
              HasLoadedDriveSample = p.HasLoadedDriveSample })
    };
}

[ProtoContract]
public sealed class StationPowerPortSample
{
    [ProtoMember(1)] public string Key { get; set; } = string.Empty;
    [ProtoMember(2)] public long NetworkId { get; set; }
    [ProtoMember(3)] public double Contribution { get; set; }
    [ProtoMember(4)] public bool HasLoadedDriveSample { get; set; }
}
