/*
 * Keeps the server's authoritative set of small gondola circuits in memory, reads it from the save
 * game under one key and writes it back there, and maps each structure id to the circuit that owns
 * it. Every change is optimistic: the caller passes the revisions it expects, the whole resulting
 * circuit set is validated, and the candidates are copied through a serializer round-trip. Only
 * then are they swapped into both dictionaries, after which local listeners and clients are
 * notified. Writes succeed only after a successful load triggered by SaveGameLoaded; if loading
 * fails, the store stays unwritable and never overwrites the stored bytes. Static helpers build
 * circuit records from finished construction sites, lay out a stationary fleet's cabins along a
 * path, and test whether a planned span fits the span, grade and curve limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace GondolaCableCar;

internal sealed class SmallCircuitStore : IDisposable
{
    /// <summary>
    /// Save-game key holding the whole circuit set; it is also returned alongside the bytes by
    /// CaptureTransportOwnerSave.
    /// </summary>
    internal const string SaveKey = "gondolacablecar:small-circuits";
    private readonly ICoreServerAPI api;
    private readonly GondolaNetwork network;
    private readonly Dictionary<string, SmallCircuitRecord> circuits = new(StringComparer.Ordinal);
    /// <summary>
    /// Reverse index from structure id to owning circuit id. Index and Unindex run on every add and
    /// removal so it stays in step with circuits, and Validate rejects a structure id appearing
    /// twice across circuits.
    /// </summary>
    private readonly Dictionary<string, string> structureOwners = new(StringComparer.Ordinal);
    private bool loaded;
    /// <summary>
    /// Written into every save and bumped by CaptureOwnerSave; the checked add throws rather than
    /// wrapping past long.MaxValue.
    /// </summary>
    private long saveGeneration;
    /// <summary>
    /// True once data existed at load or has been written; lets Save skip writing an empty set for
    /// a world that never stored any.
    /// </summary>
    private bool hadSavedData;
    private bool disposed;
    /// <summary>
    /// Limits Warn to one log line per load; Load resets it.
    /// </summary>
    private bool warned;
    /// <summary>
    /// False before the first successful Load, after a failed Load, and after Dispose; every
    /// mutating entry point checks it.
    /// </summary>
    internal bool Writable => loaded && !disposed;
    internal IEnumerable<SmallCircuitRecord> Records => circuits.Values;
    internal event Action<string>? Changed;

    internal SmallCircuitStore(ICoreServerAPI api, GondolaNetwork network)
    {
        this.api = api;
        this.network = network;
        // Dispose unsubscribes these same three handlers.
        api.Event.SaveGameLoaded += Load;
        api.Event.GameWorldSave += Save;
        api.Event.PlayerNowPlaying += SendSnapshot;
    }
    /// <summary>
    /// A joining player gets the full circuit list, but only when the store loaded.
    /// </summary>
    private void SendSnapshot(IServerPlayer player) { if (Writable) network.SendSmallSnapshot(player, circuits.Values); }
    /// <summary>
    /// Listeners run before the client broadcast, each in its own try block. A throwing listener
    /// therefore cannot stop synchronization, and the commit already made stays in place either
    /// way.
    /// </summary>
    private void Publish(SmallCircuitRecord? replacement, IEnumerable<string>? removed = null)
    {
        try
        {
            if (removed != null)
                foreach (string id in removed)
                    Changed?.Invoke(id);
            if (replacement != null)
                Changed?.Invoke(replacement.CircuitId);
        }
        catch (Exception exception)
        {
            Warn("Small circuit runtime could not be notified of committed topology", exception);
        }
        try { network.BroadcastSmallTopology(replacement, removed); }
        catch (Exception exception) { Warn("Small circuit topology could not be synchronized", exception); }
    }
    internal SmallCircuitRecord? Find(string id) => circuits.GetValueOrDefault(id);
    /// <summary>
    /// The expected revision is one below the replacement's, so the stored record must be exactly
    /// one revision behind it. For example, stored 7 with replacement 8 commits, but stored 7 with
    /// replacement 9 is refused and throws. A null replacement means nothing needs committing.
    /// </summary>
    internal void ApplyConfirmedReturn(VirtualTransportCheckpoint receipt)
    {
        if (!Writable) throw new InvalidOperationException("Circuit store is not ready for return cleanup.");
        SmallCircuitRecord? replacement = VirtualTransportReturnReconciliation.PrepareSmall(receipt, circuits.Values);
        if (replacement is not null && !TryCommit(replacement, replacement.Revision - 1L))
            throw new InvalidOperationException("Returned cabin cleanup could not be committed.");
    }
    internal SmallCircuitRecord? FindStructure(string structureId) =>
        structureOwners.TryGetValue(structureId, out string? ownerId) ? Find(ownerId) : null;
    private void Unindex(SmallCircuitRecord record)
    {
        foreach (SmallStructureRecord station in record.Structures) structureOwners.Remove(station.Id);
    }
    private void Index(SmallCircuitRecord record)
    {
        foreach (SmallStructureRecord station in record.Structures) structureOwners[station.Id] = record.CircuitId;
    }
    internal bool TryReplace(IReadOnlyDictionary<string, long> expected, SmallCircuitRecord replacement) =>
        TryReplaceMany(expected, new List<SmallCircuitRecord> { replacement });
    /// <summary>
    /// Atomically replaces every circuit named in expected with the given replacements; expected
    /// ids that no replacement reuses are removed. The first replacement must be one of the
    /// expected ids.
    /// </summary>
    internal bool TryReplaceMany(IReadOnlyDictionary<string, long> expected, List<SmallCircuitRecord> replacements)
    {
        if (!Writable || expected.Count == 0 || replacements.Count == 0 ||
            !expected.ContainsKey(replacements[0].CircuitId)) return false;
        // A missing circuit yields a null revision, which never equals the expected value, so
        // every expected id must currently exist at exactly that revision.
        foreach (KeyValuePair<string, long> item in expected)
            if (Find(item.Key)?.Revision != item.Value) return false;
        foreach (SmallCircuitRecord replacement in replacements)
            if (expected.TryGetValue(replacement.CircuitId, out long oldRevision) && replacement.Revision <= oldRevision) return false;
        // Validating the whole future set rejects duplicate circuit, structure, cabin or entity
        // ids across circuits before anything is changed.
        if (!Validate(new SmallCircuitWorldSave
            {
                Circuits = circuits.Values.Where(c => !expected.ContainsKey(c.CircuitId)).Concat(replacements).ToList()
            }, out _)) return false;
        // The serializer round-trip yields detached copies, so the caller's objects never become
        // stored state.
        List<SmallCircuitRecord> copies = SerializerUtil.Deserialize<SmallCircuitWorldSave>(SerializerUtil.Serialize(new SmallCircuitWorldSave { Circuits = replacements })).Circuits;
        // Runs before the old circuits are unindexed, so FindStructure still resolves each
        // structure's current owner.
        foreach (SmallCircuitRecord candidate in copies) PreserveMeasuredPower(candidate, FindStructure);
        foreach (string id in expected.Keys)
        {
            Unindex(circuits[id]);
            circuits.Remove(id);
        }
        foreach (SmallCircuitRecord replacement in copies)
        {
            circuits.Add(replacement.CircuitId, replacement);
            Index(replacement);
        }
        // Expected ids with no replacement count as removals; e.g. expected {A, B} replaced by [A]
        // reports B as removed.
        string[] removedIds = expected.Keys.Where(id => copies.All(c => c.CircuitId != id)).ToArray();
        try
        {
            foreach (string id in removedIds)
                Changed?.Invoke(id);
            foreach (SmallCircuitRecord replacement in copies)
                Changed?.Invoke(replacement.CircuitId);
        }
        catch (Exception exception)
        {
            Warn("Small circuit runtime could not be notified of committed topology", exception);
        }
        try { network.BroadcastSmallTopologyBatch(copies, removedIds); }
        catch (Exception exception) { Warn("Small circuit topology could not be synchronized", exception); }
        return true;
    }
    /// <summary>
    /// An expectedRevision of -1 means the circuit must not exist yet; the replacement's revision
    /// must be strictly greater.
    /// </summary>
    internal bool TryCommit(SmallCircuitRecord replacement, long expectedRevision)
    {
        if (!Writable || string.IsNullOrWhiteSpace(replacement.CircuitId)) return false;
        SmallCircuitRecord? current = Find(replacement.CircuitId);
        if ((current?.Revision ?? -1L) != expectedRevision || replacement.Revision <= expectedRevision) return false;
        if (!Validate(new SmallCircuitWorldSave { Circuits = circuits.Values.Where(c => c.CircuitId != replacement.CircuitId).Append(replacement).ToList() }, out _)) return false;
        SmallCircuitRecord candidate = SerializerUtil.Deserialize<SmallCircuitRecord>(SerializerUtil.Serialize(replacement));
        PreserveMeasuredPower(candidate, FindStructure);
        // Unindexing the old record first means structures dropped from the circuit stop resolving
        // to it.
        if (current != null) Unindex(current);
        circuits[replacement.CircuitId] = candidate;
        Index(candidate);
        Publish(candidate);
        return true;
    }
    internal bool TryRemove(string id, long expectedRevision)
    {
        // Removal requires the expected revision and a circuit with no cabins.
        if (!Writable || Find(id) is not { } current || current.Revision != expectedRevision || current.Cabins.Count != 0) return false;
        Unindex(current);
        circuits.Remove(id);
        Publish(null, new[] { id });
        return true;
    }
    /// <summary>
    /// For each candidate structure that the lookup finds already stored, the stored power and
    /// control power overwrite the candidate's values. Roller wear and construction data are copied
    /// only when the stored structure has them. All copies are deep, so candidate and stored record
    /// share no objects.
    /// </summary>
    internal static void PreserveMeasuredPower(SmallCircuitRecord candidate, Func<string, SmallCircuitRecord?> owner)
    {
        foreach (SmallStructureRecord station in candidate.Structures)
            if (owner(station.Id)?.Structures.FirstOrDefault(s => s.Id == station.Id) is { } old)
            {
                station.Power = old.Power.DeepClone();
                station.ControlPower = old.ControlPower.ToDictionary(p => p.Key, p => p.Value.DeepClone());
                if (old.RollerWear is { } oldWear) station.RollerWear = oldWear.DeepClone();
                if (old.Construction != null) station.Construction = Serializer.DeepClone(old.Construction);
            }
    }

    /// <summary>
    /// State is cleared up front; a missing save starts an empty, writable set. A negative
    /// generation or a failed validation throws into the catch, leaving loaded false so Save and
    /// every write are refused until the next load.
    /// </summary>
    private void Load()
    {
        loaded = false;
        warned = false;
        circuits.Clear();
        structureOwners.Clear();
        try
        {
            byte[]? data = api.WorldManager.SaveGame.GetData(SaveKey);
            hadSavedData = data != null;
            SmallCircuitWorldSave save = data == null ? new() : SerializerUtil.Deserialize<SmallCircuitWorldSave>(data);
            saveGeneration = save.SaveGeneration;
            if (saveGeneration < 0L) throw new InvalidOperationException("Invalid small circuit save generation.");
            if (!Validate(save, out string reason)) throw new InvalidOperationException(reason);
            foreach (SmallCircuitRecord circuit in save.Circuits)
            {
                circuits.Add(circuit.CircuitId, circuit);
                Index(circuit);
            }
            loaded = true;
        }
        catch (Exception exception)
        {
            Warn("Small circuit data was not loaded; its original save remains untouched", exception);
        }
    }

    private void Save()
    {
        // Nothing is written before a successful load, or when nothing was ever saved and there is
        // nothing to save.
        if (!Writable || (!hadSavedData && circuits.Count == 0)) return;
        try { CaptureOwnerSave(); }
        catch (Exception exception) { Warn("Small circuit save failed; no replacement data was written", exception); }
    }

    private void Warn(string message, Exception exception)
    {
        // Only the first failure since the last Load is logged; later ones are silent.
        if (warned) return;
        warned = true;
        api.Logger.Error("[GondolaCableCar] {0}: {1}", message, exception.Message);
    }

    /// <summary>
    /// The generation field is advanced when the save object is built, so it moves forward even if
    /// validation then throws.
    /// </summary>
    private byte[] CaptureOwnerSave()
    {
        SmallCircuitWorldSave save = new()
        {
            SaveGeneration = saveGeneration = checked(saveGeneration + 1L),
            Circuits = circuits.Values.ToList()
        };
        if (!Validate(save, out string reason)) throw new InvalidOperationException(reason);
        byte[] payload = SerializerUtil.Serialize(save);
        api.WorldManager.SaveGame.StoreData(SaveKey, payload);
        hadSavedData = true;
        return payload;
    }

    /// <summary>
    /// Writes the save immediately and hands back the key with the exact bytes stored.
    /// </summary>
    internal NativeTransportOwnerSave CaptureTransportOwnerSave()
    {
        if (!Writable) throw new InvalidOperationException("Small circuit store is not loaded.");
        return new NativeTransportOwnerSave(SaveKey, CaptureOwnerSave());
    }

    /// <summary>
    /// Checks schema 1 and per-record rules. Circuit, structure and cabin ids must be unique across
    /// all circuits, while cable ids only need to be unique within a circuit. Heading must be 0 to
    /// 7, Direction -1 to 1, and ControlPower may hold at most four entries. Sag must be
    /// non-negative, and built-in cables must have zero paid spools. An EntityId of 0 may repeat;
    /// only positive entity ids must be unique.
    /// </summary>
    internal static bool Validate(SmallCircuitWorldSave save, out string reason)
    {
        reason = "Unsupported or invalid small circuit save.";
        if (save is null || save.Schema != 1 || save.Circuits is null) return false;
        HashSet<string> circuitIds = new(StringComparer.Ordinal), structureIds = new(StringComparer.Ordinal), cabinIds = new(StringComparer.Ordinal);
        HashSet<long> entityIds = new();
        foreach (SmallCircuitRecord circuit in save.Circuits)
        {
            if (circuit is null || string.IsNullOrWhiteSpace(circuit.CircuitId)
                || !circuitIds.Add(circuit.CircuitId) || circuit.Revision < 0
                || circuit.NextAdditionSequence < 0
                || !double.IsFinite(circuit.Progress) || !double.IsFinite(circuit.Speed)
                || circuit.Direction is < -1 or > 1
                || circuit.Structures is null || circuit.Cables is null || circuit.Cabins is null) return false;
            foreach (SmallStructureRecord station in circuit.Structures)
            {
                if (station is null || string.IsNullOrWhiteSpace(station.Id)
                    || !structureIds.Add(station.Id) || !Enum.IsDefined(typeof(SmallStructureKind), station.Kind)
                    || station.Heading is < 0 or > 7 || station.Power is null || station.ControlPower is null
                    || station.ControlPower.Count > 4
                    || station.ControlPower.Values.Any(p => p == null)) return false;
            }
            HashSet<string> cableIds = new(StringComparer.Ordinal);
            foreach (SmallCableRecord cable in circuit.Cables)
            {
                if (cable is null || string.IsNullOrWhiteSpace(cable.Id)
                    || !cableIds.Add(cable.Id) || !double.IsFinite(cable.Sag)
                    || cable.Sag < 0 || cable.PaidSpools < 0
                    || (cable.BuiltIn && cable.PaidSpools != 0)) return false;
            }
            foreach (SmallCabinRecord cabin in circuit.Cabins)
            {
                if (cabin is null || string.IsNullOrWhiteSpace(cabin.CabinId)
                    || !cabinIds.Add(cabin.CabinId) || cabin.EntityId < 0
                    || (cabin.EntityId > 0 && !entityIds.Add(cabin.EntityId))
                    || !double.IsFinite(cabin.Offset) || !double.IsFinite(cabin.SegmentDistance)
                    || cabin.AdditionSequence < 0
                    || (cabin.StoppedYaw is { } y && !float.IsFinite(y))) return false;
            }
        }
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Save runs before disposed is set because Save requires Writable; a second call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        Save();
        disposed = true;
        api.Event.SaveGameLoaded -= Load;
        api.Event.GameWorldSave -= Save;
        api.Event.PlayerNowPlaying -= SendSnapshot;
        circuits.Clear();
        structureOwners.Clear();
        Changed = null;
    }
    /// <summary>
    /// Finds the owning circuit by the site's own id, falling back to its station id or, without
    /// one, its planned previous id. The method refuses while that route is locked. When the
    /// structure is newly added it is committed against the owner's revision, or against -1 for a
    /// new circuit. The save is written immediately either way, and the result is true only if the
    /// stored structure matches the site.
    /// </summary>
    internal bool TryRegisterFinishedConstruction(ConstructionSiteState site, RollerWearState wear, out SmallCircuitRecord? result)
    {
        result = null;
        if (!Writable) return false;
        SmallCircuitRecord? owner = FindStructure(site.SiteId) ??
            FindStructure(string.IsNullOrEmpty(site.StationId) ? site.PlannedPreviousId : site.StationId);
        if (owner != null && (VirtualTransportInteractionLocks.IsRouteLocked(api.World, true, owner.CircuitId) ||
            GondolaCableCarModSystem.For(api)?.SmallPlacement?.IsLocked(owner.CircuitId) == true))
            return false;
        if (!SmallConstructionRegistration.TryPrepare(site, wear, owner, out SmallCircuitRecord? candidate, out bool added)) return false;
        if (added && !TryCommit(candidate!, owner?.Revision ?? -1L)) return false;
        CaptureOwnerSave();
        result = FindStructure(site.SiteId);
        return result != null && SmallConstructionRegistration.Owns(result.Structures.FirstOrDefault(s => s.Id == site.SiteId), site);
    }
}

internal static class SmallConstructionRegistration
{
    /// <summary>
    /// True only when the record equals the geometry derived from the site in every placement field
    /// and carries the same site id and completion operation id.
    /// </summary>
    internal static bool Owns(SmallStructureRecord? record, ConstructionSiteState site)
    {
        if (record is null || ConstructionUtilities.IsUtility(site.ProfileCode) ||
            !CompletedConstructionData.Valid(site) || !ConstructionProfiles.All[site.ProfileCode].Small ||
            string.IsNullOrEmpty(site.CompletionOperationId)) return false;
        SmallStructureRecord expected = ConstructionSiteGeometry.SmallRecord(site);
        return record.Id == expected.Id && record.X == expected.X && record.Y == expected.Y && record.Z == expected.Z &&
            record.Dimension == expected.Dimension && record.Heading == expected.Heading &&
            record.Kind == expected.Kind && record.CeilingMounted == expected.CeilingMounted &&
            record.StationId == expected.StationId && record.StationSide == expected.StationSide &&
            record.Construction?.SiteId == site.SiteId && record.Construction.CompletionOperationId == site.CompletionOperationId;
    }

    /// <summary>
    /// Rejects refunded, utility, invalid, non-small, not-yet-built sites and sites without a
    /// completion operation.
    /// </summary>
    internal static bool TryPrepare(ConstructionSiteState site, RollerWearState wear, SmallCircuitRecord? current,
        out SmallCircuitRecord? candidate, out bool added)
    {
        candidate = null;
        added = false;
        if (site.Refund != null || ConstructionUtilities.IsUtility(site.ProfileCode) ||
            !CompletedConstructionData.Valid(site) || !ConstructionProfiles.All[site.ProfileCode].Small ||
            site.Phase < ConstructionCompletionPhase.Built || string.IsNullOrEmpty(site.CompletionOperationId)) return false;
        SmallStructureRecord? already = current?.Structures.FirstOrDefault(s => s.Id == site.SiteId);
        // Already registered: returns an unchanged copy with added false, so repeating
        // registration is harmless.
        if (already != null)
        {
            if (!Owns(already, site)) return false;
            candidate = Serializer.DeepClone(current!);
            return true;
        }
        SmallStructureRecord record = ConstructionSiteGeometry.SmallRecord(site);
        // An Entry or Turnaround attached to a station needs that station in the same circuit,
        // with matching ceiling mounting and dimension, and a free side.
        if (!string.IsNullOrEmpty(record.StationId))
        {
            if (record.Kind is not (SmallStructureKind.Entry or SmallStructureKind.Turnaround))
                return false;
            SmallStructureRecord? station = current?.Structures.FirstOrDefault(s =>
                s.Id == record.StationId && s.Kind == SmallStructureKind.Station);
            if (station is null || station.CeilingMounted != record.CeilingMounted
                || station.Dimension != record.Dimension
                || current!.Structures.Any(s => s.StationId == record.StationId
                    && s.StationSide == record.StationSide))
                return false;
            SmallStructureRecord snapped = Serializer.DeepClone(record);
            SmallStructurePlacement.SnapToStation(snapped, station);
            // Snapping must leave position, heading and side unchanged, i.e. the site must already
            // sit exactly where the station would place it.
            if (snapped.X != record.X || snapped.Y != record.Y || snapped.Z != record.Z
                || snapped.Heading != record.Heading || snapped.StationSide != record.StationSide)
                return false;
        }
        else if (record.Kind is SmallStructureKind.Entry or SmallStructureKind.Turnaround)
        {
            return false;
        }
        // A first structure starts a new circuit with id "<siteId>:route" and revision 0 (-1 + 1);
        // otherwise the current circuit is deep-copied and bumped by one.
        candidate = current is null ? new SmallCircuitRecord { CircuitId = site.SiteId + ":route", OwnerUid = site.OwnerUid } : Serializer.DeepClone(current);
        candidate.Revision = checked((current?.Revision ?? -1L) + 1L);
        record.Construction = Serializer.DeepClone(site);
        record.RollerWear = wear.DeepClone();
        candidate.Structures.Add(record);
        if (!string.IsNullOrEmpty(record.StationId))
            SmallStructurePlacement.AddBuiltInCables(candidate, record);
        // Only this circuit is validated here; clashes with other circuits are caught when
        // TryCommit validates the full set.
        if (!SmallCircuitStore.Validate(new SmallCircuitWorldSave { Circuits = { candidate } }, out _))
        {
            candidate = null;
            return false;
        }
        added = true;
        return true;
    }
}

internal static class SmallDormantFleetLayout
{
    /// <summary>
    /// Requires direction ±1, speed within 1e-4 of zero, no excess cabins, exactly one offset per
    /// cabin, and unique positive entity ids. Every offset must be finite and within [0, path
    /// length); otherwise the method throws.
    /// </summary>
    internal static SmallCircuitRecord Prepare(SmallCircuitRecord source, SmallCircuitPath path,
        SmallFleetLayout layout, int direction)
    {
        if (Math.Abs(direction) != 1 || !double.IsFinite(source.Speed) || Math.Abs(source.Speed) > 1e-4 ||
            !double.IsFinite(source.Progress) || layout.ExcessCabinIds.Count > 0 ||
            source.Cabins.Count != layout.Offsets.Count || source.Cabins.Select(c => c.CabinId)
                .Distinct(StringComparer.Ordinal).Count() != source.Cabins.Count ||
            source.Cabins.Select(c => c.EntityId).Distinct().Count() != source.Cabins.Count ||
            source.Cabins.Any(c => c.EntityId <= 0 ||
                !layout.Offsets.TryGetValue(c.CabinId, out double offset) || !double.IsFinite(offset) ||
                offset < 0 || offset >= path.Length))
            throw new InvalidOperationException("Dormant fleet layout does not match the stationary fleet.");
        // Returns a detached copy one revision ahead, stopped and facing the requested direction;
        // the source is left untouched.
        SmallCircuitRecord candidate = SerializerUtil.Deserialize<SmallCircuitRecord>(SerializerUtil.Serialize(source));
        candidate.Revision = checked(source.Revision + 1L);
        candidate.Speed = 0.0;
        candidate.Direction = direction;
        candidate.LastNonNeutralDirection = direction;
        candidate.NeedsRedistribution = false;
        foreach (SmallCabinRecord cabin in candidate.Cabins)
        {
            cabin.Offset = layout.Offsets[cabin.CabinId];
            double cumulative = SmallCircuitRules.Wrap(candidate.Progress + cabin.Offset, path.Length);
            SmallOrderedSegment located = path.At(cumulative);
            cabin.SegmentId = located.Segment.Id;
            // Distance is measured from the segment's own start. For example, with segment length
            // 30, located start 50 and cumulative 60, a forward segment gives 10 and a reversed
            // one gives 30 - 10 = 20.
            cabin.SegmentDistance = located.Reversed
                ? located.Segment.Length - (cumulative - located.Start)
                : cumulative - located.Start;
        }
        return candidate;
    }
}

internal static class SmallPlanningRules
{
    /// <summary>
    /// Returns true without checks when there is no circuit or previous structure, when the target
    /// is neither Straight nor Turnaround, or when the previous structure is a Station. Otherwise
    /// each port pair is tried, and the first pair passing every test makes the plan valid.
    /// </summary>
    internal static bool Valid(SmallCircuitRecord? circuit, SmallStructureRecord? previous,
        SmallStructureRecord target, GondolaCableCarConfig config)
    {
        if (circuit is null || previous is null || target.Kind is not (SmallStructureKind.Straight or SmallStructureKind.Turnaround) ||
            previous.Kind == SmallStructureKind.Station) return true;
        if (previous.Dimension != target.Dimension) return false;
        foreach (string origin in SmallStructureGeometry.Ports(previous.Kind))
        foreach (string destination in SmallStructureGeometry.Ports(target.Kind))
        {
            SmallPortId port = new(previous.Id, origin);
            SmallCableRecord[] connections = circuit.Cables.Where(c => SmallCircuitConnections.Touches(c, port)).ToArray();
            // A port already carrying two cables is full.
            if (connections.Length >= 2) continue;
            Vec3d planningStart = SmallStructureGeometry.Port(previous, origin);
            Vec3d routeEnd = SmallStructureGeometry.Port(target, destination);
            Vec3d outgoing = routeEnd - planningStart;
            double horizontal = Math.Sqrt(outgoing.X * outgoing.X + outgoing.Z * outgoing.Z);
            // Span limits apply to horizontal distance, and rise may be at most horizontal times
            // MaxGrade; e.g. 20 blocks with a grade of 0.5 allows at most 10 blocks up or down.
            if (horizontal < config.MinSpanBlocks || horizontal > config.MaxSpanBlocks ||
                Math.Abs(outgoing.Y) > horizontal * config.MaxGrade ||
                !Aligned(previous, outgoing, config.MaxCurveDegrees) ||
                !Aligned(target, outgoing, config.MaxCurveDegrees)) continue;
            bool reverseUsable = true;
            foreach (SmallCableRecord existing in connections)
            {
                SmallPortId other = SmallCircuitConnections.Other(existing, port);
                SmallStructureRecord? neighbor = circuit.Structures.FirstOrDefault(s => s.Id == other.StructureId);
                // planningStart minus the neighbor's port is the direction arriving at this port,
                // so this bounds the turn from the existing cable into the new span, with a 1e-6
                // tolerance.
                if (neighbor is null || CableGeometry.HorizontalTurnDegrees(planningStart -
                    SmallStructureGeometry.Port(neighbor, other.Code), outgoing) > config.MaxCurveDegrees + 1e-6)
                { reverseUsable = false; break; }
            }
            if (!reverseUsable)
                continue;
            // A port with a usable existing cable needs no further check.
            if (connections.Length != 0)
                return true;
            // For an unconnected port, if a previous structure is planned, at least one of its
            // ports must lead into the new span within the curve limit.
            SmallStructureRecord? planned = circuit.Structures.FirstOrDefault(s => s.Id == previous.PlannedPreviousStructureId);
            if (planned != null && !SmallStructureGeometry.Ports(planned.Kind).Any(incomingPort =>
                    CableGeometry.HorizontalTurnDegrees(planningStart - SmallStructureGeometry.Port(planned, incomingPort), outgoing) <= config.MaxCurveDegrees + 1e-6))
                continue;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Headings step by 45°; heading 2 gives yaw π/2 and forward (-1, 0, 0). Either the forward or
    /// the backward direction may match, and turnarounds always pass.
    /// </summary>
    private static bool Aligned(SmallStructureRecord s, Vec3d direction, double max)
    {
        if (s.Kind == SmallStructureKind.Turnaround) return true;
        double yaw = s.Heading * Math.PI / 4.0;
        Vec3d forward = new(-Math.Sin(yaw), 0, Math.Cos(yaw));
        return Math.Min(CableGeometry.HorizontalTurnDegrees(forward, direction), CableGeometry.HorizontalTurnDegrees(forward * -1f, direction)) <= max + 1e-6;
    }
}
