/*
 * Restores a snapshot's entities through an injected access object and remembers each one it
 * attempted, so the group can be rolled back in reverse order or released. Restore needs an empty
 * group. It is marked complete only after every load and passenger restore succeeds.
 * ReleaseAfterCommit refuses an incomplete group, while shutdown release does not check.
 */
using Vintagestory.API.Common.Entities;

namespace GondolaCableCar;

sealed class NativeTransportEntityGroup
{
    readonly INativeTransportEntityAccess access;
    readonly List<Entity> attempted = [];
    bool complete;
    internal int TrackedCount => attempted.Count;

    internal NativeTransportEntityGroup(INativeTransportEntityAccess access) => this.access = access;
    internal void Restore(VirtualCabinSnapshot snapshot, Entity[] candidates)
    {
        if (attempted.Count != 0) throw new InvalidOperationException("Previous transport candidates have not been released or rolled back.");
        VirtualCabinSnapshotCodec.Validate(snapshot);
        if (candidates.Length != snapshot.Entities.Count) throw new InvalidDataException("Incomplete native transport group.");
        var seen = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
        for (int i=0;i<candidates.Length;i++)
        {
            // Candidates must match the snapshot by position and EntityId, have no Api or World
            // yet, and occur once by reference. All of them are checked before any is loaded.
            var candidate=candidates[i]; if (candidate is null || candidate.EntityId!=snapshot.Entities[i].EntityId || candidate.Api is not null || candidate.World is not null || !seen.Add(candidate)) throw new InvalidDataException("Transport candidate identity or initialization changed.");
            access.Preflight(candidate);
        }
        // Each entity is added to attempted before insertion. If InsertIntoChunk or Load throws,
        // the entity is still listed for Rollback to remove.
        for (int i=0;i<candidates.Length;i++) { var candidate=candidates[i]; access.Preflight(candidate); attempted.Add(candidate); access.InsertIntoChunk(candidate); if (!access.Load(candidate)) throw new InvalidOperationException("Vanilla rejected a transport entity load."); }
        // candidates[0] is the mount for each later entry, which gets the SeatId at the same
        // snapshot index.
        for (int i=1;i<candidates.Length;i++) access.RestorePassenger(candidates[0],candidates[i],snapshot.Entities[i].SeatId);
        complete=true;
    }
    /// <summary>
    /// Walks backwards so entities are removed and released in the reverse of their load order.
    /// </summary>
    internal void Rollback() { for (int i=attempted.Count-1;i>=0;i--) { access.RemoveExact(attempted[i]); access.ReleaseTracking(attempted[i]); attempted.RemoveAt(i); } complete=false; }
    internal void ReleaseAfterCommit() { if (!complete) throw new InvalidOperationException("Incomplete restoration cannot be committed."); foreach (var entity in attempted) access.ReleaseTracking(entity); attempted.Clear(); complete=false; }
    internal void ReleaseTrackingForShutdown() { foreach (var entity in attempted) access.ReleaseTracking(entity); attempted.Clear(); complete=false; }
}
