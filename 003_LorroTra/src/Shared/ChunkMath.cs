/*
 * Converts between chunk keys and block cuboids for land claims, splits chunk sets into rectangles
 * and connected pieces, and answers questions about a claim's areas. A key packs chunk X into the
 * high 32 bits and chunk Z into the low 32. The other methods decode keys through Key, X and Z.
 * ToAreas turns the rectangles from ToRects into cuboids, and ChunkCount caches the size of
 * TouchedChunks per claim object. CreatureOwnerName keeps localized creature kind names in a
 * shared cache.
 */
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace LorroTra.Shared;

/// <summary>
/// Helpers to translate between chunk coordinates (one chunk = 32x32 blocks, key = (cx, cz))
/// and the cuboid Areas used by VS land claims. Claims are stored in Area cuboids.
/// </summary>
public static class ChunkMath
{
    public const int Size = 32;

    /// <summary>
    /// The shift uses Size, which happens to equal 32, the width of an int. cz is cast to uint so a
    /// negative Z fills only the low half instead of sign-extending over X. Example: Key(1, -1) is
    /// 0x1_FFFFFFFF, and X gives back 1 while Z gives back -1.
    /// </summary>
    public static long Key(int cx, int cz) => ((long)cx << Size) | (uint)cz;
    public static int X(long key) => (int)(key >> Size);
    public static int Z(long key) => (int)(uint)key;

    /// <summary>
    /// The max chunk edges are one past the last chunk, so Area(0, 0, 2, 1, h) spans blocks x 0..64
    /// and z 0..32, over the full height 0..mapSizeY.
    /// </summary>
    public static Cuboidi Area(int cx0, int cz0, int cx1, int cz1, int mapSizeY) =>
        new Cuboidi(cx0 * Size, 0, cz0 * Size, cx1 * Size, mapSizeY, cz1 * Size);

    public static Cuboidi Area(long key, int mapSizeY) => Area(X(key), Z(key), X(key) + 1, Z(key) + 1, mapSizeY);

    /// <summary>Decompose chunk set into maximal, non-overlapping, exact-cover rectangles (greedy scan).</summary>
    public static List<(int x0, int z0, int x1, int z1)> ToRects(IEnumerable<long> chunks)
    {
        // Duplicate keys collapse here, and chunks leave this set as rectangles cover them.
        var remaining = new HashSet<long>(chunks);
        var order = new List<long>(remaining);
        // Seeds run Z first, then X, so each live seed is the uncovered chunk with the lowest Z
        // and then the lowest X, and its rectangle only grows toward larger X and Z.
        order.Sort((a, b) => Z(a) != Z(b) ? Z(a).CompareTo(Z(b)) : X(a).CompareTo(X(b)));
        var result = new List<(int, int, int, int)>();
        foreach (long seed in order)
        {
            // A chunk already covered by an earlier rectangle cannot seed a new one.
            if (!remaining.Contains(seed)) continue;
            int x0 = X(seed), z0 = Z(seed);
            int x1 = x0 + 1;
            while (remaining.Contains(Key(x1, z0))) x1++;
            int z1 = z0 + 1;
            // Adds full rows of the first row's width until a row has a gap. Example: for chunks
            // (0,0), (1,0) and (0,1), the seed (0,0) widens to x1 = 2, but row z = 1 lacks (1,1).
            // That gives (0,0,2,1), and (0,1) later becomes (0,1,1,2).
            while (true)
            {
                bool row = true;
                for (int x = x0; x < x1 && row; x++) row = remaining.Contains(Key(x, z1));
                if (!row) break;
                z1++;
            }
            for (int z = z0; z < z1; z++)
                for (int x = x0; x < x1; x++) remaining.Remove(Key(x, z));
            result.Add((x0, z0, x1, z1));
        }
        return result;
    }

