/*
 * Keeps an index of sites that still need placement or completion, keyed by the chunk columns they
 * cover and by owner. Recovery fills it from the site world's snapshot at construction. It queues
 * a site whenever one of its columns loads or its owner starts playing. Queued ids are drained by
 * a one-shot callback, at most four per run, which reschedules itself while work remains. A
 * drained site is resumed only when its owner is online in the site's dimension. Dispose
 * unsubscribes from both events, cancels any pending callback and clears all state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

/// <summary>Sites awaiting completion, indexed by the chunk columns they cover and by owner.</summary>
internal sealed class ConstructionCompletionIndex
{
    /// <summary>
    /// Each site's owner and covered columns are kept so Remove can undo its entries in the other
    /// two maps.
    /// </summary>
    private readonly Dictionary<string, (string Owner, HashSet<(int X, int Z)> Columns)> sites = new(StringComparer.Ordinal);
    private readonly Dictionary<(int X, int Z), HashSet<string>> columns = new();
    private readonly Dictionary<string, HashSet<string>> owners = new(StringComparer.Ordinal);

    internal int Count => sites.Count;

    /// <summary>
    /// Eligible means no refund, not yet Complete, and either an unstarted site with a placement or
    /// valid completion data.
    /// </summary>
    internal static bool Eligible(ConstructionSiteState state)
        => state.Refund == null && state.Phase != ConstructionCompletionPhase.Complete
            && (state.Phase == ConstructionCompletionPhase.None && state.Placement != null
                || CompletedConstructionData.Valid(state));

    /// <summary>
    /// Returns true only for a newly indexed site. An already indexed site is not re-indexed, so
    /// its footprint is computed once. An ineligible site is removed.
    /// </summary>
    internal bool Update(ConstructionSiteState state, Func<BlockPos[]> footprint)
    {
        if (!Eligible(state))
        {
            Remove(state.SiteId);
            return false;
        }
        if (sites.ContainsKey(state.SiteId))
        {
            return false;
        }
        // Floor division maps block coordinates to 32-wide columns. X = -1 gives column -1, where
        // integer division would give 0, and X = 33 gives column 1.
        HashSet<(int X, int Z)> covered = footprint()
            .Select(p => ((int)Math.Floor(p.X / 32d), (int)Math.Floor(p.Z / 32d)))
            .ToHashSet();
        sites.Add(state.SiteId, (state.OwnerUid, covered));
        foreach (var column in covered)
        {
            if (!columns.TryGetValue(column, out HashSet<string> ids))
            {
                columns[column] = ids = new HashSet<string>(StringComparer.Ordinal);
            }
            ids.Add(state.SiteId);
        }
        if (!owners.TryGetValue(state.OwnerUid, out HashSet<string> owned))
        {
            owners[state.OwnerUid] = owned = new HashSet<string>(StringComparer.Ordinal);
        }
        owned.Add(state.SiteId);
        return true;
    }

    /// <summary>
    /// Returns a copy, so callers can queue ids while the index changes.
    /// </summary>
    internal string[] At(int x, int z)
        => columns.TryGetValue((x, z), out HashSet<string> ids) ? ids.ToArray() : Array.Empty<string>();

    internal string[] ForOwner(string uid)
        => owners.TryGetValue(uid, out HashSet<string> ids) ? ids.ToArray() : Array.Empty<string>();

    internal bool Contains(string id) => sites.ContainsKey(id);

    /// <summary>
    /// Drops the column and owner buckets once they become empty, so lookups of unused keys return
    /// an empty array.
    /// </summary>
    private void Remove(string id)
    {
        if (!sites.Remove(id, out var entry))
        {
            return;
        }
        foreach (var column in entry.Columns)
        {
            if (columns.TryGetValue(column, out HashSet<string> ids))
            {
                ids.Remove(id);
                if (ids.Count == 0)
                {
                    columns.Remove(column);
                }
            }
        }
        if (owners.TryGetValue(entry.Owner, out HashSet<string> owned))
        {
            owned.Remove(id);
            if (owned.Count == 0)
            {
                owners.Remove(entry.Owner);
            }
        }
    }

    internal void Clear()
    {
        sites.Clear();
        columns.Clear();
        owners.Clear();
    }
}

/// <summary>Resumes interrupted placements and completions once a site's area is loaded
/// or its owner joins, processing a few sites per tick while the owner is present.</summary>
internal sealed class ConstructionCompletionRecovery : IDisposable
{
    private readonly ICoreServerAPI api;
    private readonly ConstructionSiteWorld sites;
    /// <summary>
    /// Id of the registered drain callback, or 0 when none is pending.
    /// </summary>
    private long callback;
    private bool disposed;
    private readonly ConstructionCompletionIndex index = new();
    private readonly Queue<string> pending = new();
    /// <summary>
    /// Mirrors the ids in pending so each id is queued at most once.
    /// </summary>
    private readonly HashSet<string> queued = new(StringComparer.Ordinal);

    internal ConstructionCompletionRecovery(ICoreServerAPI api, ConstructionSiteWorld sites)
    {
        this.api = api;
        this.sites = sites;
        // The events are subscribed before indexing. If indexing throws, Dispose unsubscribes them
        // before the exception is rethrown.
        api.Event.ChunkColumnLoaded += Loaded;
        api.Event.PlayerNowPlaying += Joined;
        try
        {
            foreach (ConstructionSiteState state in sites.Snapshot())
            {
                Update(state);
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    internal void Update(ConstructionSiteState state)
    {
        // The footprint lambda runs only when the index actually adds the site.
        if (!disposed && index.Update(state, () =>
            ConstructionSiteGeometry.ReservedPositions(api, state, GondolaCableCarModSystem.For(api).Config)))
        {
            Queue(state.SiteId);
        }
    }

    private void Loaded(Vec2i pos, IWorldChunk[] chunks)
    {
        // The event gives chunk column coordinates, with Y standing for Z. These match the
        // 32-block column keys used by the index.
        foreach (string id in index.At(pos.X, pos.Y))
        {
            Queue(id);
        }
    }

    private void Joined(IServerPlayer player)
    {
        foreach (string id in index.ForOwner(player.PlayerUID))
        {
            Queue(id);
        }
    }

    internal void Queue(string id)
    {
        // Ignores unindexed ids and ids already waiting.
        if (disposed || !index.Contains(id) || !queued.Add(id))
        {
            return;
        }
        pending.Enqueue(id);
        Schedule();
    }

    private void Schedule()
    {
        if (!disposed && callback == 0 && pending.Count > 0)
        {
            // Registers a drain about 1 ms later, only when none is pending and work exists.
            callback = api.Event.RegisterCallback(_ => Drain(), 1);
        }
    }

    private void Drain()
    {
        // Cleared first, so the Schedule call in finally can register the next batch.
        callback = 0;
        if (disposed)
        {
            return;
        }
        try
        {
            // Caps work at four sites per callback. Ten queued ids are handled as 4, 4 and 2 over
            // three callbacks.
            for (int processed = 0; processed < 4 && pending.TryDequeue(out string id); processed++)
            {
                // Removed from queued before processing, so events fired meanwhile can queue the
                // id again.
                queued.Remove(id);
                if (!index.Contains(id))
                {
                    continue;
                }
                ConstructionSiteState state = sites.Find(id);
                if (state == null)
                {
                    continue;
                }
                // Without the owner online in the site's dimension, the id is dropped until a
                // later column load or join queues it again.
                IPlayer owner = api.World.AllOnlinePlayers.FirstOrDefault(p =>
                    p.PlayerUID == state.OwnerUid && p.Entity.Pos.Dimension == state.Dimension);
                if (owner == null)
                {
                    continue;
                }
                // An unstarted site with a placement must resume its placement first. Completion
                // is then tried only with a creative kit or valid completion data.
                if ((state.Phase != ConstructionCompletionPhase.None || state.Placement == null
                        || sites.TryResumePlacement(owner, id, null))
                    && (state.CreativeCompleteKit || CompletedConstructionData.Valid(state)))
                {
                    sites.TryResumeCompletion(owner, id);
                }
            }
        }
        finally
        {
            // Reschedules even if processing threw, so the remaining queue is not stranded.
            Schedule();
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (disposed)
        {
            return;
        }
        disposed = true;
        api.Event.ChunkColumnLoaded -= Loaded;
        api.Event.PlayerNowPlaying -= Joined;
        if (callback != 0)
        {
            api.Event.UnregisterCallback(callback);
        }
        callback = 0;
        pending.Clear();
        queued.Clear();
        index.Clear();
    }
}
