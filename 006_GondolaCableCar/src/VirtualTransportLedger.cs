/*
 * Keeps a durable record of each virtual cabin transport (its phase, epoch, encoded snapshot,
 * member entity ids, passenger release history and optional return batch) plus a reverse index
 * from entity id to owning transport. Every mutating method builds a new entry and hands it to
 * Replace. Replace validates the entry, checks ownership against other transports, passes a
 * serialized copy to the caller's checkpoint delegate and only then installs it, so a throwing
 * checkpoint leaves the ledger unchanged. Callers drive a transport with tokens of id and epoch,
 * and once the epoch advances older tokens fail. Load rebuilds a ledger from Export's bytes after
 * full validation, and a separate load gate decides which fresh entities may enter while a
 * transport owns their ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Util;

namespace GondolaCableCar;

/// <summary>
/// Phases move Live to Detaching to Dormant on detach, Dormant to Restoring and then to Live or
/// back to Dormant on restore, Dormant to Returning to Retired on return, and Live or Dormant to
/// Retired on retirement; an interrupted Detaching or Restoring falls back to Dormant.
/// </summary>
internal sealed class VirtualTransportLedger
{
    /// <summary>
    /// Ordinal comparison matches the HashSet that Validate uses to detect duplicate ids.
    /// </summary>
    private Dictionary<string, VirtualTransportEntry> entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps every owned entity id, members and return batch entities alike, to its transport id; it
    /// is derived only from applied entries so it matches what a reload would build.
    /// </summary>
    private Dictionary<long, string> entityOwners = [];
    /// <summary>
    /// Set while the checkpoint delegate runs, so a checkpoint that calls back into Replace throws
    /// instead of interleaving two commits.
    /// </summary>
    private bool committing;

    internal int Count => entries.Count;

    /// <summary>
    /// Unknown ids give null, so callers can tell a missing transport from any recorded phase.
    /// </summary>
    internal VirtualTransportPhase? Phase(string id) => entries.TryGetValue(id, out var e) ? e.Phase : null;
    internal string? OwnerOf(long entityId) => entityOwners.GetValueOrDefault(entityId);
    /// <summary>
    /// A fresh array, so callers cannot alter the stored list; its first id is the one
    /// ReleasedPassengers holds fixed as the cabin identity.
    /// </summary>
    internal long[] Members(string id) => entries.TryGetValue(id, out var e) ? [.. e.EntityIds] : [];
    /// <summary>
    /// Zero for unknown ids, which no stored entry can have because Validate requires a positive
    /// epoch.
    /// </summary>
    internal long Epoch(string id) => entries.TryGetValue(id, out var e) ? e.Epoch : 0;
    internal VirtualTransportReturnBatch? Returns(string id) => entries.GetValueOrDefault(id)?.Returns?.Copy(true);
    internal byte[] Export()
        => SerializerUtil.Serialize(new VirtualTransportLedgerSave { Entries = [.. entries.Values] });
    /// <summary>
    /// Cloned so the stored payload cannot be mutated through the result; unknown ids give an empty
    /// array.
    /// </summary>
    internal byte[] Snapshot(string id) => entries.TryGetValue(id, out var e) ? (byte[])e.Snapshot.Clone() : [];

    /// <summary>
    /// Validation runs before any state is built, so bad data throws without yielding a partly
    /// loaded ledger.
    /// </summary>
    internal static VirtualTransportLedger Load(byte[] data)
    {
        var save = SerializerUtil.Deserialize<VirtualTransportLedgerSave>(data);
        Validate(save);
        var value = new VirtualTransportLedger();
        value.Accept(save);
        return value;
    }

    /// <summary>
    /// A new transport is accepted at any generation Validate allows, while an existing one must be
    /// Live and the snapshot generation must exceed its epoch. Example: an entry at epoch 4 rejects
    /// generation 4, accepts 5, and the returned token carries epoch 5 for FinishDetach.
    /// </summary>
    internal VirtualTransportToken PrepareDetach(VirtualCabinSnapshot snapshot, Action<byte[]> checkpoint)
    {
        var payload = VirtualCabinSnapshotCodec.Encode(snapshot);
        entries.TryGetValue(snapshot.TransportId, out var old);
        if (old is not null && (old.Phase != VirtualTransportPhase.Live || snapshot.Generation <= old.Epoch))
            throw new InvalidOperationException("Transport is busy, retired, or has a stale generation.");
        var entry = new VirtualTransportEntry
        {
            Id = snapshot.TransportId, Epoch = snapshot.Generation, Phase = VirtualTransportPhase.Detaching,
            Snapshot = payload,
            EntityIds = [.. snapshot.Entities.Select(e => e.EntityId)],
            NativeReleases = ReleasedPassengers(old, [.. snapshot.Entities.Select(e => e.EntityId)]),
        };
        Replace(entry, checkpoint);
        return new(entry.Id, entry.Epoch);
    }

    /// <summary>
    /// The epoch does not change, so the PrepareDetach token stays valid afterward for
    /// BeginRestore, BeginReturn or Retire.
    /// </summary>
    internal void FinishDetach(VirtualTransportToken token, Action<byte[]> checkpoint)
        => Transition(token, VirtualTransportPhase.Detaching, VirtualTransportPhase.Dormant, checkpoint);

    /// <summary>
    /// With no generation given, the epoch advances by one inside checked, so long.MaxValue throws
    /// OverflowException; a given generation must still exceed the epoch. The snapshot is
    /// re-encoded with the new generation because Validate requires it to equal the epoch. Example:
    /// Dormant at epoch 7 becomes Restoring at 8, and tokens holding 7 are now stale.
    /// </summary>
    internal VirtualTransportToken BeginRestore(
        VirtualTransportToken token, Action<byte[]> checkpoint, long? generation = null)
    {
        var entry = Require(token);
        if (entry.Phase != VirtualTransportPhase.Dormant) throw new InvalidOperationException("Transport is not dormant.");
        var snapshot = VirtualCabinSnapshotCodec.Decode(entry.Snapshot);
        snapshot.Generation = generation ?? checked(entry.Epoch + 1);
        if (snapshot.Generation <= entry.Epoch) throw new InvalidOperationException("Restore generation must advance.");
        var next = Copy(entry, VirtualTransportPhase.Restoring);
        next.Epoch = snapshot.Generation;
        next.Snapshot = VirtualCabinSnapshotCodec.Encode(snapshot);
        Replace(next, checkpoint);
        return new(next.Id, next.Epoch);
    }

    /// <summary>
    /// Needs the token returned by BeginRestore, not the one that reached Dormant.
    /// </summary>
    internal void FinishRestore(VirtualTransportToken token, Action<byte[]> checkpoint)
        => Transition(token, VirtualTransportPhase.Restoring, VirtualTransportPhase.Live, checkpoint);

    /// <summary>
    /// Keeps the advanced epoch and snapshot generation, so the next restore must go higher again.
    /// </summary>
    internal void CancelRestore(VirtualTransportToken token, Action<byte[]> checkpoint)
        => Transition(token, VirtualTransportPhase.Restoring, VirtualTransportPhase.Dormant, checkpoint);

    /// <summary>
    /// Rewrites a live transport at a newer generation without changing phase, or records an
    /// unknown transport directly as Live; members dropped since the previous epoch move into the
    /// release history.
    /// </summary>
    internal void CheckpointLive(VirtualCabinSnapshot snapshot, Action<byte[]> checkpoint)
    {
        var payload = VirtualCabinSnapshotCodec.Encode(snapshot);
        entries.TryGetValue(snapshot.TransportId, out var old);
        if (old is not null && (old.Phase != VirtualTransportPhase.Live || snapshot.Generation <= old.Epoch))
            throw new InvalidOperationException("Only current live transports can be checkpointed.");
        var members = snapshot.Entities.Select(e => e.EntityId).ToList();
        Replace(new()
        {
            Id = snapshot.TransportId, Epoch = snapshot.Generation, Phase = VirtualTransportPhase.Live,
            Snapshot = payload, EntityIds = members,
            NativeReleases = ReleasedPassengers(old, members),
        }, checkpoint);
    }

    /// <summary>
    /// Builds the entry by hand rather than through Copy, so neither Snapshot nor Returns is set,
    /// and Validate demands an empty non-null snapshot for Retired. Member ids stay mapped in the
    /// owner index after retirement.
    /// </summary>
    internal void Retire(VirtualTransportToken token, Action<byte[]> checkpoint)
    {
        var entry = Require(token);
        if (entry.Phase is not (VirtualTransportPhase.Live or VirtualTransportPhase.Dormant))
            throw new InvalidOperationException("Cannot retire a transport during a world handover.");
        Replace(new VirtualTransportEntry
        {
            Id = entry.Id, Epoch = entry.Epoch, Phase = VirtualTransportPhase.Retired,
            EntityIds = [.. entry.EntityIds], NativeReleases = CopyReleases(entry.NativeReleases),
        }, checkpoint);
    }

    /// <summary>
    /// Only a Dormant transport can start, and only at a caller-supplied generation above its
    /// epoch. The batch is validated against the members before anything changes and is stored as a
    /// copy. The snapshot is re-encoded so its generation keeps matching the new epoch.
    /// </summary>
    internal VirtualTransportToken BeginReturn(
        VirtualTransportToken token, long generation, VirtualTransportReturnBatch batch, Action<byte[]> checkpoint)
    {
        var entry = Require(token);
        if (entry.Phase != VirtualTransportPhase.Dormant || generation <= entry.Epoch)
            throw new InvalidOperationException("Only a dormant transport can start a new return generation.");
        batch.Validate(entry.EntityIds, false);
        var next = Copy(entry, VirtualTransportPhase.Returning);
        var snapshot = VirtualCabinSnapshotCodec.Decode(entry.Snapshot);
        snapshot.Generation = generation;
        next.Epoch = generation;
        next.Snapshot = VirtualCabinSnapshotCodec.Encode(snapshot);
        next.Returns = batch.Copy(true);
        Replace(next, checkpoint);
        return new(next.Id, next.Epoch);
    }

    /// <summary>
    /// Empties the snapshot so the retired transport cannot be restored, and keeps the batch copied
    /// with false, which Validate then checks in retired mode.
    /// </summary>
    internal void FinishReturn(VirtualTransportToken token, Action<byte[]> checkpoint)
    {
        var entry = Require(token);
        if (entry.Phase != VirtualTransportPhase.Returning || entry.Returns is null)
            throw new InvalidOperationException("No pending return transaction.");
        var next = Copy(entry, VirtualTransportPhase.Retired);
        next.Snapshot = [];
        next.Returns = entry.Returns.Copy(false);
        Replace(next, checkpoint);
    }

    /// <summary>
    /// Falls back to Dormant at the current epoch with the stored snapshot kept; for a Restoring
    /// entry that epoch is already the advanced one.
    /// </summary>
    internal void RecoverInterruptedHandover(VirtualTransportToken token, Action<byte[]> checkpoint)
    {
        var entry = Require(token);
        if (entry.Phase is not (VirtualTransportPhase.Detaching or VirtualTransportPhase.Restoring))
            throw new InvalidOperationException("No interrupted handover exists.");
        Replace(Copy(entry, VirtualTransportPhase.Dormant), checkpoint);
    }

    /// <summary>
    /// Both id and exact epoch must match, so a token issued before any epoch-advancing call is
    /// rejected.
    /// </summary>
    private VirtualTransportEntry Require(VirtualTransportToken token)
    {
        if (!entries.TryGetValue(token.Id, out var entry) || entry.Epoch != token.Epoch)
            throw new InvalidOperationException("Stale transport operation.");
        return entry;
    }

    private void Transition(
        VirtualTransportToken token, VirtualTransportPhase expected, VirtualTransportPhase next, Action<byte[]> checkpoint)
    {
        var entry = Require(token);
        if (entry.Phase != expected) throw new InvalidOperationException("Invalid transport phase transition.");
        Replace(Copy(entry, next), checkpoint);
    }

    /// <summary>
    /// Byte arrays, lists and the batch are copied, so the new entry shares no mutable state with
    /// the stored one and a rejected Replace leaves current state untouched.
    /// </summary>
    private static VirtualTransportEntry Copy(VirtualTransportEntry e, VirtualTransportPhase phase) => new()
    {
        Id = e.Id, Epoch = e.Epoch, Phase = phase,
        Snapshot = (byte[])e.Snapshot.Clone(), EntityIds = [.. e.EntityIds],
        NativeReleases = CopyReleases(e.NativeReleases),
        Returns = e.Returns?.Copy(true),
    };

    /// <summary>
    /// These de-duplicated ids are exactly the set the owner index maps to this transport.
    /// </summary>
    private static IEnumerable<long> OwnedIds(VirtualTransportEntry entry)
        => entry.EntityIds.Concat(entry.Returns?.Entities.Select(e => e.EntityId) ?? Enumerable.Empty<long>()).Distinct();

    private static List<NativePassengerRelease> CopyReleases(IEnumerable<NativePassengerRelease> releases)
        => releases.Select(r => new NativePassengerRelease { EntityId = r.EntityId, Generation = r.Generation }).ToList();

    private static List<NativePassengerRelease> ReleasedPassengers(VirtualTransportEntry? old, List<long> members)
    {
        if (old is null) return [];
        // A new transport has no history; otherwise the first member id must stay the same across
        // every update.
        if (old.EntityIds[0] != members[0]) throw new InvalidOperationException("The cabin identity cannot change.");
        // Keep earlier releases, record passengers that left at the previous
        // epoch, and drop anyone who is a current member again.
        var releases = old.NativeReleases.ToDictionary(r => r.EntityId, r => r.Generation);
        // Example: old epoch 5 with members [9, 20, 30] and new members [9, 30, 40] records 20 at
        // generation 5, and any earlier release of 40 is removed by the next loop.
        foreach (var id in old.EntityIds.Skip(1)) if (!members.Contains(id)) releases[id] = old.Epoch;
        foreach (var id in members) releases.Remove(id);
        return [.. releases.Select(r => new NativePassengerRelease { EntityId = r.Key, Generation = r.Value })];
    }

    /// <summary>
    /// Validation and the ownership check run before the checkpoint, and the maps change only after
    /// it returns, so any exception leaves both maps as they were. The delegate gets a clone, so it
    /// cannot alter the bytes that are applied.
    /// </summary>
    private void Replace(VirtualTransportEntry next, Action<byte[]> checkpoint)
    {
        if (committing) throw new InvalidOperationException("Reentrant transport checkpoint.");
        // Checks this entry alone; clashes with other transports are caught by the owner index
        // loop below.
        Validate(new VirtualTransportLedgerSave { Entries = [next] });
        var ownedIds = OwnedIds(next).ToList();
        // Ids already owned by this same transport pass, so members kept across updates are
        // allowed.
        foreach (var id in ownedIds)
            if (entityOwners.TryGetValue(id, out var owner) && owner != next.Id)
                throw new InvalidDataException("Entity already belongs to another transport.");
        var data = SerializerUtil.Serialize(next);
        committing = true;
        try
        {
            checkpoint((byte[])data.Clone());
            // Apply the exact recoverable value and derive the index from it,
            // so live discovery and reload cannot diverge.
            var applied = SerializerUtil.Deserialize<VirtualTransportEntry>(data);
            // Old ownership is dropped first so entities that left this transport become unowned,
            // then the applied entry's ids are claimed.
            if (entries.TryGetValue(next.Id, out var old)) foreach (var id in OwnedIds(old)) entityOwners.Remove(id);
            entries[next.Id] = applied;
            foreach (var id in OwnedIds(applied)) entityOwners[id] = applied.Id;
        }
        finally
        {
            committing = false;
        }
    }

    /// <summary>
    /// Relies on Validate having rejected duplicate ids and entities, which would otherwise make
    /// ToDictionary throw.
    /// </summary>
    private void Accept(VirtualTransportLedgerSave save)
    {
        entries = save.Entries.ToDictionary(e => e.Id, StringComparer.Ordinal);
        entityOwners = save.Entries.SelectMany(e => OwnedIds(e).Select(id => (id, e.Id)))
            .ToDictionary(e => e.id, e => e.Item2);
    }

    /// <summary>
    /// Entity ids must be positive and unique across all entries. Releases must come before the
    /// entry's epoch and name no current member. Return entities outside the member list must be
    /// neither released nor owned elsewhere. Each non-retired entry must decode to a snapshot whose
    /// id, generation and ordered entity ids match the entry.
    /// </summary>
    private static void Validate(VirtualTransportLedgerSave save)
    {
        if (save.Schema != 1 || save.Entries is null)
            throw new InvalidDataException("Unknown virtual transport ledger schema.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var entities = new HashSet<long>();
        foreach (var e in save.Entries)
        {
            // The entities set accumulates across entries, so one id under two transports fails
            // here.
            if (e is null || !Guid.TryParseExact(e.Id, "N", out _) || !ids.Add(e.Id)
                || e.Epoch <= 0 || !Enum.IsDefined(e.Phase) || e.EntityIds is null
                || e.EntityIds.Count == 0 || e.EntityIds.Any(id => id <= 0 || !entities.Add(id)))
                throw new InvalidDataException("Invalid or duplicate transport ownership.");
            var released = new HashSet<long>();
            // Example: an entry at epoch 6 may hold a release at generation 5 but not at 6.
            if (e.NativeReleases is null || e.NativeReleases.Any(r => r is null || r.EntityId <= 0
                || r.Generation <= 0 || r.Generation >= e.Epoch || e.EntityIds.Contains(r.EntityId)
                || !released.Add(r.EntityId)))
                throw new InvalidDataException("Invalid native passenger release history.");
            if (e.Returns is not null)
            {
                if (e.Phase is not (VirtualTransportPhase.Returning or VirtualTransportPhase.Retired))
                    throw new InvalidDataException("Return batch outside a retirement transaction.");
                e.Returns.Validate(e.EntityIds, retired: e.Phase == VirtualTransportPhase.Retired);
                foreach (var id in e.Returns.Entities.Select(r => r.EntityId).Except(e.EntityIds))
                    if (released.Contains(id) || !entities.Add(id))
                        throw new InvalidDataException("Return entity collides with existing ownership.");
            }
            else if (e.Phase == VirtualTransportPhase.Returning)
                throw new InvalidDataException("Missing return batch.");
            // Retired payloads are empty, so snapshot decoding is skipped for them.
            if (e.Phase == VirtualTransportPhase.Retired)
            {
                if (e.Snapshot is null || e.Snapshot.Length != 0)
                    throw new InvalidDataException("Retired payload must not be restorable.");
                continue;
            }
            var snapshot = VirtualCabinSnapshotCodec.Decode(e.Snapshot);
            if (snapshot.TransportId != e.Id || snapshot.Generation != e.Epoch
                || !e.EntityIds.SequenceEqual(snapshot.Entities.Select(entity => entity.EntityId)))
                throw new InvalidDataException("Transport authority does not match the native snapshot.");
        }
    }
}

// Load-scoped gate: a candidate whose id belongs to a durable transport is
// admitted only with its exact permit or when the native check accepts it.
internal sealed class VirtualTransportLoadGate(
    Func<long, bool> durablyOwned,
    Func<Vintagestory.API.Common.Entities.Entity, bool>? nativeLive = null) : IDisposable
{
    /// <summary>
    /// Holds at most one instance per entity id; the stored reference lets Allows and Release match
    /// the exact object.
    /// </summary>
    private readonly Dictionary<long, Vintagestory.API.Common.Entities.Entity> permits = [];
    private bool disposed;

    internal int PermitCount => permits.Count;

    internal bool IsDurablyOwned(long entityId)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        return durablyOwned(entityId);
    }

    /// <summary>
    /// Accepts only a candidate with a positive id, no world or API attached yet, and an id some
    /// transport owns. A second permit for the same id throws until the first scope is disposed.
    /// </summary>
    internal IDisposable Permit(Entity candidate)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (candidate.EntityId <= 0 || candidate.World is not null || candidate.Api is not null
            || !durablyOwned(candidate.EntityId))
            throw new InvalidOperationException("Restore permits require a fresh candidate and durable transport ownership.");
        if (!permits.TryAdd(candidate.EntityId, candidate))
            throw new InvalidOperationException("Restore already in progress for this entity.");
        return new Scope(this, candidate);
    }

    /// <summary>
    /// Example: while instance A of entity 42 holds a permit, another instance B with id 42 is
    /// refused unless nativeLive accepts it.
    /// </summary>
    internal bool Allows(Entity candidate)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Unrelated candidates remain admissible. Only a durably owned entity
        // is withheld without its permit.
        return !durablyOwned(candidate.EntityId) ||
            (permits.TryGetValue(candidate.EntityId, out var permitted) && ReferenceEquals(permitted, candidate))
            || (nativeLive?.Invoke(candidate) ?? false);
    }

    /// <summary>
    /// Removes the entry only when it still refers to this exact instance; after the gate's Dispose
    /// has cleared permits it finds nothing and does nothing.
    /// </summary>
    private void Release(Entity candidate)
    {
        if (permits.TryGetValue(candidate.EntityId, out var held)
            && ReferenceEquals(held, candidate))
            permits.Remove(candidate.EntityId);
    }

    /// <summary>
    /// Later calls to IsDurablyOwned, Permit and Allows throw ObjectDisposedException, while
    /// outstanding scopes can still be disposed without error.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        permits.Clear();
    }

    /// <summary>
    /// Returned by Permit; disposing it repeatedly releases the permit once.
    /// </summary>
    private sealed class Scope(VirtualTransportLoadGate gate, Entity candidate) : IDisposable
    {
        private bool disposed;

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            gate.Release(candidate);
        }
    }
}