    public static List<Cuboidi> ToAreas(IEnumerable<long> chunks, int mapSizeY)
    {
        var areas = new List<Cuboidi>();
        foreach (var (x0, z0, x1, z1) in ToRects(chunks)) areas.Add(Area(x0, z0, x1, z1, mapSizeY));
        return areas;
    }

    /// <summary>4-connected components, largest first.</summary>
    public static List<HashSet<long>> Components(IEnumerable<long> chunks)
    {
        var remaining = new HashSet<long>(chunks);
        var result = new List<HashSet<long>>();
        while (remaining.Count > 0)
        {
            long seed;
            // Any leftover chunk can seed the next component; HashSet order is not defined, so
            // equal-sized components have no fixed order.
            using (var e = remaining.GetEnumerator()) { e.MoveNext(); seed = e.Current; }
            var comp = new HashSet<long> { seed };
            var stack = new Stack<long>();
            stack.Push(seed);
            remaining.Remove(seed);
            while (stack.Count > 0)
            {
                long c = stack.Pop();
                int x = X(c), z = Z(c);
                // Removing a neighbour from remaining both marks it visited and keeps each chunk
                // in exactly one component; diagonal neighbours do not connect.
                foreach (long n in new[] { Key(x + 1, z), Key(x - 1, z), Key(x, z + 1), Key(x, z - 1) })
                    if (remaining.Remove(n)) { comp.Add(n); stack.Push(n); }
            }
            result.Add(comp);
        }
        result.Sort((a, b) => b.Count.CompareTo(a.Count));
        return result;
    }

    /// <summary>True when the set forms a single 4-connected component.</summary>
    public static bool IsConnected(ICollection<long> set)
    {
        // Empty and single-chunk sets count as connected.
        if (set.Count <= 1) return true;
        var seen = new HashSet<long>();
        var stack = new Stack<long>();
        using (var e = set.GetEnumerator()) { e.MoveNext(); stack.Push(e.Current); seen.Add(e.Current); }
        while (stack.Count > 0)
        {
            long c = stack.Pop();
            int x = X(c), z = Z(c);
            foreach (long n in new[] { Key(x + 1, z), Key(x - 1, z), Key(x, z + 1), Key(x, z - 1) })
                if (set.Contains(n) && seen.Add(n)) stack.Push(n);
        }
        return seen.Count == set.Count;
    }

    /// <summary>Is the claim made of whole chunks (32/32/32 multiples, full-height 0..MapSizeY)?</summary>
    public static bool TryGetChunks(LandClaim claim, int mapSizeY, out HashSet<long> chunks)
    {
        chunks = new HashSet<long>();
        foreach (var a in claim.Areas)
        {
            // Returns false at the first misaligned area, leaving chunks partly filled. An area
            // must span from 0 or lower up to at least mapSizeY. Example: x 32..96 yields chunk X
            // 1 and 2.
            if (a.MinX % Size != 0 || a.MaxX % Size != 0 || a.MinZ % Size != 0 || a.MaxZ % Size != 0) return false;
            if (a.MinY > 0 || a.MaxY < mapSizeY) return false;
            for (int x = a.MinX / Size; x < a.MaxX / Size; x++)
                for (int z = a.MinZ / Size; z < a.MaxZ / Size; z++)
                    chunks.Add(Key(x, z));
        }
        return chunks.Count > 0;
    }

    /// <summary>
    /// Runs the same alignment test as TryGetChunks without building the set.
    /// </summary>
    public static bool IsAligned(LandClaim claim, int mapSizeY)
    {
        if (claim.Areas.Count == 0) return false;
        foreach (var a in claim.Areas)
            if (a.MinX % Size != 0 || a.MaxX % Size != 0 || a.MinZ % Size != 0 || a.MaxZ % Size != 0 || a.MinY > 0 || a.MaxY < mapSizeY)
                return false;
        return true;
    }

    /// <summary>Memoised chunk counts per claim, recomputed when the claim's area signature changes.</summary>
    private static readonly ConditionalWeakTable<LandClaim, CountEntry> Counts = new();

