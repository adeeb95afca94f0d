/*
 * Probes a fixed, de-duplicated list of block positions along a cable for obstacles, a limited
 * number per call. Scanning moves from both ends of the list toward the middle and stops at an end
 * once 50 obstacles are known there, so only hits near each end are reported. Changed marks
 * positions for another probe. Refresh spends its budget on visible hits, then marked positions,
 * then the two ends, and records chunk columns that returned no answer. Callers repeat Refresh
 * while HasMoreWork is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal sealed class CableObstacleScan
{
    internal const int PerEnd = 50;
    internal const int ProbeBudget = 2048;
    private readonly List<BlockPos> positions;
    private readonly Dictionary<BlockPos, int> indices;
    private readonly SortedSet<int> obstacles = [];
    private readonly HashSet<int> dirty = [];
    internal readonly HashSet<ChunkColumn> MissingColumns = [];
    private int front;
    private int back;
    internal string Key { get; }
    internal string FirstNodeId { get; }
    internal double Sag { get; }
    internal bool HasMoreWork { get; private set; }
    internal long LastRequestMs { get; set; }
    internal int CandidateCount => positions.Count;

    internal CableObstacleScan(string key, string firstNodeId, double sag, IEnumerable<BlockPos> candidates)
    {
        Key = key;
        FirstNodeId = firstNodeId;
        Sag = sag;
        positions = [];
        indices = [];
        foreach (var pos in candidates)
        {
            // A duplicate keeps its first index, so index order follows the first occurrence of
            // each position.
            if (!indices.TryAdd(pos, positions.Count)) continue;
            positions.Add(pos);
        }
        back = positions.Count - 1;
    }

    internal void Changed(BlockPos pos)
    {
        // Positions outside the candidate list are ignored.
        if (indices.TryGetValue(pos, out var index)) dirty.Add(index);
    }

    internal List<BlockPos> Refresh(Func<BlockPos, bool?> isObstacle, int probeBudget = ProbeBudget)
    {
        MissingColumns.Clear();
        // A requested budget outside 128 to 2048 is clamped into that range.
        var budget = Math.Clamp(probeBudget, 128, ProbeBudget);
        bool? Probe(int index)
        {
            // Returns null both when the budget is spent and when the column has no answer; a null
            // result leaves the obstacle set unchanged.
            if (budget-- <= 0) return null;
            var value = isObstacle(positions[index]);
            if (value == null) MissingColumns.Add(OperationalChunkWindow.AtBlock(positions[index].X, positions[index].Z));
            else if (value.Value) obstacles.Add(index);
            else obstacles.Remove(index);
            return value;
        }
        foreach (var index in VisibleIndices().ToArray()) Probe(index);
        foreach (var index in dirty.ToArray())
        {
            if (budget <= 0) break;
            var value = Probe(index);
            if (value != null) dirty.Remove(index);
        }
        // Hits already found outside the unscanned window count toward each end's cap of 50.
        var frontHits = obstacles.Count(i => i < front);
        var backHits = obstacles.Count(i => i > back);
        // The front may use half of what remains; the back then takes everything left, including
        // any unused front share.
        var equalShare = Math.Max(0, budget / 2);
        for (var steps = 0; steps < equalShare && front <= back && frontHits < PerEnd; steps++, front++)
        {
            var value = Probe(front);
            // Breaking before the increment leaves this index to be probed again on the next call.
            if (value == null) break;
            if (value.Value) frontHits++;
        }
        while (back >= front && backHits < PerEnd && budget > 0)
        {
            var value = Probe(back);
            if (value == null) break;
            if (value.Value) backHits++;
            back--;
        }
        HasMoreWork = dirty.Count > 0 ||
            (front <= back && (frontHits < PerEnd || backHits < PerEnd));
        return VisibleIndices().Select(i => positions[i]).ToList();
    }

    private IEnumerable<int> VisibleIndices()
    {
        // The first 50 and last 50 obstacle indices, with overlap removed when there are fewer
        // than 100.
        return obstacles.Take(PerEnd).Concat(obstacles.Reverse().Take(PerEnd)).Distinct();
    }
}
