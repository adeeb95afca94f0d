namespace GondolaCableCar;

/// <summary>A chunk column, by chunk coordinates (block coordinate / chunk size).</summary>
internal readonly record struct ChunkColumn(int X, int Z);

/// <summary>
/// The chunk columns a route keeps loaded: the column of a block and the square window of columns
/// around one.
/// </summary>
internal static class OperationalChunkWindow
{
    internal const int ChunkSize = 32;

    internal static ChunkColumn AtBlock(double x, double z) =>
        new((int)Math.Floor(x / ChunkSize), (int)Math.Floor(z / ChunkSize));

    internal static IEnumerable<ChunkColumn> Around(ChunkColumn center, int radius = 1)
    {
        for (int x = center.X - radius; x <= center.X + radius; x++)
            for (int z = center.Z - radius; z <= center.Z + radius; z++)
                yield return new ChunkColumn(x, z);
    }
}

/// <summary>
/// Result of a lease change: Transitioned when the column's first reference was taken (it must be
/// loaded and retained) or its last one dropped (its release must be scheduled); Generation is the
/// lease's generation after the change.
/// </summary>
internal readonly record struct ChunkLeaseTransition(bool Transitioned, long Generation);

/// <summary>
/// Reference counts of the leased chunk columns. Each change of a column's lease bumps its
/// generation, so a load or a scheduled release that finishes late can tell it is stale.
/// </summary>
internal sealed class ChunkLeaseReferenceIndex
{
    private sealed class Lease
    {
        internal int Count;
        internal long Generation;
        internal bool Ready;
        internal bool PendingRelease;
    }

    private readonly Dictionary<ChunkColumn, Lease> leases = new();
    private long nextGeneration;

    internal int ReferencedCount => leases.Values.Count(lease => lease.Count > 0);

    internal ChunkLeaseTransition Acquire(ChunkColumn chunk)
    {
        if (!leases.TryGetValue(chunk, out Lease? lease))
        {
            lease = new Lease { Count = 1, Generation = ++nextGeneration };
            leases[chunk] = lease;
            return new ChunkLeaseTransition(true, lease.Generation);
        }
        lease.Count++;
        if (lease.Count > 1) return new ChunkLeaseTransition(false, lease.Generation);
        // Taken again while its release was pending: the new generation cancels that release; a
        // column that never finished loading is loaded again.
        lease.PendingRelease = false;
        lease.Generation = ++nextGeneration;
        return new ChunkLeaseTransition(!lease.Ready, lease.Generation);
    }

    internal ChunkLeaseTransition Release(ChunkColumn chunk)
    {
        if (!leases.TryGetValue(chunk, out Lease? lease) || lease.Count == 0)
            return new ChunkLeaseTransition(false, lease?.Generation ?? 0);
        lease.Count--;
        if (lease.Count > 0) return new ChunkLeaseTransition(false, lease.Generation);
        lease.PendingRelease = true;
        lease.Generation = ++nextGeneration;
        return new ChunkLeaseTransition(true, lease.Generation);
    }

    internal void MarkReady(ChunkColumn chunk, long generation)
    {
        if (leases.TryGetValue(chunk, out Lease? lease) && lease.Count > 0 && lease.Generation == generation)
            lease.Ready = true;
    }

    internal bool IsReady(ChunkColumn chunk) =>
        leases.TryGetValue(chunk, out Lease? lease) && lease.Count > 0 && lease.Ready;

    internal bool IsPendingRelease(ChunkColumn chunk, long generation) =>
        leases.TryGetValue(chunk, out Lease? lease) && lease.PendingRelease && lease.Generation == generation;

    internal void CompleteRelease(ChunkColumn chunk, long generation)
    {
        if (IsPendingRelease(chunk, generation)) leases.Remove(chunk);
    }

    internal int GetReferenceCount(ChunkColumn chunk) =>
        leases.TryGetValue(chunk, out Lease? lease) ? lease.Count : 0;

    internal void Clear() => leases.Clear();
}
