/*
 * Stages keyed transport checkpoints in memory and later commits them into the persisted native
 * save, where each checkpoint carries a minimum entity id and optional owner snapshots. Stage
 * checks each checkpoint, keeps a private copy, and pushes another copy into live state through
 * the caller's callback. Pump copies the pending set under gate and then works outside it. It
 * reads the persisted save, raises LastEntityId, applies owner snapshots, stores any blobs that
 * differ, writes only if something changed, and re-reads to confirm. Confirmed entries are then
 * dropped. All four dictionaries and the byte total are guarded by gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.Server;

namespace GondolaCableCar;

/// <summary>
/// Snapshots process entity sequences with transport checkpoints so every
/// committed reference stays below the serialized native id counter.
/// </summary>
internal sealed class NativeTransportJournalCommit : IDisposable
{
    /// <summary>
    /// Caps both a single staged value and the running total of staged values plus owner sizes at
    /// 72 MiB, which is 75,497,472 bytes.
    /// </summary>
    internal const long MaximumPendingBytes = 72L * 1024 * 1024;
    internal int Count
    {
        get
        {
            lock (gate) return pending.Count;
        }
    }

    /// <summary>
    /// gate guards the pending collections and the byte total, while pumpGate serializes whole Pump
    /// calls so Stage can go on while a write is in progress.
    /// </summary>
    private readonly object gate = new(), pumpGate = new();
    private readonly Dictionary<string, byte[]> pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Per key, the lowest LastEntityId the persisted save must reach before that key counts as
    /// committed.
    /// </summary>
    private readonly Dictionary<string, long> idFloors = new(StringComparer.Ordinal);
    /// <summary>
    /// Per key, the owner snapshots staged with it; their Size values are counted in bytes.
    /// </summary>
    private readonly Dictionary<string, NativeTransportOwnerSave[]> owners = new(StringComparer.Ordinal);
    private readonly string worldId;
    /// <summary>
    /// Running sum of value lengths plus owner sizes for pending keys; Pump subtracts exactly what
    /// Stage added.
    /// </summary>
    private long bytes;
    private bool disposed;

    internal NativeTransportJournalCommit(string worldId)
    {
        if (string.IsNullOrWhiteSpace(worldId)) throw new ArgumentException("World identity is required.");
        this.worldId = worldId;
    }

    internal void Stage(string key, byte[] value, Action<string, byte[]> stageLive,
        long minimumEntityId = 0, NativeTransportOwnerSave[] ownerSaves = null)
    {
        // && binds tighter than ||, so the key must match one of the four prefixes, and the value
        // must be non-empty, within the cap, with a non-negative floor.
        if (!key.StartsWith("gondolacablecar:virtual-", StringComparison.Ordinal)
            && !key.StartsWith("gondolacablecar:construction-return-", StringComparison.Ordinal)
            && !key.StartsWith("gondolacablecar:medium-cable-return-", StringComparison.Ordinal)
            && !key.StartsWith("gondolacablecar:large-single-cable-return-", StringComparison.Ordinal)
            || value.Length == 0 || value.Length > MaximumPendingBytes
            || minimumEntityId < 0)
            throw new ArgumentException("Invalid transport journal checkpoint.");
        // A construction return must declare the same floor as the decoded checkpoint and must
        // carry no owner snapshots.
        if (key.StartsWith("gondolacablecar:construction-return-", StringComparison.Ordinal))
        {
            var refund = ConstructionReturnCheckpoint.Decode(key, value, worldId);
            if (minimumEntityId != refund.EntityIdFloor || ownerSaves is { Length: > 0 })
                throw new ArgumentException("Construction return must persist exactly its own output identity floor.");
        }
        // Both medium and large single cable keys decode through the same checkpoint type and
        // follow the same floor rule.
        if (key.StartsWith("gondolacablecar:medium-cable-return-", StringComparison.Ordinal)
            || key.StartsWith("gondolacablecar:large-single-cable-return-", StringComparison.Ordinal))
        {
            var cableReceipt = MediumCableReturnCheckpoint.Decode(key, value, worldId);
            if (minimumEntityId != cableReceipt.EntityIdFloor || ownerSaves is { Length: > 0 })
                throw new ArgumentException("Cable return must persist exactly its output identity floor.");
        }
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Re-staging an identical key with the same bytes and floor only re-pushes a copy to
            // live state, so Count and bytes stay unchanged; different content is refused until
            // the earlier one commits.
            if (pending.TryGetValue(key, out var exact))
            {
                if (!exact.AsSpan().SequenceEqual(value) || idFloors[key] != minimumEntityId)
                    throw new InvalidOperationException("Previous transport checkpoint has not committed.");
                stageLive(key, (byte[])exact.Clone());
                return;
            }
            // Copying the owner array keeps later caller changes out of the queue, and null
            // becomes an empty array.
            var snapshots = ownerSaves?.ToArray() ?? Array.Empty<NativeTransportOwnerSave>();
            if (snapshots.Select(owner => owner.Key).Distinct(StringComparer.Ordinal).Count() != snapshots.Length)
                throw new InvalidOperationException("Duplicate owner store snapshot.");
            var ownerBytes = snapshots.Sum(owner => owner.Size);
            // With 32 keys pending, any new key is refused; with 70 MiB pending, a 3 MiB value is
            // also refused.
            if (pending.Count >= 32
                || bytes + value.Length + ownerBytes > MaximumPendingBytes)
                throw new InvalidOperationException("Transport checkpoint queue is full.");
            // The stored array is never handed out, because live state gets its own clone. Its
            // reference identity is what Pump later matches on.
            var snapshot = (byte[])value.Clone();
            // stageLive runs before anything is recorded, so if it throws, the queue is left
            // unchanged.
            stageLive(key, (byte[])snapshot.Clone());
            pending.Add(key, snapshot);
            idFloors.Add(key, minimumEntityId);
            owners.Add(key, snapshots);
            bytes += value.Length + ownerBytes;
        }
    }

    internal void Pump(Func<SaveGame> readSaved, Action<SaveGame> writeSaved)
    {
        lock (pumpGate)
        {
        KeyValuePair<string, byte[]>[] snapshot;
        long requiredId;
        NativeTransportOwnerSave[] ownerSnapshots;
        lock (gate)
        {
            if (disposed || pending.Count == 0) return;
            // Copying the pairs lets the save I/O below run without holding gate.
            snapshot = [.. pending];
            // One floor covers the whole batch, so floors 10 and 250 give 250.
            requiredId = snapshot.Max(pair => idFloors[pair.Key]);
            // Owner snapshots from every key are flattened and applied in ascending Generation
            // order.
            ownerSnapshots = [.. snapshot.SelectMany(pair => owners[pair.Key]).OrderBy(owner => owner.Generation)];
        }
        var save = readSaved();
        // A missing save or a world mismatch throws before any write, and all entries stay pending
        // for the next Pump.
        if (save is null || save.SavegameIdentifier != worldId)
            throw new InvalidDataException("Transport journal world does not match the native database.");
        var changed = false;
        // LastEntityId is only ever raised here, never lowered.
        if (save.LastEntityId < requiredId)
        {
            save.LastEntityId = requiredId;
            changed = true;
        }
        // |= applies every owner snapshot even once changed is already true.
        foreach (var owner in ownerSnapshots) changed |= owner.Apply(save);
        foreach (var pair in snapshot)
        {
            var current = save.GetData(pair.Key);
            if (current is null || !current.AsSpan().SequenceEqual(pair.Value))
            {
                save.StoreData(pair.Key, (byte[])pair.Value.Clone());
                changed = true;
            }
        }
        // The write is skipped when nothing differs, but the verification below still runs.
        if (changed)
            writeSaved(save);
        // Any mismatch on re-read throws and leaves every entry pending.
        var verified = readSaved();
        if (verified is null || verified.SavegameIdentifier != worldId || verified.LastEntityId < requiredId
            || snapshot.Any(pair =>
            {
                var stored = verified.GetData(pair.Key);
                return stored is null || !stored.AsSpan().SequenceEqual(pair.Value);
            }) || ownerSnapshots.Any(owner => !owner.Confirmed(verified)))
        {
            throw new IOException("Native transport journal write was not confirmed.");
        }
        // An entry is removed only if its key still maps to the same array; keys cleared by
        // Dispose or staged during the write are left alone.
        lock (gate)
            foreach (var pair in snapshot)
                if (pending.TryGetValue(pair.Key, out var committed) && committed == pair.Value)
                {
                    pending.Remove(pair.Key);
                    idFloors.Remove(pair.Key);
                    bytes -= pair.Value.Length + owners[pair.Key].Sum(owner => owner.Size);
                    owners.Remove(pair.Key);
                }
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Marks the queue disposed so later Stage calls throw and Pump returns at once; a Pump
            // already past its check finds nothing to remove.
            disposed = true;
            pending.Clear();
            idFloors.Clear();
            owners.Clear();
            bytes = 0;
        }
    }
}
