/*
 * Keeps chunk columns loaded on behalf of named owners, sharing each column through a reference
 * index so a column stays held while any owner still wants it. Owners declare the full set they
 * need, and the manager diffs it against what they already hold: dropped columns are released and
 * new ones acquired. The first acquisition of a column starts a priority load and takes a
 * retention hold. Readiness arrives later on the main thread. The last release only drops
 * retention after a delay, and only if no new acquisition came in meanwhile, judged by a
 * generation number.
 */
using Vintagestory.API.Server;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GondolaCableCar;

internal sealed class RouteChunkLeaseManager(ICoreServerAPI api) : IDisposable
{
    /// <summary>
    /// Chunk columns each owner currently holds; an owner whose set becomes empty is removed, so
    /// every entry here is non-empty.
    /// </summary>
    private readonly Dictionary<string, HashSet<ChunkColumn>> ownerChunks =
        new(StringComparer.Ordinal);
    private readonly ChunkLeaseReferenceIndex leaseIndex = new();
    private readonly GondolaChunkRetention retention = new(api);
    private bool disposed;

    internal int ReferencedChunkCount => leaseIndex.ReferencedCount;
    internal int OwnerCount => ownerChunks.Count;

    internal void SetOwnerChunks(
        string owner,
        IEnumerable<ChunkColumn> desiredChunks,
        int releaseDelayMs = 0)
    {
        if (disposed) return;

        // A HashSet argument is used as passed rather than copied; it is only read, never stored.
        HashSet<ChunkColumn> desired = desiredChunks as HashSet<ChunkColumn>
            ?? new HashSet<ChunkColumn>(desiredChunks);
        if (!ownerChunks.TryGetValue(owner, out HashSet<ChunkColumn>? current)) {
            current = new HashSet<ChunkColumn>();
            ownerChunks[owner] = current;
        }

        // The removals are materialized before the loop, because the loop mutates current.
        // Releasing before acquiring means a column kept in both sets is never touched.
        foreach (ChunkColumn removed in current
                     .Except(desired)
                     .ToArray()) {
            current.Remove(removed);
            Release(removed, releaseDelayMs);
        }

        foreach (ChunkColumn added in desired.Except(current).ToArray()) {
            current.Add(added);
            Acquire(added);
        }

        // Dropping empty owners keeps OwnerCount equal to owners actually holding chunks.
        if (current.Count == 0) ownerChunks.Remove(owner);
    }

    internal void ReleaseOwner(string owner, int releaseDelayMs)
    {
        if (!ownerChunks.Remove(owner, out HashSet<ChunkColumn>? owned)) return;

        foreach (ChunkColumn chunk in owned) Release(chunk, releaseDelayMs);
    }

    internal void ReleaseOwnersWithPrefix(string prefix, int releaseDelayMs = 0)
    {
        // The keys are copied first, because ReleaseOwner removes entries from the dictionary
        // being filtered.
        foreach (string owner in ownerChunks.Keys
                     .Where(key => key.StartsWith(
                         prefix,
                         StringComparison.Ordinal))
                     .ToArray()) {
            ReleaseOwner(owner, releaseDelayMs);
        }
    }

    /// <summary>
    /// An unknown owner, or one holding no chunks, counts as not ready.
    /// </summary>
    internal bool IsOwnerReady(string owner)
    {
        return ownerChunks.TryGetValue(
                owner,
                out HashSet<ChunkColumn>? owned)
            && owned.Count > 0
            && owned.All(leaseIndex.IsReady);
    }

    internal int GetReferenceCount(ChunkColumn chunk)
    {
        return leaseIndex.GetReferenceCount(chunk);
    }

    /// <summary>
    /// For a registered owner an empty required list yields true; an unknown owner always yields
    /// false.
    /// </summary>
    internal bool AreOwnerChunksReady(
        string owner,
        IEnumerable<ChunkColumn> required)
    {
        return ownerChunks.TryGetValue(
                owner,
                out HashSet<ChunkColumn>? owned)
            && required.All(chunk =>
                owned.Contains(chunk) && leaseIndex.IsReady(chunk));
    }

    private void Acquire(ChunkColumn chunk)
    {
        ChunkLeaseTransition result = leaseIndex.Acquire(chunk);
        // Only a reported transition starts a load; other acquisitions just add a reference in the
        // index.
        if (!result.Transitioned) return;

        // The generation is captured so the later ready mark can be matched against the lease that
        // requested it.
        long generation = result.Generation;
        retention.Acquire(chunk);
        api.WorldManager.LoadChunkColumnPriority(
            chunk.X,
            chunk.Z,
            new ChunkLoadOptions {
                KeepLoaded = false,
                OnLoaded = () => api.Event.EnqueueMainThreadTask(
                    () => MarkReady(chunk, generation),
                    "gondolacablecar-chunk-ready")
            });
    }

    private void MarkReady(ChunkColumn chunk, long generation)
    {
        // The disposed check ignores load callbacks that finish after Dispose has run.
        if (!disposed) leaseIndex.MarkReady(chunk, generation);
    }

    private void Release(ChunkColumn chunk, int delayMs)
    {
        ChunkLeaseTransition result = leaseIndex.Release(chunk);
        if (!result.Transitioned) return;

        // A negative delay is clamped to zero. For example, -500 schedules the release
        // immediately.
        ScheduleRelease(chunk, result.Generation, Math.Max(0, delayMs));
    }

    private void ScheduleRelease(
        ChunkColumn chunk,
        long generation,
        int delayMs)
    {
        api.Event.RegisterCallback(_ => {
            // The callback does nothing if the manager was disposed, or if the index no longer
            // reports this column pending release under the same generation.
            if (disposed || !leaseIndex.IsPendingRelease(chunk, generation)) {
                return;
            }

            retention.Release(chunk);
            leaseIndex.CompleteRelease(chunk, generation);
        }, delayMs);
    }

    public void Dispose()
    {
        // Setting the flag first turns any callbacks still scheduled into no-ops.
        disposed = true;
        retention.Dispose();
        ownerChunks.Clear();
        leaseIndex.Clear();
    }
}
