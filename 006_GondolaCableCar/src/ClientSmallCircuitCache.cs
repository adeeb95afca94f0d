/*
 * Keeps the client's copy of small cable circuits in step with server messages. A topology
 * message, either a full snapshot or a delta of removed ids plus records, is merged into a
 * proposed set. That set is validated as a whole and rebuilt as fresh objects by a
 * serialize/deserialize round trip. It then replaces the live state, the structure-to-circuit
 * index is rebuilt, cached paths and directions are dropped, and Changed fires. Motion batches are
 * checked in full first, then written into matching records in place, raising DirectionChanged for
 * each circuit whose direction changed. Attach must be called before any message arrives; Dispose
 * unhooks and empties everything.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace GondolaCableCar;

/// <summary>
/// When Snapshot is true, Circuits is the complete set and anything not listed is dropped; when
/// false, Removed and Circuits are applied on top of the current set.
/// </summary>
[ProtoContract]
public sealed class SmallCircuitTopologyMessage
{
    [ProtoMember(1)] public bool Snapshot { get; set; }
    [ProtoMember(2)] public List<string> Removed { get; set; } = new();
    [ProtoMember(3)] public List<SmallCircuitRecord> Circuits { get; set; } = new();
}

internal sealed class ClientSmallCircuitCache : IDisposable
{
    private readonly Dictionary<string, SmallCircuitRecord> circuits = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each structure id to the id of the circuit that contains it; rebuilt from scratch on
    /// every accepted topology change.
    /// </summary>
    private readonly Dictionary<string, string> owners = new(StringComparer.Ordinal);
    /// <summary>
    /// These two caches are keyed by circuit id and tagged with the record revision they were
    /// computed from, so a record at a newer revision misses the cache.
    /// </summary>
    private readonly Dictionary<string, (long Revision, int Direction)> visualDirections = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (long Revision, SmallCircuitPath Path)> visualPaths = new(StringComparer.Ordinal);
    /// <summary>
    /// Highest motion Sequence applied per circuit; a missing entry reads as 0, so the first
    /// accepted sequence must be at least 1.
    /// </summary>
    private readonly Dictionary<string, long> motionSequences = new(StringComparer.Ordinal);
    private GondolaNetwork? network;
    internal event Action? Changed;
    internal event Action<string>? DirectionChanged;
    internal IEnumerable<SmallCircuitRecord> Records => circuits.Values;
    internal IReadOnlyDictionary<string, SmallCircuitRecord> Circuits => circuits;
    internal SmallCircuitRecord? FindStructure(string id) => owners.TryGetValue(id, out string? circuitId) ? circuits.GetValueOrDefault(circuitId) : null;

    internal SmallCircuitPath VisualPath(SmallCircuitRecord circuit)
    {
        if (visualPaths.TryGetValue(circuit.CircuitId, out var cached) && cached.Revision == circuit.Revision) return cached.Path;
        // The TryBuild result is ignored: on failure path is null and that null is cached for this
        // revision, so VisualPath can return null.
        SmallCircuitTopology.TryBuild(circuit, out SmallCircuitPath path, out _);
        visualPaths[circuit.CircuitId] = (circuit.Revision, path);
        return path;
    }
    internal int VisualDirection(SmallCircuitRecord circuit)
    {
        if (visualDirections.TryGetValue(circuit.CircuitId, out var cached) && cached.Revision == circuit.Revision) return cached.Direction;
        // Falls back to 1 when no path could be built.
        int direction = VisualPath(circuit)?.RightHandDirection ?? 1;
        visualDirections[circuit.CircuitId] = (circuit.Revision, direction);
        return direction;
    }

    internal void Attach(GondolaNetwork source)
    {
        // Attaching the same network again returns early, so handlers are never subscribed twice.
        if (ReferenceEquals(network, source)) return;
        if (network is not null) { network.SmallTopologyReceivedClient -= Receive; network.SmallMotionReceived -= ReceiveMotion; }
        network = source; network.SmallTopologyReceivedClient += Receive; network.SmallMotionReceived += ReceiveMotion;
    }
    private void ReceiveMotion(SmallCircuitMotionBatch message) => ApplyMotion(message);
    internal bool ApplyMotion(SmallCircuitMotionBatch message)
    {
        if (message.States == null) return false;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var m in message.States)
        {
            // A single bad entry rejects the whole batch before anything is written: duplicate
            // ids, non-finite values, negative progress, speed above 6.001 in magnitude, direction
            // outside -1..1, non-positive sequence or negative revision.
            if (m == null || string.IsNullOrEmpty(m.CircuitId) || !seen.Add(m.CircuitId) || !double.IsFinite(m.Progress) || m.Progress < 0 ||
                !double.IsFinite(m.Speed) || Math.Abs(m.Speed) > 6.001 || Math.Abs(m.Direction) > 1 ||
                !double.IsFinite(m.SwayAngle) || !double.IsFinite(m.SwayVelocity) || !double.IsFinite(m.SwayAtHours) || m.Sequence <= 0 || m.Revision < 0)
                return false;
        }
        // Entries for unknown circuits, another revision or a sequence not above the last applied
        // one are skipped while the batch still returns true; with a last sequence of 5, an entry
        // with 5 is ignored and one with 6 is applied.
        foreach (var m in message.States)
            if (circuits.TryGetValue(m.CircuitId, out var r) && m.Revision == r.Revision && m.Sequence > motionSequences.GetValueOrDefault(m.CircuitId))
            {
                bool directionChanged = r.Direction != m.Direction;
                // The stored record object is changed in place, so any holder of that record sees
                // the new motion values.
                r.Progress = m.Progress; r.Speed = m.Speed; r.Direction = m.Direction; r.MotionPaused = m.MotionPaused;
                r.SwayAngle = m.SwayAngle; r.SwayVelocity = m.SwayVelocity; r.SwayAtHours = m.SwayAtHours; motionSequences[m.CircuitId] = m.Sequence;
                if (directionChanged) DirectionChanged?.Invoke(m.CircuitId);
            }
        return true;
    }
    private void Receive(SmallCircuitTopologyMessage message) => Apply(message);
    internal bool Apply(SmallCircuitTopologyMessage message)
    {
        if (message.Removed == null || message.Circuits == null) return false;
        // A snapshot starts from an empty map and a delta from a copy of the live map, so the live
        // state is untouched unless every later check passes.
        var proposed = message.Snapshot ? new Dictionary<string, SmallCircuitRecord>(StringComparer.Ordinal) : new Dictionary<string, SmallCircuitRecord>(circuits, StringComparer.Ordinal);
        foreach (string id in message.Removed)
        {
            if (id == null)
            {
                return false;
            }
            proposed.Remove(id);
        }

        // An id listed twice in one message rejects the message.
        var incomingIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (SmallCircuitRecord r in message.Circuits)
        {
            if (r == null || string.IsNullOrEmpty(r.CircuitId) || !incomingIds.Add(r.CircuitId))
            {
                return false;
            }
            // An incoming record replaces the proposed one only if none exists or its revision is
            // strictly higher; an equal or older revision keeps the existing object.
            if (!proposed.TryGetValue(r.CircuitId, out SmallCircuitRecord existing) || existing.Revision < r.Revision)
            {
                proposed[r.CircuitId] = r;
            }
        }

        // The merged set is validated as a whole; on failure nothing changes and the message is
        // rejected.
        if (!SmallCircuitStore.Validate(new SmallCircuitWorldSave { Circuits = proposed.Values.ToList() }, out _))
        {
            return false;
        }

        // Change is judged by object identity: same count and every entry the very object already
        // held means nothing to do, which is the case when every incoming record loses the
        // revision check.
        bool changed = proposed.Count != circuits.Count || proposed.Any(p => !circuits.TryGetValue(p.Key, out SmallCircuitRecord old) || !ReferenceEquals(old, p.Value));
        if (!changed)
        {
            return true;
        }
        // The round trip produces new record objects, so the cache never shares records with the
        // incoming message.
        SmallCircuitWorldSave normalized = SerializerUtil.Deserialize<SmallCircuitWorldSave>(SerializerUtil.Serialize(new SmallCircuitWorldSave { Circuits = proposed.Values.ToList() }));
        circuits.Clear(); owners.Clear(); visualDirections.Clear(); visualPaths.Clear();
        // On a delta, sequences survive for circuits that were not removed, so a circuit replaced
        // at a new revision still needs motion sequences above its old one.
        if (message.Snapshot) motionSequences.Clear(); else foreach (var id in message.Removed) motionSequences.Remove(id);
        foreach (SmallCircuitRecord r in normalized.Circuits) { circuits.Add(r.CircuitId, r); foreach (SmallStructureRecord s in r.Structures) owners.Add(s.Id, r.CircuitId); }
        // Changed fires only after the maps, index and caches have all been rebuilt.
        Changed?.Invoke();
        return true;
    }
    /// <summary>
    /// Also drops every subscriber of both events; a later Attach starts from an empty cache.
    /// </summary>
    public void Dispose() { if (network is not null) { network.SmallTopologyReceivedClient -= Receive; network.SmallMotionReceived -= ReceiveMotion; } network = null; circuits.Clear(); owners.Clear(); motionSequences.Clear(); visualDirections.Clear(); visualPaths.Clear(); Changed = null; DirectionChanged = null; }
}
