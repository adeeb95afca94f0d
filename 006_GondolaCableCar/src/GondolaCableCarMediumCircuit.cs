/*
 * Carries the medium circuit between server and clients, keeps a client-side copy of it, and plans
 * the removal of part of a loop. The server sends whole topology saves and batches of motion
 * snapshots over one channel; the client cache takes in both. It accepts a save only if the save's
 * generation is newer and the save validates, and a motion state only if its revision matches and
 * its sequence moves forward. A removal plan is built from a stopped, valid circuit and fixes the
 * structures, cables, cabins and refund involved. `AfterConfirmedReturns` then checks that only
 * the planned cabin returns happened before it produces the record that remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace GondolaCableCar;

/// <summary>
/// Motion snapshot for one circuit. The ProtoMember numbers are its wire identity, so renumbering
/// them breaks the exchange between peers.
/// </summary>
[ProtoBuf.ProtoContract]
public sealed class MediumCircuitMotion
{
    [ProtoBuf.ProtoMember(1)] public string CircuitId { get; set; } = "";
    [ProtoBuf.ProtoMember(2)] public long Revision { get; set; }
    [ProtoBuf.ProtoMember(3)] public long Generation { get; set; }
    [ProtoBuf.ProtoMember(4)] public long Sequence { get; set; }
    [ProtoBuf.ProtoMember(5)] public double Progress { get; set; }
    [ProtoBuf.ProtoMember(6)] public double Speed { get; set; }
    [ProtoBuf.ProtoMember(7)] public int Direction { get; set; }
    [ProtoBuf.ProtoMember(8)] public bool MotionPaused { get; set; }
    [ProtoBuf.ProtoMember(9)] public double SwayAngle { get; set; }
    [ProtoBuf.ProtoMember(10)] public double SwayVelocity { get; set; }
    [ProtoBuf.ProtoMember(11)] public double SwayAtHours { get; set; }

    /// <summary>
    /// Sequence must be positive, so a state captured from a record whose MotionSequence is still 0
    /// is never valid. NaN and infinity are rejected in every double field.
    /// </summary>
    internal bool Valid => !string.IsNullOrWhiteSpace(CircuitId) &&
        Revision >= 0 && Generation >= 0 && Sequence > 0 && Direction is >= -1 and <= 1 &&
        double.IsFinite(Progress) && double.IsFinite(Speed) && double.IsFinite(SwayAngle) &&
        double.IsFinite(SwayVelocity) && double.IsFinite(SwayAtHours);

    /// <summary>
    /// A shallow clone is enough here because every member is a value type or an immutable string.
    /// </summary>
    internal MediumCircuitMotion Copy() => (MediumCircuitMotion)MemberwiseClone();

    /// <summary>
    /// Copies only the motion fields onto the record. CircuitId and Revision are not checked here,
    /// so callers must match them before calling.
    /// </summary>
    internal void Apply(MediumCircuitRecord circuit)
    {
        circuit.Progress = Progress;
        circuit.Speed = Speed;
        circuit.Direction = Direction;
        circuit.MotionPaused = MotionPaused;
        circuit.SwayAngle = SwayAngle;
        circuit.SwayVelocity = SwayVelocity;
        circuit.SwayAtHours = SwayAtHours;
        circuit.MotionSequence = Sequence;
    }

    /// <summary>
    /// The generation comes from the caller, and every other field is read from the record as it is
    /// now.
    /// </summary>
    internal static MediumCircuitMotion Capture(MediumCircuitRecord circuit, long generation) => new()
    {
        CircuitId = circuit.CircuitId,
        Revision = circuit.Revision,
        Generation = generation,
        Sequence = circuit.MotionSequence,
        Progress = circuit.Progress,
        Speed = circuit.Speed,
        Direction = circuit.Direction,
        MotionPaused = circuit.MotionPaused,
        SwayAngle = circuit.SwayAngle,
        SwayVelocity = circuit.SwayVelocity,
        SwayAtHours = circuit.SwayAtHours
    };
}

[ProtoBuf.ProtoContract]
public sealed class MediumCircuitMotionBatch
{
    /// <summary>
    /// The server skips empty lists when broadcasting.
    /// </summary>
    [ProtoBuf.ProtoMember(1)] public List<MediumCircuitMotion> States { get; set; } = [];
}

[ProtoBuf.ProtoContract]
public sealed class MediumCircuitTopologyMessage
{
    [ProtoBuf.ProtoMember(1)] public MediumCircuitWorldSave World { get; set; } = new();
}

[ProtoBuf.ProtoContract]
internal sealed class MediumCablePreviewMessage
{
    [ProtoBuf.ProtoMember(1)] public SmallCablePreviewMessage Preview { get; set; } = new();
}

/// <summary>Shared authority/presentation exchange for the medium circuit only.</summary>
internal sealed class MediumCircuitNetwork
{
    /// <summary>
    /// Server and client register the same three message types in the same order on this channel
    /// name.
    /// </summary>
    private const string Channel = "gondolacablecar-medium-loop";
    /// <summary>
    /// Stays null on a client or before RegisterServer, so every send below quietly does nothing in
    /// that case.
    /// </summary>
    private IServerNetworkChannel? server;

    internal event Action<MediumCircuitWorldSave>? Received;
    internal event Action<SmallCablePreviewMessage>? PreviewReceived;
    internal event Action<MediumCircuitMotionBatch>? MotionReceived;

    internal void RegisterServer(ICoreServerAPI api) =>
        server = api.Network.RegisterChannel(Channel)
            .RegisterMessageType<MediumCircuitTopologyMessage>()
            .RegisterMessageType<MediumCablePreviewMessage>()
            .RegisterMessageType<MediumCircuitMotionBatch>();

    /// <summary>
    /// Each handler only forwards to an event. For topology messages the event receives the
    /// unwrapped World.
    /// </summary>
    internal void RegisterClient(ICoreClientAPI api) =>
        api.Network.RegisterChannel(Channel)
            .RegisterMessageType<MediumCircuitTopologyMessage>()
            .RegisterMessageType<MediumCablePreviewMessage>()
            .RegisterMessageType<MediumCircuitMotionBatch>()
            .SetMessageHandler<MediumCircuitTopologyMessage>(message => Received?.Invoke(message.World))
            .SetMessageHandler<MediumCablePreviewMessage>(message => PreviewReceived?.Invoke(message.Preview))
            .SetMessageHandler<MediumCircuitMotionBatch>(message => MotionReceived?.Invoke(message));

    internal void BroadcastMotion(MediumCircuitMotionBatch batch)
    {
        if (batch.States.Count > 0) server?.BroadcastPacket(batch);
    }

    internal void SendPreview(IServerPlayer player, SmallCablePreviewMessage preview) =>
        server?.SendPacket(new MediumCablePreviewMessage { Preview = preview }, player);

    internal void Send(IServerPlayer player, MediumCircuitWorldSave world) =>
        server?.SendPacket(new MediumCircuitTopologyMessage { World = world }, player);

    internal void Broadcast(MediumCircuitWorldSave world) =>
        server?.BroadcastPacket(new MediumCircuitTopologyMessage { World = world });
}

/// <summary>Immutable presentation replica.</summary>
internal sealed class ClientMediumCircuitCache : IDisposable
{
    private readonly MediumCircuitNetwork network;
    private readonly MediumCircuitPathCache visualPaths;
    /// <summary>
    /// Last accepted motion state per circuit id. It is kept so that a topology replacement can
    /// apply it again, or drop it.
    /// </summary>
    private readonly Dictionary<string, MediumCircuitMotion> motion =
        new(StringComparer.Ordinal);
    private Dictionary<string, MediumCircuitRecord> circuits =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each structure id to the id of the circuit that owns it. It is rebuilt with every
    /// accepted save.
    /// </summary>
    private Dictionary<string, string> owners =
        new(StringComparer.Ordinal);

    internal IReadOnlyDictionary<string, MediumCircuitRecord> Circuits => circuits;
    /// <summary>
    /// Starts at -1 so that a first save with generation 0 passes the strictly-newer check in
    /// Apply.
    /// </summary>
    internal long Generation { get; private set; } = -1;
    internal event Action? Changed;

    internal ClientMediumCircuitCache(
        MediumCircuitNetwork network,
        GondolaCableCarConfig? config = null)
    {
        this.network = network;
        visualPaths = new MediumCircuitPathCache(config ?? new());
        network.Received += Receive;
        network.MotionReceived += ReceiveMotion;
    }

    /// <summary>
    /// Presentation-only direction derived from this client's replicated cable.
    /// Authority motion still uses the saved directed graph.
    /// </summary>
    internal int VisualDirection(MediumCircuitRecord circuit)
    {
        // Falls back to direction 1 when no path can be resolved for the circuit.
        if (!visualPaths.TryGet(circuit, out var path, out _)) return 1;
        return path.RightHandDirection;
    }

    internal SmallCircuitPath? VisualPath(MediumCircuitRecord circuit) =>
        visualPaths.TryGet(circuit, out var path, out _) ? path : null;
    private void ReceiveMotion(MediumCircuitMotionBatch batch) => ApplyMotion(batch);

    /// <summary>
    /// Applies already-authoritative motion to its current immutable topology replica.
    /// Authority motion and confirmed-save retransmission share this revision boundary.
    /// </summary>
    internal bool ApplyMotion(MediumCircuitMotionBatch? batch)
    {
        // Returns true only if at least one state was applied.
        if (batch?.States == null) return false;
        var changed = false;
        foreach (var state in batch.States)
        {
            // A state is skipped if it is invalid, comes from an older generation than the cache,
            // names an unknown circuit, has a different revision, or does not go past the record's
            // MotionSequence. For example, a record at sequence 5 ignores sequence 5 and accepts
            // 6.
            if (state == null || !state.Valid || state.Generation < Generation ||
                !circuits.TryGetValue(state.CircuitId, out var current) ||
                current.Revision != state.Revision || state.Sequence <= current.MotionSequence) continue;
            // Also compares the state with the last one accepted, so a replay is still rejected
            // after a new save has reset the record's sequence.
            if (motion.TryGetValue(state.CircuitId, out var previous) &&
                (state.Sequence <= previous.Sequence || state.Generation < previous.Generation))
                continue;
            // A copy is stored so that later changes to the incoming batch object cannot change
            // the cached state.
            motion[state.CircuitId] = state.Copy();
            // Changes the replica record in place, so readers of Circuits see the new progress
            // without any Changed event.
            state.Apply(current);
            changed = true;
        }
        return changed;
    }

    private void Receive(MediumCircuitWorldSave world) => Apply(world);

    internal MediumCircuitRecord? FindStructure(string id) =>
        owners.TryGetValue(id, out var owner) ? circuits.GetValueOrDefault(owner) : null;

    /// <summary>
    /// Applies only a coherent newer authority generation.  The cache retains its
    /// immutable graph until validation succeeds, so a malformed or empty message
    /// cannot blank the level owner's presentation state.
    /// </summary>
    internal bool Apply(MediumCircuitWorldSave world)
    {
        // An equal generation is rejected as well, so a resent save of the current generation is
        // ignored.
        if (world == null || world.SaveGeneration <= Generation ||
            !MediumCircuitStore.Validate(world, out _)) return false;

        // The serializer round trip makes a deep copy, so the cache never shares objects with the
        // caller's world.
        var clone = SerializerUtil.Deserialize<MediumCircuitWorldSave>(
            SerializerUtil.Serialize(world));
        // ToDictionary, and Add below, throw on duplicate circuit or structure ids.
        var nextCircuits = clone.Circuits.ToDictionary(
            circuit => circuit.CircuitId,
            StringComparer.Ordinal);
        var nextOwners = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var circuit in clone.Circuits)
            foreach (var structure in circuit.Structures)
                nextOwners.Add(structure.Id, circuit.CircuitId);

        // Confirmed ordinary-save distribution may advance a state between motion
        // frames.  Keep both messages on one replica and prune only impossible
        // revisions instead of clearing every valid vehicle offset.
        foreach (var circuitId in motion.Keys.ToArray())
        {
            // Drops the kept motion if its circuit is gone or its revision changed. Otherwise it
            // is applied again only if it is at least as new as the save and goes past the saved
            // sequence. For example, a save at generation 7 with sequence 10 takes back stored
            // motion at generation 7, sequence 12, but not motion at generation 6.
            var state = motion[circuitId];
            if (!nextCircuits.TryGetValue(circuitId, out var next) ||
                next.Revision != state.Revision) motion.Remove(circuitId);
            else if (state.Generation >= clone.SaveGeneration &&
                state.Sequence > next.MotionSequence) state.Apply(next);
        }

        // Runs before `circuits` is replaced, so the old keys are still there to compare against
        // the new set.
        foreach (var oldCircuitId in circuits.Keys)
            if (!nextCircuits.ContainsKey(oldCircuitId)) visualPaths.Remove(oldCircuitId);

        circuits = nextCircuits;
        owners = nextOwners;
        Generation = world.SaveGeneration;
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Unsubscribes from the network and resets Generation to -1, so a later cache can accept
    /// generation 0 again. Setting Changed to null drops every subscriber.
    /// </summary>
    public void Dispose()
    {
        network.Received -= Receive;
        network.MotionReceived -= ReceiveMotion;
        visualPaths.Clear();
        motion.Clear();
        circuits.Clear();
        owners.Clear();
        Generation = -1;
        Changed = null;
    }
}

/// <summary>Pure, saved source of truth for exclusive loop removal.</summary>
internal sealed class MediumCircuitRemovalPlan
{
    /// <summary>
    /// Deep copy taken at construction. AfterConfirmedReturns checks later state against it.
    /// </summary>
    private readonly MediumCircuitRecord source;
    private readonly HashSet<string> structures, cables;
    private readonly HashSet<long> cabins;
    private readonly Dictionary<string, MediumLoopCabinRecord> positions;
    /// <summary>
    /// Each of these returns a new copy, so callers cannot change the plan through them.
    /// </summary>
    internal IReadOnlySet<string> RemovedStructures => structures.ToHashSet(StringComparer.Ordinal);
    internal IReadOnlySet<string> RemovedCables => cables.ToHashSet(StringComparer.Ordinal);
    internal IReadOnlySet<long> ReturnedCabins => cabins.ToHashSet();
    internal int RefundedSpools { get; }

    internal MediumCircuitRemovalPlan(
        MediumCircuitRecord current,
        string? structureId,
        string? cableId,
        GondolaCableCarConfig config,
        bool useSavedPositions = false)
    {
        // Needs exactly one of structureId or cableId, a stopped circuit, and a circuit that
        // validates on its own.
        if ((structureId == null) == (cableId == null) ||
            !GondolaLiftingRules.Stationary(current.Speed) ||
            !MediumCircuitStore.Validate(new() { Circuits = { current } }, out _))
            throw new InvalidOperationException("Removal needs one existing target and a stationary valid owner.");
        source = Copy(current);
        structures = new(StringComparer.Ordinal);
        cables = new(StringComparer.Ordinal);
        cabins = [];
        positions = new(StringComparer.Ordinal);
        if (structureId != null)
        {
            if (!source.Structures.Any(s => s.Id == structureId))
                throw new InvalidOperationException("Removal structure is missing.");
            // The chosen structure, plus every structure whose StationId names it, is removed
            // along with each cable that touches any of them.
            structures.Add(structureId);
            foreach (var structure in source.Structures.Where(s => s.StationId == structureId))
                structures.Add(structure.Id);
            foreach (var cable in source.Cables.Where(c => structures.Contains(c.StructureA) || structures.Contains(c.StructureB)))
                cables.Add(cable.Id);
        }
        else
        {
            var cable = source.Cables.SingleOrDefault(c => c.Id == cableId);
            // The same error is used for an unknown cable id and for a built-in cable.
            if (cable == null || cable.BuiltIn) throw new InvalidOperationException("Built-in station cables cannot be removed independently.");
            cables.Add(cable.Id);
        }
        // Only cables that are not built in give back their PaidSpools. The checked addition
        // throws on overflow instead of wrapping.
        RefundedSpools = source.Cables.Where(c => cables.Contains(c.Id) && !c.BuiltIn)
            .Aggregate(0, (sum, c) => checked(sum + c.PaidSpools));
        var sections = MediumCircuitSectionGeometry.Sections(source);
        SmallCircuitPath? savedPath = null;
        // If the path cannot be built, or saved positions were asked for, savedPath stays null and
        // each cabin keeps its stored segment position.
        if (!useSavedPositions) MediumCircuitTopology.TryBuild(source, out savedPath, out _, config);
        foreach (var saved in source.Cabins)
        {
            var cabin = SerializerUtil.Deserialize<MediumLoopCabinRecord>(SerializerUtil.Serialize(saved));
            if (cabin.EntityId <= 0)
                throw new InvalidOperationException("A cabin awaiting native identity cannot be removed.");
            // The resolved path survives a damaged/in-transition section; the
            // encoded projection supplies the exact cabin root without trusting
            // the weakened supporting entities as the bookkeeping owner.
            if (savedPath != null)
            {
                var position = SmallCircuitRules.Wrap(source.Progress + cabin.Offset, savedPath.Length);
                var ordered = savedPath.At(position);
                cabin.SegmentId = ordered.Segment.Id;
                // On a reversed segment the distance is measured from the other end. For a segment
                // of length 20 starting at 40, position 45 gives 15 when reversed and 5 when not.
                cabin.SegmentDistance = ordered.Reversed
                    ? ordered.Segment.Length - (position - ordered.Start)
                    : position - ordered.Start;
                cabin.StoppedYaw = MediumCabinBinding.Pose(savedPath, position).Yaw;
            }
            // Allows 0.0001 past the segment length for rounding. A cabin without a yaw or a known
            // section stops the whole plan.
            if (!sections.TryGetValue(cabin.SegmentId, out var segment) ||
                cabin.SegmentDistance < 0 || cabin.SegmentDistance > segment.Length + 0.0001 ||
                cabin.StoppedYaw == null)
                throw new InvalidOperationException("Cabin position is unresolved; retain structure and cargo.");
            // Every cabin gets a fixed position, including cabins that are kept, so FrozenSource
            // and AfterConfirmedReturns can look each one up.
            positions.Add(cabin.CabinId, cabin);
            // A cabin is returned only if its section touches a removed structure or is a removed
            // cable's "cable:"-prefixed section.
            if (!structures.Contains(segment.A.StructureId) &&
                !structures.Contains(segment.B.StructureId) &&
                !cables.Any(id => segment.Id == "cable:" + id)) continue;
            cabins.Add(cabin.EntityId);
        }
    }

    /// <summary>Immutable source with each retained cabin at the fixed removal position used by every ensemble member.</summary>
    internal MediumCircuitRecord FrozenSource()
    {
        // Works on a copy, so the stored source is never changed. Every source cabin has an entry
        // in positions.
        var result = Copy(source);
        foreach (var cabin in result.Cabins)
        {
            var position = positions[cabin.CabinId];
            cabin.SegmentId = position.SegmentId;
            cabin.SegmentDistance = position.SegmentDistance;
            cabin.StoppedYaw = position.StoppedYaw;
        }
        return result;
    }

    internal MediumCircuitRecord AfterConfirmedReturns(MediumCircuitRecord current)
    {
        if (!MediumCircuitStore.Validate(new() { Circuits = { current } }, out _))
            throw new InvalidOperationException("Removal owner state is invalid.");
        // Puts the planned values back into a copy of the current state. The byte comparison below
        // then proves that nothing else changed, apart from revision, cabins, motion, flags and
        // power.
        var expected = Copy(current);
        expected.Revision = source.Revision;
        expected.Cabins = source.Cabins;
        expected.Speed = source.Speed;
        expected.Direction = source.Direction;
        expected.NeedsRedistribution = source.NeedsRedistribution;
        expected.MotionPaused = source.MotionPaused;
        foreach (var structure in expected.Structures)
        {
            var old = source.Structures.SingleOrDefault(s => s.Id == structure.Id);
            if (old == null) continue;
            structure.Power = old.Power;
            structure.ControlPower = old.ControlPower;
        }
        // The revision must have grown by exactly one per returned cabin; for example, source
        // revision 4 with 2 returns gives 6. Each cabin left must match a source cabin byte for
        // byte and must not be one of the returned ones.
        if (SerializerUtil.Serialize(expected).SequenceEqual(SerializerUtil.Serialize(source)) == false ||
            current.Revision != checked(source.Revision + cabins.Count) ||
            current.Cabins.Count != source.Cabins.Count - cabins.Count ||
            current.Cabins.Any(c => cabins.Contains(c.EntityId) || !source.Cabins.Any(
                old => old.EntityId == c.EntityId &&
                SerializerUtil.Serialize(old).SequenceEqual(SerializerUtil.Serialize(c)))))
            throw new InvalidOperationException("Removal source changed or cabin returns are not complete.");
        var result = Copy(current);
        // One more increment for the removal itself, on top of the per-return increments.
        result.Revision++;
        result.Structures.RemoveAll(s => structures.Contains(s.Id));
        result.Cables.RemoveAll(c => cables.Contains(c.Id));
        foreach (var s in result.Structures)
            if (structures.Contains(s.PlannedPreviousStructureId)) s.PlannedPreviousStructureId = "";
        // Every cabin left is a source cabin, so each has a fixed position from the constructor.
        foreach (var cabin in result.Cabins)
        {
            var position = positions[cabin.CabinId];
            cabin.SegmentId = position.SegmentId;
            cabin.SegmentDistance = position.SegmentDistance;
            cabin.StoppedYaw = position.StoppedYaw;
        }
        // The circuit is left stopped and paused. Redistribution is flagged only when cabins
        // remain.
        result.Direction = 0; result.Speed = 0; result.MotionPaused = true;
        result.NeedsRedistribution = result.Cabins.Count > 0;
        return result;
    }

    /// <summary>
    /// Deep copy through a serializer round trip, so the plan never shares objects with the records
    /// passed to it.
    /// </summary>
    private static MediumCircuitRecord Copy(MediumCircuitRecord record) =>
        SerializerUtil.Deserialize<MediumCircuitRecord>(SerializerUtil.Serialize(record));
}
