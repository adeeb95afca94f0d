/*
 * Pairs each live land claim in the server world with a persisted ClaimRecord, matching claims by
 * object reference rather than by equality. Sync reconciles the two in-memory maps against the
 * world's claim list; Bind attaches a claim to a stored record or creates one. Save runs on each
 * world save: it refreshes every bound record's owner and footprint, deletes records no live claim
 * holds, and writes the store.
 */
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Persistence;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using LorroTra.Shared;

namespace LorroTra.Server;

public class ClaimRegistry
{
    readonly ICoreServerAPI sapi;
    readonly IModDataStore<ClaimsSaveData> store;
    /// <summary>
    /// Keyed by reference, so two claims that compare equal still get separate records.
    /// </summary>
    readonly Dictionary<LandClaim, ClaimRecord> byClaim =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Reverse index from record Id to claim; Bind, Forget and Sync keep it in step with byClaim.
    /// </summary>
    readonly Dictionary<string, LandClaim> byId = [];
    /// <summary>
    /// World time in ms of the last check; -1 until the first Sync.
    /// </summary>
    long lastSync = -1;
    public ClaimRegistry(ICoreServerAPI sapi)
    {
        this.sapi = sapi;
        store = ModDataStore.GetOrCreate<ClaimsSaveData>(
            sapi, "lorrotra", "claims", version: 1);
        store.Load();
        sapi.Event.GameWorldSave += Save;
    }
    public ClaimsSaveData Data => store.Data;
    public IEnumerable<(LandClaim, ClaimRecord)> All()
    {
        Sync();
        // The list is a snapshot, so callers may keep enumerating while the registry changes.
        return byClaim.Select(kv => (kv.Key, kv.Value)).ToList();
    }
    public void MarkDirty() => store.MarkDirty();
    public ClaimRecord Get(LandClaim claim)
    {
        Sync();
        // A claim the throttled Sync has not picked up yet is bound on demand.
        return byClaim.TryGetValue(claim, out var r) ? r : Bind(claim);
    }
    public LandClaim? Find(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        Sync();
        return byId.TryGetValue(id, out var c) ? c : null;
    }
    public void Forget(LandClaim claim)
    {
        if (!byClaim.Remove(claim, out var r)) return;
        byId.Remove(r.Id);
        // Removing the record from the store means a later claim cannot inherit it.
        if (store.Data.Records.Remove(r)) store.MarkDirty();
    }
    public void Touch(LandClaim claim)
    {
        var r = Get(claim);
        r.OwnerUid = claim.OwnedByPlayerUid ?? "";
        r.Footprint = [.. ChunkMath.TouchedChunks(claim)];
        if (r.Caps.Count > 0) store.MarkDirty();
    }
    void Sync(bool force = false)
    {
        var claims = sapi.World.Claims.All;
        var now = sapi.World.ElapsedMilliseconds;
        // Throttle: with equal counts and a last check 400 ms ago, nothing is done; a changed
        // count bypasses the wait.
        if (!force && byClaim.Count == claims.Count && now - lastSync < 1000) return;
        lastSync = now;
        // lastSync has already advanced, so an unchanged world is not rescanned for another
        // second.
        if (byClaim.Count == claims.Count && claims.All(byClaim.ContainsKey)) return;
        var live = new HashSet<LandClaim>(claims, ReferenceEqualityComparer.Instance);
        // Records of vanished claims stay in the store, so a claim that reappears can inherit
        // them.
        foreach (var gone in byClaim.Keys.Where(c => !live.Contains(c)).ToList())
        {
            byId.Remove(byClaim[gone].Id);
            byClaim.Remove(gone);
        }
        foreach (var claim in claims)
            if (!byClaim.ContainsKey(claim)) Bind(claim);
    }
    ClaimRecord Bind(LandClaim claim)
    {
        // Records already held by another claim are skipped.
        var bound = new HashSet<ClaimRecord>(byClaim.Values, ReferenceEqualityComparer.Instance);
        var footprint = ChunkMath.TouchedChunks(claim);
        var owner = claim.OwnedByPlayerUid ?? "";
        ClaimRecord? inherit = null;
        var best = 0;
        foreach (var r in store.Data.Records)
        {
            if (bound.Contains(r) || r.OwnerUid != owner) continue;
            // Counts shared chunks, e.g. stored {A,B,C} against current {B,C,D} gives 2; strict >
            // keeps the first on ties and never inherits with zero overlap.
            var n = r.Footprint.Count(footprint.Contains);
            if (n <= best) continue;
            inherit = r;
            best = n;
        }
        if (inherit is null)
        {
            inherit = new ClaimRecord
            {
                OwnerUid = owner,
                Footprint = [.. footprint],
            };
            store.Data.Records.Add(inherit);
        }
        byClaim[claim] = inherit;
        byId[inherit.Id] = claim;
        return inherit;
    }
    void Save()
    {
        // Forced so vanished claims are unbound before their records are pruned below.
        Sync(force: true);
        foreach (var (claim, r) in byClaim)
        {
            r.OwnerUid = claim.OwnedByPlayerUid ?? "";
            r.Footprint = [.. ChunkMath.TouchedChunks(claim)];
        }
        var bound = new HashSet<ClaimRecord>(byClaim.Values, ReferenceEqualityComparer.Instance);
        store.Data.Records.RemoveAll(r => !bound.Contains(r));
        store.MarkDirty();
        store.Save();
    }
}
