/*
 * Holds one finished large structure as a protobuf record: its position, heading, station link,
 * control records and a deep copy of the construction site it came from. Its geometry follows the
 * copied site's plan revision when that copy exists, and the stored revision otherwise.
 * TryFinished builds a record from a completed site and keeps it only if topology validation
 * accepts it. PathNode turns the record into a route node for cable routing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Server;

namespace GondolaCableCar {
[ProtoContract]
internal sealed class LargeSingleNode {
    [ProtoMember(1)] public string Id { get; set; } = string.Empty;
    [ProtoMember(2)] public LargeSingleStructureKind Kind { get; set; }
    [ProtoMember(3)] public int X { get; set; }
    [ProtoMember(4)] public int Y { get; set; }
    [ProtoMember(5)] public int Z { get; set; }
    [ProtoMember(6)] public int Dimension { get; set; }
    [ProtoMember(7)] public int Heading { get; set; }
    [ProtoMember(8)] public string StationId { get; set; } = string.Empty;
    [ProtoMember(9)] public int StationSide { get; set; }
    [ProtoMember(10)] public Dictionary<string, StationPowerCache> ControlPower { get; set; } = new(StringComparer.Ordinal);
    [ProtoMember(11)] public RollerWearState RollerWear { get; set; }
    [ProtoMember(12)] public ConstructionSiteState Construction { get; set; }
    [ProtoMember(13)] public List<LargeSingleControlRecord> Controls { get; set; } = new();
    [ProtoMember(14)] public int GateMask { get; set; } = 0;
    [ProtoMember(15)] public int StructureRevision { get; set; }
    /// <summary>
    /// Uses the site's PlanRevision when Construction is set, and falls back to StructureRevision
    /// when it is null.
    /// </summary>
    internal int GeometryRevision => Construction?.PlanRevision ?? StructureRevision;
    internal BlockPos Origin => new(X, Y, Z, Dimension);
    /// <summary>
    /// Centres the anchor on the block (+.5 on X and Z) and raises it by the design's cable height;
    /// for example, X=10, Y=64 with a cable height of 3 gives (10.5, 67, Z+.5).
    /// </summary>
    internal Vec3d Anchor => new(X + .5, Y + LargeSingleStructureDesign.For(Kind, GeometryRevision).CableHeight, Z + .5);
    /// <summary>
    /// Tower maps to Tower and Entry to Station; every other kind becomes Terminal.
    /// </summary>
    internal RouteNodeRecord PathNode() => new() {
        NodeId = Id, X = X, Y = Y, Z = Z, Dimension = Dimension,
        CableAnchorY = Anchor.Y, Kind = Kind == LargeSingleStructureKind.Tower ? GondolaNodeKind.Tower :
            (Kind == LargeSingleStructureKind.Entry ? GondolaNodeKind.Station : GondolaNodeKind.Terminal),
        AttachedStationNodeId = StationId, StationPort = StationSide
    };
    internal static bool TryFinished(ConstructionSiteState site, out LargeSingleNode? node) {
        node = null;
        // The site must map to a known kind, pass validation, be Complete, have no refund set and
        // carry a completion operation id.
        if (!LargeSingleConstructionAssembly.TryKind(site.ProfileCode, out LargeSingleStructureKind kind) ||
            !ConstructionSiteRegistry.ValidSite(site) || site.Phase != ConstructionCompletionPhase.Complete ||
            site.Refund != null || string.IsNullOrEmpty(site.CompletionOperationId))
            return false;
        var candidate = new LargeSingleNode {
            Id = site.SiteId, Kind = kind, X = site.X, Y = site.Y, Z = site.Z, Dimension = site.Dimension,
            Heading = site.Heading, StationId = site.StationId, StationSide = site.StationSide,
            RollerWear = ConstructionWear.Read(site), Construction = ProtoBuf.Serializer.DeepClone(site),
            StructureRevision = site.PlanRevision
        };
        // On rejection node stays null.
        if (!LargeSingleTopology.ValidNode(candidate)) return false;
        node = candidate;
        return true;
    }
}
}
