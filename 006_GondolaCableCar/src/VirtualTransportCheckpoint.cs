/*
 * Defines the single durable handover checkpoint, which pairs a one-transport ledger with exactly
 * one gondola route record. It also defines the world adapter contract and the fleet layout a
 * small circuit gets back on return. Encode and Decode both run Validate, so no checkpoint is
 * written or accepted unless its schema, world, commit id, ledger entry and route owner agree.
 * Validate also cross-checks any return intent against the route record it names. The fleet layout
 * is built by Prepare from the current circuit, rechecked by ValidateSource, and written onto the
 * resulting circuit by Apply.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace GondolaCableCar;

/// <summary>One complete durable checkpoint with its route.</summary>
[ProtoContract]
internal sealed class VirtualTransportCheckpoint
{
    /// <summary>
    /// Validate accepts only schema 1; any other value makes both Encode and Decode throw.
    /// </summary>
    [ProtoMember(1)] public int Schema { get; set; } = 1;
    [ProtoMember(2)] public string WorldId { get; set; } = "";
    /// <summary>
    /// Each new instance draws a fresh GUID in the 32-hex-digit "N" form, so every checkpoint built
    /// by Make carries its own commit id; Validate requires this exact format.
    /// </summary>
    [ProtoMember(3)] public string CommitId { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Serialized VirtualTransportLedgerSave bytes; Validate requires them to hold exactly one
    /// transport entry.
    /// </summary>
    [ProtoMember(4)] public byte[] Ledger { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// The four route fields are mutually exclusive: Validate throws unless exactly one is set, and
    /// that one is the owner the ledger entry is checked against.
    /// </summary>
    [ProtoMember(5)] public RouteRecord? LargeRoute { get; set; }
    [ProtoMember(6)] public SmallCircuitRecord? SmallCircuit { get; set; }
    [ProtoMember(7)] public MediumCircuitRecord? MediumCircuit { get; set; }
    [ProtoMember(8)] public LargeSingleRouteRecord? HouseRoute { get; set; }
    internal byte[] Encode()
    {
        // Validating first means invalid state never produces bytes; the size ceiling below
        // matches Decode's, so anything Encode returns can be read back.
        Validate();
        var data = SerializerUtil.Serialize(this);
        if (data.Length > 71303168)
            throw new InvalidDataException("Transport checkpoint exceeds its read safety limit.");
        return data;
    }
    internal static VirtualTransportCheckpoint Decode(byte[] data, string worldId)
    {
        // Size bounds are checked before deserializing, so empty or oversized input never reaches
        // the protobuf reader.
        if (data == null || data.Length == 0 || data.Length > 71303168)
            throw new InvalidDataException("Invalid transport checkpoint size.");
        var checkpoint = SerializerUtil.Deserialize<VirtualTransportCheckpoint>(data);
        checkpoint.Validate();
        // Checked after Validate, so even a well-formed checkpoint is refused when it belongs to a
        // different world.
        if (checkpoint.WorldId != worldId) throw new InvalidDataException("Transport checkpoint belongs to another world.");
        return checkpoint;
    }
    private void Validate()
    {
        if (Schema != 1 || string.IsNullOrWhiteSpace(WorldId) ||
            !Guid.TryParseExact(CommitId, "N", out _) ||
            (LargeRoute != null ? 1 : 0) + (SmallCircuit != null ? 1 : 0) +
            (MediumCircuit != null ? 1 : 0) + (HouseRoute != null ? 1 : 0) != 1)
            throw new InvalidDataException("Invalid transport checkpoint context.");
        // Load is called so the ledger's own parsing runs; the raw save on the next line gives
        // direct access to the entry's Phase, Returns, EntityIds and Snapshot.
        var ledger = VirtualTransportLedger.Load(Ledger);
        var save = SerializerUtil.Deserialize<VirtualTransportLedgerSave>(Ledger);
        if (ledger.Count != 1) throw new InvalidDataException("A handover checkpoint must contain exactly one transport.");
        var entry = save.Entries[0];
        // A Retired entry must keep its Returns batch, because return recovery reads it again to
        // complete delivery.
        if (entry.Phase == VirtualTransportPhase.Retired &&
            entry.Returns == null) throw new InvalidDataException("Retirement requires a confirmed return transaction.");
        // The entry's first entity id is treated as the cabin, and every route record below is
        // matched against it.
        var cabin = entry.EntityIds[0];
        if (HouseRoute != null)
        {
            if (!LargeSingleTopology.ValidRecord(HouseRoute) ||
                !HouseRoute.Cabin.Exists ||
                HouseRoute.Cabin.EntityId != cabin)
                throw new InvalidDataException("Large house checkpoint has no matching Large route owner.");
            if (entry.Returns != null)
            {
                // House returns must carry an intent, because the intent's route id, revision and
                // cabin identity are compared with the house owner.
                var intent = entry.Returns.Intent ?? throw new InvalidDataException(
                    "Large house return has no exact cleanup identity.");
                intent.Validate(cabin);
                // CabinId is compared with the house cabin identity formatted "N", the same form
                // ReturnDormant writes into the intent.
                if (!intent.House || intent.RouteId != HouseRoute.Id ||
                    intent.SourceRevision != HouseRoute.Revision ||
                    intent.CabinId != HouseRoute.CabinIdentity.ToString("N"))
                    throw new InvalidDataException(
                        "Large house return and original owner disagree.");
            }
            // Only non-retired entries still hold a cabin snapshot worth checking; it is decoded
            // and matched against the house route's transport identity.
            if (entry.Phase != VirtualTransportPhase.Retired)
            {
                var snapshot = VirtualCabinSnapshotCodec.Decode(entry.Snapshot);
                LargeSingleTransportIdentity.Validate(snapshot, HouseRoute);
            }
        }
        else
        {
            // For the other route kinds an intent is optional; when present it must name exactly
            // the owner that is set.
            var intent = entry.Returns?.Intent;
            if (intent != null)
            {
                intent.Validate(cabin);
                // With SmallCircuit set, the intent must have Small true, Medium false, RouteId
                // equal to CircuitId and SourceRevision equal to Revision, and the circuit cabin
                // with the cabin's entity id must have intent.CabinId. The ?? chains reach
                // LargeRoute only when neither circuit is set, which the exactly-one rule leaves
                // as the owner.
                if (intent.House || intent.Small != (SmallCircuit != null) ||
                    intent.Medium != (MediumCircuit != null) ||
                    intent.RouteId != (SmallCircuit?.CircuitId ??
                    MediumCircuit?.CircuitId ?? LargeRoute!.RouteId) ||
                    intent.SourceRevision != (SmallCircuit?.Revision ??
                    MediumCircuit?.Revision ?? LargeRoute!.Revision) ||
                    (intent.Small && SmallCircuit!.Cabins.SingleOrDefault(
                        c => c.EntityId == cabin)?.CabinId != intent.CabinId) ||
                    (intent.Medium && MediumCircuit!.Cabins.SingleOrDefault(
                        c => c.EntityId == cabin)?.CabinId != intent.CabinId))
                    throw new InvalidDataException(
                        "Return intent and original route checkpoint disagree.");
                // A fleet layout is checked against the small circuit, with the returning cabin as
                // the removed member.
                intent.FleetLayout?.ValidateSource(SmallCircuit!, cabin);
            }
            // Per-owner checks: a Large route needs an id, a non-negative revision and a finite
            // cabin matching the entity. A Medium circuit must pass the store validator. Otherwise
            // the Small circuit needs an id, a non-negative revision, non-null cabins (tested
            // before counting via short-circuit), exactly one matching cabin and finite progress,
            // speed, offsets and segment distances.
            if (LargeRoute != null)
            {
                if (string.IsNullOrWhiteSpace(LargeRoute.RouteId) ||
                    LargeRoute.Revision < 0 || LargeRoute.Cabin == null ||
                    !LargeRoute.Cabin.Exists ||
                    LargeRoute.Cabin.EntityId != cabin ||
                    !double.IsFinite(LargeRoute.Cabin.DistanceAlongRoute) ||
                    !double.IsFinite(LargeRoute.Cabin.Speed))
                    throw new InvalidDataException("Large route does not match its native cabin checkpoint.");
            }
            else if (MediumCircuit != null)
            {
                // The medium record is wrapped in a one-circuit world save so the store's own
                // validator can judge it; it must also contain the cabin exactly once.
                if (!MediumCircuitStore.Validate(
                        new MediumCircuitWorldSave { Circuits = { MediumCircuit } },
                        out _) || MediumCircuit.Cabins.Count(c => c.EntityId == cabin) != 1)
                    throw new InvalidDataException("Medium circuit does not match its native cabin checkpoint.");
                // A medium return without an intent marked Medium is rejected.
                if (entry.Returns != null &&
                    entry.Returns.Intent?.Medium != true)
                    throw new InvalidDataException("Medium return requires its explicit cleanup identity.");
            }
            else if (string.IsNullOrWhiteSpace(SmallCircuit!.CircuitId) ||
                SmallCircuit.Revision < 0 || SmallCircuit.Cabins == null ||
                SmallCircuit.Cabins.Count(c => c.EntityId == cabin) != 1 ||
                !double.IsFinite(SmallCircuit.Progress) ||
                !double.IsFinite(SmallCircuit.Speed) ||
                SmallCircuit.Cabins.Any(c =>
                    !double.IsFinite(c.Offset) || !double.IsFinite(c.SegmentDistance)))
                throw new InvalidDataException("Small circuit does not match its native cabin checkpoint.");
        }
    }
}

/// <summary>Handover operations for a frozen native gameplay entity.</summary>
internal interface IVirtualTransportHandoverWorld
{
    /// <summary>
    /// The coordinator freezes before every capture or ledger change and pairs this with Thaw once
    /// a handover or return settles.
    /// </summary>
    void Freeze();
    /// <summary>
    /// Returns the live cabin snapshot; its TransportId must match the coordinator's expected and
    /// current transport.
    /// </summary>
    VirtualCabinSnapshot Capture();
    /// <summary>
    /// Called only after the detaching checkpoint is durable, and again when recovering an
    /// interrupted detach.
    /// </summary>
    void Remove(VirtualCabinSnapshot snapshot);
    /// <summary>
    /// Throwing NativeTransportOccupiedException defers the restore to a later retry; any other
    /// exception triggers a rollback.
    /// </summary>
    void Restore(VirtualCabinSnapshot snapshot, VirtualTransportCheckpoint context);
    /// <summary>
    /// Polled on each retry until it reports the restored state as saved; only then is the restore
    /// finished in the ledger.
    /// </summary>
    bool RestoredNativeDataIsSaved(VirtualCabinSnapshot snapshot);
    /// <summary>
    /// Undoes a failed or interrupted restore before the ledger cancels or recovers it.
    /// </summary>
    void RemoveFailedRestore(VirtualCabinSnapshot snapshot);
    void Thaw();
    /// <summary>
    /// Defaults to doing nothing; Dispose calls it during shutdown.
    /// </summary>
    public void ReleaseForShutdown()
    {
    }
}

/// <summary>Persisted fleet layout applied to the surviving cabins on return.</summary>
[ProtoContract]
internal sealed class VirtualTransportFleetReturnLayout
{
    /// <summary>
    /// Identity and placement for one surviving cabin.
    /// </summary>
    [ProtoContract]
    internal sealed class Target
    {
        [ProtoMember(1)] public string CabinId { get; set; } = "";
        [ProtoMember(2)] public long EntityId { get; set; }
        [ProtoMember(3)] public double Offset { get; set; }
        [ProtoMember(4)] public string SegmentId { get; set; } = "";
        [ProtoMember(5)] public double SegmentDistance { get; set; }
        internal Target Copy() => new()
        {
            CabinId = CabinId, EntityId = EntityId, Offset = Offset,
            SegmentId = SegmentId, SegmentDistance = SegmentDistance
        };
        /// <summary>
        /// Exact equality, including the doubles, so only identical copies compare equal.
        /// </summary>
        internal bool SameAs(Target other) => CabinId == other.CabinId &&
            EntityId == other.EntityId && Offset == other.Offset &&
            SegmentId == other.SegmentId && SegmentDistance == other.SegmentDistance;
    }
    /// <summary>
    /// Target order matters for SameAs, which compares the lists pairwise.
    /// </summary>
    [ProtoMember(1)] public List<Target> Targets { get; set; } = new();
    /// <summary>
    /// -1, 0 or 1; Apply leaves the circuit's direction unchanged when this is 0.
    /// </summary>
    [ProtoMember(2)] public int ResumeDirection { get; set; }
    internal VirtualTransportFleetReturnLayout Copy() => new()
    {
        Targets = Targets.Select(t => t.Copy()).ToList(),
        ResumeDirection = ResumeDirection
    };
    /// <summary>
    /// Equal only when both lists have the same length and match position by position.
    /// </summary>
    internal bool SameAs(VirtualTransportFleetReturnLayout other) =>
        ResumeDirection == other.ResumeDirection &&
        Targets.Count == other.Targets.Count &&
        Targets.Zip(other.Targets).All(p => p.First.SameAs(p.Second));
    internal void Validate()
    {
        // Bounds: direction in -1..1, at most 4096 targets, positive unique entity ids, non-blank
        // cabin ids up to 256 characters and unique ordinally, non-blank segment ids up to 1024
        // characters, and finite non-negative offsets and segment distances.
        if (ResumeDirection is < -1 or > 1 || Targets == null ||
            Targets.Count > 4096 || Targets.Any(t => t == null ||
            t.EntityId <= 0 || string.IsNullOrWhiteSpace(t.CabinId) ||
            t.CabinId.Length > 256 || string.IsNullOrWhiteSpace(t.SegmentId) ||
            t.SegmentId.Length > 1024 || !double.IsFinite(t.Offset) ||
            t.Offset < 0 || !double.IsFinite(t.SegmentDistance) ||
            t.SegmentDistance < 0) ||
            Targets.Select(t => t.EntityId).Distinct().Count() != Targets.Count ||
            Targets.Select(t => t.CabinId).Distinct(StringComparer.Ordinal).Count() != Targets.Count)
            throw new InvalidDataException("Invalid returned fleet layout.");
    }
    /// <summary>
    /// The removed cabin must appear exactly once in the source, and the targets must cover every
    /// other cabin with the same identities.
    /// </summary>
    internal void ValidateSource(SmallCircuitRecord source, long removed)
    {
        Validate();
        var survivors = source.Cabins.Where(c => c.EntityId != removed).ToArray();
        if (source.Cabins.Count(c => c.EntityId == removed) != 1 ||
            !Matches(survivors))
            throw new InvalidDataException("Return layout must preserve every surviving cabin identity.");
    }
    /// <summary>
    /// True only when counts match, survivor entity ids are unique, and each survivor's entity id
    /// maps to its own cabin id; ToDictionary throws ArgumentException if Targets repeats an entity
    /// id.
    /// </summary>
    internal bool Matches(IEnumerable<SmallCabinRecord> survivors)
    {
        var values = survivors.ToArray();
        var identities = Targets.ToDictionary(t => t.EntityId, t => t.CabinId);
        return values.Length == Targets.Count &&
            values.Select(c => c.EntityId).Distinct().Count() == values.Length &&
            values.All(c => identities.TryGetValue(c.EntityId, out var id) && id == c.CabinId);
    }
    /// <summary>
    /// Builds one target per surviving cabin by placing each cabin at the circuit progress plus its
    /// layout offset.
    /// </summary>
    internal static VirtualTransportFleetReturnLayout Prepare(
        SmallCircuitRecord source, long removed, SmallCircuitPath path, SmallFleetLayout layout)
    {
        var prepared = new VirtualTransportFleetReturnLayout();
        foreach (var cabin in source.Cabins.Where(c => c.EntityId != removed))
        {
            var offset = layout.Offsets[cabin.CabinId];
            // The sum is wrapped to the path length by SmallCircuitRules.Wrap before locating the
            // segment.
            var progress = SmallCircuitRules.Wrap(source.Progress + offset, path.Length);
            var segment = path.At(progress);
            // Distance is measured from the segment's start, or from its far end when the segment
            // runs reversed. For a 30-long segment starting at 40 with progress 50, that gives 10
            // forward or 20 reversed.
            prepared.Targets.Add(new Target
            {
                CabinId = cabin.CabinId,
                EntityId = cabin.EntityId,
                Offset = offset,
                SegmentId = segment.Segment.Id,
                SegmentDistance = segment.Reversed
                    ? segment.Segment.Length - (progress - segment.Start)
                    : progress - segment.Start
            });
        }
        // The prepared layout is checked against its source before being handed out.
        prepared.ValidateSource(source, removed);
        return prepared;
    }
    internal void Apply(SmallCircuitRecord result)
    {
        // Refuses to apply if the circuit's cabin set differs from the targets, so no cabin is
        // left unplaced.
        if (!Matches(result.Cabins))
            throw new InvalidDataException("Fleet identities changed before layout application.");
        var byId = Targets.ToDictionary(t => t.EntityId);
        foreach (var cabin in result.Cabins)
        {
            var target = byId[cabin.EntityId];
            cabin.Offset = target.Offset;
            cabin.SegmentId = target.SegmentId;
            cabin.SegmentDistance = target.SegmentDistance;
        }
        // Positions were set explicitly above, so the circuit must not redistribute them.
        result.NeedsRedistribution = false;
        if (ResumeDirection != 0)
        {
            result.Direction = ResumeDirection;
            result.LastNonNeutralDirection = ResumeDirection;
        }
    }
}