    /// <summary>Per-claim answer with its footprint signature.</summary>
    private sealed class CountEntry { public long Sig; public int Count; }

    /// <summary>Chunks a claim touches (partial ones counted whole).</summary>
    public static int ChunkCount(LandClaim claim)
    {
        long sig = claim.Areas.Count;
        // Only X and Z corners feed the signature, since touched chunks do not depend on height.
        foreach (var a in claim.Areas) sig = sig * 1000003L + a.MinX * 73856093L ^ a.MinZ * 19349663L ^ a.MaxX * 83492791L ^ a.MaxZ * 2654435761L;
        // A new entry starts with Sig = sig + 1, so the first call always mismatches and computes
        // the count. The weak table lets the entry die with its claim.
        var e = Counts.GetValue(claim, _ => new CountEntry { Sig = sig + 1 });
        // Locking the entry keeps concurrent callers from pairing a new Sig with an old Count.
        lock (e)
        {
            if (e.Sig != sig)
            {
                e.Count = TouchedChunks(claim).Count;
                e.Sig = sig;
            }
            return e.Count;
        }
    }

    /// <summary>Every chunk a claim touches, partial or not.</summary>
    public static HashSet<long> TouchedChunks(LandClaim claim)
    {
        var chunks = new HashSet<long>();
        foreach (var a in claim.Areas)
        {
            if (a.SizeX <= 0 || a.SizeZ <= 0) continue;
            // Max edges are exclusive, so the last block is Max - 1. Example: an area with MinX -1
            // and MaxX 31 touches chunk X -1 and 0.
            for (int cx = FloorDiv(a.MinX); cx <= FloorDiv(a.MaxX - 1); cx++)
                for (int cz = FloorDiv(a.MinZ); cz <= FloorDiv(a.MaxZ - 1); cz++)
                    chunks.Add(Key(cx, cz));
        }
        return chunks;
    }

    /// <summary>
    /// Plain integer division truncates toward zero and would map -1 to chunk 0. Flooring maps it
    /// to -1.
    /// </summary>
    private static int FloorDiv(int v) => (int)Math.Floor(v / (double)Size);

    /// <summary>Does a claim overlap this chunk, ignoring height.</summary>
    public static bool Touches(LandClaim claim, int cx, int cz) =>
        claim.Intersects2d(new HorRectanglei(cx * Size, cz * Size, cx * Size + Size, cz * Size + Size));

    /// <summary>
    /// Uses the larger of the X and Z differences, so (0,0) to (3,-5) is 5.
    /// </summary>
    public static int Distance(int ax, int az, int bx, int bz) => Math.Max(Math.Abs(ax - bx), Math.Abs(az - bz));

    /// <summary>Cached localized creature names, per language and item code.</summary>
    private static readonly Dictionary<(string lang, string code), string> KindCache = new();

    /// <summary>Name of the creature owning a claim, with its name tag if it has one.</summary>
    public static string? CreatureOwnerName(IWorldAccessor world, LandClaim c, string lang)
    {
        // Yields a name only for entity-owned claims whose entity is found in the world; otherwise
        // null.
        var e = c.OwnedByEntityId != 0 ? world.GetEntityById(c.OwnedByEntityId) : null;
        if (e == null) return null;
        string code = e.Code.Domain + ":item-creature-" + e.Code.Path;
        string kind;
        // The cache is shared across callers, so reads and inserts happen under one lock.
        lock (KindCache)
        {
            if (!KindCache.TryGetValue((lang, code), out kind!))
                KindCache[(lang, code)] = kind = Lang.GetMatchingL(lang, code);
        }
        string? nameTag = e.WatchedAttributes.GetTreeAttribute("nametag")?.GetString("name");
        // A non-empty name tag is appended after the kind, separated by a space.
        return string.IsNullOrEmpty(nameTag) ? kind : kind + " " + nameTag;
    }
}
