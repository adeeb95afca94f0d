/*
 * Records, checks and replays the removal of a stopped Medium loop, guards the corridor of one
 * standalone support, and moves such a support from the shuttle store into a loop.
 * MediumRemovalCheckpoint is a protobuf receipt: Encode validates before serializing, and Decode
 * checks size, validates, then binds the receipt to its key and world.
 * MediumSingleCorridorProtection builds node, station and ground-column sets once in its
 * constructor and answers per-position queries from them. MediumSingleSupportAdoption checks
 * whether a node may be adopted and converts it. Its Prepare returns new copies of both stores
 * with the support moved and their generations raised.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
namespace GondolaCableCar;
/// <summary>
/// The ProtoMember numbers identify fields in stored bytes, so changing them would stop existing
/// receipts from decoding.
/// </summary>
[ProtoContract]
internal sealed class MediumRemovalCheckpoint
{
    internal const string Prefix = "gondolacablecar:medium-removal-";
    [ProtoMember(1)] public int Schema { get; set; } = 1;
    [ProtoMember(2)] public string WorldId { get; set; } = "";
    [ProtoMember(3)] public string OperationId { get; set; } = "";
    [ProtoMember(4)] public MediumCircuitRecord Source { get; set; } = new();
    [ProtoMember(5)] public string StructureId { get; set; } = "";
    [ProtoMember(6)] public string CableId { get; set; } = "";
    [ProtoMember(7)] public int DropX { get; set; }
    [ProtoMember(8)] public int DropY { get; set; }
    [ProtoMember(9)] public int DropZ { get; set; }
    [ProtoMember(10)] public int Dimension { get; set; }
    [ProtoMember(11)] public bool Creative { get; set; }
    [ProtoMember(12)] public List<ConstructionSiteState> Utilities { get; set; } = new();
    [ProtoMember(13)] public List<ConstructionSiteState> LegacyReturns { get; set; } = new();
    /// <summary>
    /// Decode compares this key with the one the receipt was stored under, so a receipt copied to
    /// another operation's key is rejected.
    /// </summary>
    internal string Key => Prefix + OperationId;
    /// <summary>
    /// Empty StructureId or CableId becomes null here. The plan is rebuilt from the receipt's own
    /// fields each time, so Validate and callers work out the same removed structures.
    /// </summary>
    internal MediumCircuitRemovalPlan Plan()
        => new(Source, StructureId.Length == 0 ? null : StructureId,
            CableId.Length == 0 ? null : CableId,
            new GondolaCableCarConfig(), true);
    /// <summary>
    /// Validating first means a malformed receipt is never written.
    /// </summary>
    internal byte[] Encode() { Validate(); return SerializerUtil.Serialize(this); }
    internal static MediumRemovalCheckpoint Decode(string key, byte[] bytes, string world)
    {
        // Null, empty or oversized payloads (over 33,554,432 bytes) are rejected before
        // deserialization is tried.
        if (bytes == null || bytes.Length == 0 || bytes.Length > 32 * 1024 * 1024)
            throw new InvalidDataException("Invalid Medium removal receipt size.");
        MediumRemovalCheckpoint value = SerializerUtil.Deserialize<MediumRemovalCheckpoint>(bytes);
        value.Validate();
        // A well-formed receipt is still refused if it was saved for a different world or under
        // another operation key.
        if (value.Key != key || value.WorldId != world)
            throw new InvalidDataException("Medium removal receipt belongs to another world or operation.");
        return value;
    }
    private void Validate()
    {
        // The source must be a valid circuit with at least one structure, all in the receipt's
        // Dimension, and fully stopped. Null StructureId or CableId is rejected here before Plan
        // reads their Length.
        if (Schema != 1 || string.IsNullOrWhiteSpace(WorldId) ||
            !Guid.TryParseExact(OperationId, "N", out _) || Source == null ||
            !MediumCircuitStore.Validate(new() { Circuits = { Source } }, out _) ||
            Source.Structures.Count == 0 ||
            Source.Structures.Any(s => s.Dimension != Dimension) ||
            Source.Speed != 0.0 || Source.Direction != 0 || !Source.MotionPaused ||
            StructureId == null || CableId == null)
            throw new InvalidDataException("Invalid stationary Medium removal receipt.");
        // This runs only after the checks above, because Plan dereferences Source and both id
        // strings.
        var plan = Plan();
        // Each legacy return must be non-null, have a unique SiteId and match some structure that
        // the plan removes.
        if (LegacyReturns == null ||
            LegacyReturns.Any(s => s == null) ||
            LegacyReturns.Select(s => s.SiteId).Distinct().Count() != LegacyReturns.Count ||
            LegacyReturns.Any(s => !Source.Structures.Any(n =>
                plan.RemovedStructures.Contains(n.Id) && MediumLegacyReturn.Matches(n, s))))
            throw new InvalidDataException("Invalid adopted legacy return ownership.");
        // Every removed adopted structure without its own construction must have a ledger entry
        // whose SiteId equals its Id.
        if (Source.Structures.Any(s => plan.RemovedStructures.Contains(s.Id) &&
            s.AdoptedNode != null && s.Construction == null &&
            !LegacyReturns.Any(r => r.SiteId == s.Id)))
            throw new InvalidDataException("Missing adopted legacy return ledger.");
        // At most three utilities per source structure, so four structures allow twelve. Null
        // entries count as one SiteId key and are then rejected. Each site must be Intact or
        // Complete and owned by a removed structure.
        if (Utilities == null || Utilities.Count > Source.Structures.Count * 3 ||
            Utilities.Select(s => s?.SiteId).Distinct().Count() != Utilities.Count ||
            Utilities.Any(s => s == null || !ConstructionSiteRegistry.ValidSite(s) ||
                (s.Phase != ConstructionCompletionPhase.Intact && s.Phase != ConstructionCompletionPhase.Complete) ||
                !Source.Structures.Any(owner => plan.RemovedStructures.Contains(owner.Id) &&
                    MediumCeilingUtilities.Owns(owner, s))))
            throw new InvalidDataException("Invalid Medium utility removal ownership.");
    }
    /// <summary>
    /// Power and ControlPower are copied from the stored source into a serialized copy of current,
    /// so current itself is not changed. Only those two fields may differ for a match.
    /// </summary>
    internal bool MatchesSource(MediumCircuitRecord current)
    {
        MediumCircuitRecord now = SerializerUtil.Deserialize<MediumCircuitRecord>(SerializerUtil.Serialize(current));
        foreach (MediumLoopStructureRecord structure in now.Structures)
        {
            MediumLoopStructureRecord original = Source.Structures.FirstOrDefault(s => s.Id == structure.Id);
            if (original != null) { structure.Power = original.Power; structure.ControlPower = original.ControlPower; }
        }
        // Any other difference, including added or missing structures, changes the serialized
        // bytes and makes this false.
        return SerializerUtil.Serialize(now).SequenceEqual(SerializerUtil.Serialize(Source));
    }
}
internal sealed class MediumSingleCorridorProtection
{
    private readonly IWorldAccessor world;
    private readonly HashSet<string> nodes, stations;
    private readonly CorridorGroundColumns ground = new();
    internal MediumSingleCorridorProtection(IWorldAccessor world, IEnumerable<RouteNodeRecord> records)
    {
        this.world = world;
        // When NodeIds repeat, DistinctBy keeps only the first record.
        RouteNodeRecord[] all = records.DistinctBy(n => n.NodeId).ToArray();
        nodes = all.Select(n => n.NodeId).ToHashSet(StringComparer.Ordinal);
        stations = all.Where(n => n.Kind == GondolaNodeKind.Station).Select(n => n.NodeId).ToHashSet(StringComparer.Ordinal);
        foreach (RouteNodeRecord node in all)
            foreach (BlockPos p in LargeStructureCollision.GroundBearings(node)) ground.Add(p);
    }
    /// <summary>
    /// A structure part is resolved to its master block entity, so every block of a multi-block
    /// node counts as that node.
    /// </summary>
    internal bool Contains(BlockPos position)
    {
        BlockEntity? entity = world.BlockAccessor.GetBlockEntity(position);
        if (entity is BlockEntityStructurePart part)
            entity = world.BlockAccessor.GetBlockEntity(part.MasterPosition);
        if (entity is BlockEntityCableNode node && nodes.Contains(node.NodeId)) return true;
        if (CorridorAddonOwnership.Matches(world, position, stations)) return true;
        // Ground columns protect a position only when it has no block entity; a position holding
        // an unrelated block entity is not protected by them.
        return entity == null && ground.Contains(position);
    }
}
internal static class MediumSingleSupportAdoption
{
    internal static bool Ceiling(RouteNodeRecord node)
        => node.Kind == GondolaNodeKind.Tower && node.StructureStyle is GondolaStructureStyle.Ceiling or GondolaStructureStyle.Underground;
    internal static bool Eligible(RouteNodeRecord node)
    {
        // Plain towers are the styles from Surface through Diagonal in enum order.
        bool plain = node.Kind == GondolaNodeKind.Tower && node.StructureStyle is >= GondolaStructureStyle.Surface and <= GondolaStructureStyle.Diagonal;
        bool ceiling = Ceiling(node);
        double height = node.CableAnchorY - node.Y;
        // A node fails if it is attached to a station or port, has a non-finite yaw or anchor, or
        // has an anchor not above its base. The anchor must also be less than 128 above the base:
        // Y 64 with anchor 191.5 passes, anchor 192 fails.
        if (!(plain || ceiling) || !string.IsNullOrEmpty(node.AttachedStationNodeId) || node.StationPort != 0 ||
            !float.IsFinite(node.YawRadians) || !double.IsFinite(node.CableAnchorY) ||
            node.CableAnchorY <= node.Y || height >= 128.0) return false;
        // Without a construction the node qualifies. A construction must be complete, unrefunded
        // and sited exactly at the node. Heading/2 uses integer division, so headings 2 and 3 both
        // map to quarter turn 1.
        return node.Construction == null || (node.Construction.Phase == ConstructionCompletionPhase.Complete &&
            ConstructionSiteRegistry.ValidSite(node.Construction) && node.Construction.Refund == null &&
            node.Construction.SiteId == node.NodeId && node.Construction.X == node.X && node.Construction.Y == node.Y &&
            node.Construction.Z == node.Z && node.Construction.Dimension == node.Dimension &&
            node.Construction.ProfileCode == (ceiling ? "tower-ceiling" : "tower") &&
            node.Construction.Heading / 2 == GondolaUtil.CardinalQuarterTurns(node.YawRadians) &&
            node.Construction.MediumStyleValue == (int)node.StructureStyle);
    }
    internal static MediumLoopStructureRecord Convert(RouteNodeRecord node)
    {
        if (!Eligible(node)) throw new InvalidOperationException("Only a finished, unattached Medium support can be adopted.");
        // The adopted record owns a deep copy. Construction points at the copy's construction, not
        // at the caller's node.
        RouteNodeRecord cloned = node.DeepClone();
        // Heading counts eighths of a turn, and Diagonal subtracts one: yaw π/2 gives 2, and
        // Diagonal at yaw 0 gives -1. C# % keeps the sign, so -1 stays -1 and the next step turns
        // it into 7.
        int heading = (int)Math.Round(node.YawRadians / (Math.PI / 4.0)) - (node.StructureStyle == GondolaStructureStyle.Diagonal ? 1 : 0);
        heading %= 8;
        if (heading < 0) heading += 8;
        return new MediumLoopStructureRecord { Id = node.NodeId, Kind = Ceiling(node) ? MediumLoopStructureKind.PillarCeiling : MediumLoopStructureKind.Pillar,
            X = node.X, Y = node.Y, Z = node.Z, Dimension = node.Dimension, Heading = heading,
            AdoptedNode = cloned, Construction = cloned.Construction, RollerWear = cloned.RollerWear?.DeepClone() };
    }
    internal static bool Valid(MediumLoopStructureRecord record)
    {
        RouteNodeRecord node = record.AdoptedNode;
        if (node == null || !Eligible(node)) return false;
        // The record must equal a fresh conversion of its adopted node in id, kind, position,
        // dimension and heading, and carry no station binding.
        MediumLoopStructureRecord expected = Convert(node);
        return record.Id == expected.Id && record.Kind == expected.Kind && record.X == expected.X &&
            record.Y == expected.Y && record.Z == expected.Z && record.Dimension == expected.Dimension &&
            record.Heading == expected.Heading && string.IsNullOrEmpty(record.StationId) && record.StationSide == 0;
    }
    internal static (RouteWorldSave shuttle, MediumCircuitWorldSave loops) Prepare(
        RouteWorldSave shuttle, MediumCircuitWorldSave loops, string nodeId, string circuitId)
    {
        if (shuttle.Version != 1 || shuttle.SaveGeneration < 0 || !MediumCircuitStore.Validate(loops, out _))
            throw new InvalidOperationException("Invalid adoption source stores.");
        // The node must appear in exactly one route; zero or several routes both fail.
        RouteRecord[] candidates = shuttle.Routes.Where(r => r.Nodes.Any(n => n.NodeId == nodeId)).ToArray();
        if (candidates.Length != 1) throw new InvalidOperationException("Support ownership is ambiguous.");
        RouteRecord source = candidates[0];
        // Only a one-node route with no edges and no cabin may give up its support.
        if (source.Nodes.Count != 1 || source.Edges.Count != 0 || source.Cabin.Exists || source.Cabin.EntityId != 0)
            throw new InvalidOperationException("The support still belongs to a connected or occupied shuttle component.");
        if (loops.Circuits.SelectMany(c => c.Structures).Any(s => s.Id == nodeId))
            throw new InvalidOperationException("The support already belongs to a loop.");
        MediumCircuitRecord target = loops.Circuits.SingleOrDefault(c => c.CircuitId == circuitId) ??
            throw new InvalidOperationException("Target loop is unavailable.");
        RouteNodeRecord node = source.Nodes.Single();
        // An empty target loop is refused, as is a dimension mismatch.
        if (target.Structures.Count == 0 || target.Structures.Any(s => s.Dimension != node.Dimension))
            throw new InvalidOperationException("Support and loop must share a dimension.");
        MediumLoopStructureRecord converted = Convert(node);
        // Both stores are deep-cloned, so the inputs are untouched and a throw later leaves
        // nothing half-changed.
        RouteWorldSave rs = ProtoBuf.Serializer.DeepClone(shuttle);
        MediumCircuitWorldSave ms = ProtoBuf.Serializer.DeepClone(loops);
        rs.Routes.RemoveAll(r => r.RouteId == source.RouteId);
        // Checked arithmetic makes a generation or revision overflow throw instead of wrapping.
        rs.SaveGeneration = checked(shuttle.SaveGeneration + 1);
        MediumCircuitRecord circuit = ms.Circuits.Single(c => c.CircuitId == circuitId);
        circuit.Structures.Add(converted);
        circuit.Revision = checked(circuit.Revision + 1);
        ms.SaveGeneration = checked(loops.SaveGeneration + 1);
        // The whole resulting loop store is validated again before both copies are returned.
        if (!MediumCircuitStore.Validate(ms, out _)) throw new InvalidOperationException("Invalid adoption result.");
        return (rs, ms);
    }
}
