using System.Collections.Generic;
using System.Linq;

namespace GondolaCableCar;

/// <summary>
/// Which dormant cabins wait on which chunk columns: a cabin is woken when a column of its footprint
/// loads. Tracking a cabin again replaces its columns.
/// </summary>
internal sealed class VirtualTransportWakeIndex
{
    private readonly Dictionary<long, (int X, int Z)[]> cabins = new();
    private readonly Dictionary<(int X, int Z), HashSet<long>> columns = new();

    internal void Track(long cabinId, (int X, int Z)[] footprint)
    {
        Remove(cabinId);
        if (footprint.Length == 0) return;
        cabins[cabinId] = footprint;
        foreach (var column in footprint)
        {
            if (!columns.TryGetValue(column, out var set)) columns[column] = set = new();
            set.Add(cabinId);
        }
    }

    internal void Remove(long cabinId)
    {
        if (!cabins.Remove(cabinId, out var footprint)) return;
        foreach (var column in footprint)
        {
            if (columns.TryGetValue(column, out var set) && set.Remove(cabinId) && set.Count == 0) columns.Remove(column);
        }
    }

    /// <summary>A copy, so callers may wake cabins (and untrack them) while iterating.</summary>
    internal long[] At(int chunkX, int chunkZ) =>
        columns.TryGetValue((chunkX, chunkZ), out var set) ? set.ToArray() : [];

    internal void Clear()
    {
        cabins.Clear();
        columns.Clear();
    }
}
