/*
 * Splits an arbitrary-size box into per-cell pieces and maintains filler blocks in the
 * neighbouring cells that an owner block claims. Cut and Cells decide which cell offsets a box
 * covers and the local cuboid in each. Sync and SyncCarried then place, share or release fillers
 * at those offsets relative to the owner, while Release hands a filler to its first sharer when
 * the owner lets go. Write and Read turn the held offset list into a semicolon-separated string
 * and back. Offset (0,0,0) is the owner's own cell and never gets a filler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib;

/// <summary>
/// Arbitrary-size ownership. Each box is cut into unit pieces, each with its own cell-local 0..1 cuboid.
/// Cells per axis: floor(lo+s) .. ceil(hi-s), s=1/32.
/// </summary>
public static class AutoBoxes
{
    public const string FillerCode = "universaldisplaylib:autoboxesfiller";

    /// <summary>
    /// Tolerance used by Cells: a box edge lying within 1/32 past a cell boundary does not claim
    /// that extra cell.
    /// </summary>
    public const float Slack = 0.03125f;
    /// <summary>
    /// Optional hook consulted by Valid when the owner's block entity is not an IAutoBoxesOwner.
    /// </summary>
    public static Func<IBlockAccessor, BlockPos, bool>? OwnerStillValid;

    /// <summary>
    /// Pieces thinner than this on any axis are dropped by Cut.
    /// </summary>
    private const float Eps = 0.0001f;

    public static Action<BlockPos, Cuboidf, bool>? CarriedSeen;

    /// <summary>Cut a box into unit pieces keyed by offset. No side effects.</summary>
    public static Dictionary<(int X, int Y, int Z), Cuboidf> Cut(Cuboidf? box)
    {
        Dictionary<(int, int, int), Cuboidf> result = [];
        if (box == null) return result;
        (int x0, int x1) = Cells(box.X1, box.X2);
        (int y0, int y1) = Cells(box.Y1, box.Y2);
        (int z0, int z1) = Cells(box.Z1, box.Z2);
        for (int x = x0; x < x1; x++)
            for (int y = y0; y < y1; y++)
                for (int z = z0; z < z1; z++)
                {
                    // The first and last cells keep the raw box edge even when it pokes up to
                    // Slack outside the cell. For example, X1=-0.02 with X2=1.0 gives the single
                    // cell 0, with cx1=-0.02 rather than being clamped to 0.
                    float cx1 = (x == x0 ? box.X1 : Math.Max(box.X1, x)) - x, cx2 = (x == x1 - 1 ? box.X2 : Math.Min(box.X2, x + 1)) - x;
                    float cy1 = (y == y0 ? box.Y1 : Math.Max(box.Y1, y)) - y, cy2 = (y == y1 - 1 ? box.Y2 : Math.Min(box.Y2, y + 1)) - y;
                    float cz1 = (z == z0 ? box.Z1 : Math.Max(box.Z1, z)) - z, cz2 = (z == z1 - 1 ? box.Z2 : Math.Min(box.Z2, z + 1)) - z;
                    if (cx2 - cx1 <= Eps || cy2 - cy1 <= Eps || cz2 - cz1 <= Eps) continue;
                    result[(x, y, z)] = new Cuboidf(cx1, cy1, cz1, cx2, cy2, cz2);
                }
        return result;
    }
    static (int lo, int hi) Cells(float v1, float v2)
    {
        // Example: 0.2..2.5 gives lo=floor(0.23125)=0 and hi=ceil(2.46875)=3, so cells 0, 1 and 2.
        // A collapsed span such as 0.99..1.01 (lo=1, hi=1) falls back to the single cell holding
        // the midpoint, floor(1.0)=1.
        int lo = (int)Math.Floor(v1 + Slack), hi = (int)Math.Ceiling(v2 - Slack);
        return hi > lo ? (lo, hi) : ((int)Math.Floor((v1 + v2) / 2f), (int)Math.Floor((v1 + v2) / 2f) + 1);
    }

    /// <summary>Whole box translated by -offset.</summary>
    public static Cuboidf Whole(Cuboidf box, (int X, int Y, int Z) offset) => box.OffsetCopy(-offset.X, -offset.Y, -offset.Z);

    /// <summary>The piece of the box on the cell at the given offset: at most 1, empty if none.</summary>
    public static Cuboidf[] PieceAt(Cuboidf? box, (int X, int Y, int Z) offset) =>
        box != null && Cut(box).TryGetValue(offset, out Cuboidf? piece) ? [piece] : [];

    /// <summary>
    /// Keeps held offsets that are still wanted and still owned or shared, and releases the rest.
    /// Each missing offset is then claimed in one of two ways: by joining as a sharer on a filler
    /// whose other owner still hosts an IAutoBoxesOwner, or by placing a new filler where both the
    /// solid and fluid layers are empty. Occupied cells are skipped, so the returned list may be
    /// shorter than wanted. If the filler block is not registered, only the kept offsets are
    /// returned.
    /// </summary>
    public static List<(int, int, int)> Sync(IWorldAccessor world, BlockPos owner,
        IEnumerable<(int, int, int)> wanted, IEnumerable<(int, int, int)> held)
    {
        HashSet<(int, int, int)> want = new(wanted.Where(o => o != (0, 0, 0)));
        List<(int, int, int)> done = [];
        foreach (var o in held ?? [])
        {
            if (want.Contains(o) && IsOurs(world, owner, o)) done.Add(o);
            else Release(world, owner, o);
        }
        var fillerBlock = world.GetBlock(new AssetLocation(FillerCode));
        if (fillerBlock == null) return done;
        foreach (var o in want)
        {
            if (done.Contains(o)) continue;
            var pos = owner.AddCopy(o.Item1, o.Item2, o.Item3);
            var ba = world.BlockAccessor;
            if (ba.GetBlockEntity(pos) is BEAutoBoxesFiller ent &&
                ent.Owner != null && !ent.Owner.Equals(owner) &&
                ba.GetBlockEntity(ent.Owner) is IAutoBoxesOwner)
            {
                ent.AddSharer(owner);
                done.Add(o);
            }
            else if (ba.GetBlock(pos, BlockLayersAccess.Solid).Id == 0 &&
                ba.GetBlock(pos, BlockLayersAccess.Fluid).Id == 0)
            {
                ba.SetBlock(fillerBlock.Id, pos);
                (ba.GetBlockEntity(pos) as BEAutoBoxesFiller)?.SetOwner(owner, null, false);
                done.Add(o);
            }
        }
        return done;
    }

    /// <summary>
    /// An IAutoBoxesOwner counts as valid outright. Otherwise the hook decides, and without a hook
    /// any block entity at the owner position counts.
    /// </summary>
    internal static bool Valid(IBlockAccessor ba, BlockPos owner) => ba.GetBlockEntity(owner) is IAutoBoxesOwner
        || (OwnerStillValid?.Invoke(ba, owner) ?? ba.GetBlockEntity(owner) != null);

    /// <summary>
    /// Scans the whole cube of ±reach (15³ cells at the default of 7) instead of a held list,
    /// releasing every unwanted offset; offsets beyond reach are not touched. Wanted cells this
    /// owner already holds get the box and solid flag refreshed. Other wanted cells are filled only
    /// if empty, with no sharing.
    /// </summary>
    public static void SyncCarried(IWorldAccessor world, BlockPos owner, Cuboidf? box, bool solid = false, int reach = 7)
    {
        HashSet<(int, int, int)> want = new(Cut(box).Keys.Where(o => o != (0, 0, 0)));
        var ba = world.BlockAccessor;
        for (int x = -reach; x <= reach; x++)
            for (int y = -reach; y <= reach; y++)
                for (int z = -reach; z <= reach; z++)
                    if (!want.Contains((x, y, z)) && (x, y, z) != (0, 0, 0)) Release(world, owner, (x, y, z));
        var fillerBlock = world.GetBlock(new AssetLocation(FillerCode));
        if (fillerBlock == null) return;
        foreach (var o in want)
        {
            var pos = owner.AddCopy(o.Item1, o.Item2, o.Item3);
            if (ba.GetBlockEntity(pos) is BEAutoBoxesFiller ent && ent.Owner?.Equals(owner) == true) { ent.SetOwner(owner, box, solid); continue; }
            if (ba.GetBlock(pos, BlockLayersAccess.Solid).Id != 0 ||
                ba.GetBlock(pos, BlockLayersAccess.Fluid).Id != 0) continue;
            ba.SetBlock(fillerBlock.Id, pos);
            (ba.GetBlockEntity(pos) as BEAutoBoxesFiller)?.SetOwner(owner, box, solid);
        }
    }

    public static void ReleaseAll(IWorldAccessor world, BlockPos owner, IEnumerable<(int, int, int)> held)
    {
        foreach (var o in held ?? []) Release(world, owner, o);
    }

    /// <summary>
    /// True if the filler at the offset is owned by, or shared with, this owner.
    /// </summary>
    static bool IsOurs(IWorldAccessor world, BlockPos owner, (int, int, int) o)
    {
        var ent = world.BlockAccessor.GetBlockEntity(owner.AddCopy(o.Item1, o.Item2, o.Item3)) as BEAutoBoxesFiller;
        return ent != null && (ent.Owner?.Equals(owner) == true || ent.HasSharer(owner));
    }

    /// <summary>
    /// A sharer only drops its share. An owner with no sharers clears the cell to air; otherwise
    /// the first sharer becomes the owner with a cleared box. Fillers belonging to anyone else are
    /// left untouched.
    /// </summary>
    private static void Release(IWorldAccessor world, BlockPos owner, (int, int, int) o)
    {
        BlockPos pos = owner.AddCopy(o.Item1, o.Item2, o.Item3);
        if (world.BlockAccessor.GetBlockEntity(pos) is not BEAutoBoxesFiller ent) return;
        if (ent.HasSharer(owner))
        {
            ent.RemoveSharer(owner);
            return;
        }
        if (ent.Owner?.Equals(owner) != true) return;
        BlockPos? heir = ent.TakeFirstSharer();
        if (heir == null) world.BlockAccessor.SetBlock(0, pos);
        else
        {
            var fillerBlock = world.GetBlock(new AssetLocation(FillerCode));
            if (fillerBlock != null &&
                world.BlockAccessor.GetBlock(pos).Id != fillerBlock.Id)
                world.BlockAccessor.ExchangeBlock(fillerBlock.Id, pos);
            (world.BlockAccessor.GetBlockEntity(pos) as BEAutoBoxesFiller)?.SetOwner(heir, null, false);
        }
    }

    /// <summary>Offsets as "x,y,z;x,y,z;...".</summary>
    public static string Write(IEnumerable<(int, int, int)> held) =>
        string.Join(";", (held ?? []).Select(o => $"{o.Item1},{o.Item2},{o.Item3}"));

    /// <summary>
    /// Null or empty text yields an empty list, and parts without three integers are skipped. For
    /// example, "1,0,0;bad;0,2,0" gives (1,0,0) and (0,2,0).
    /// </summary>
    public static List<(int, int, int)> Read(string text)
    {
        List<(int, int, int)> result = [];
        foreach (string part in (text ?? "").Split(';'))
        {
            string[] p = part.Split(',');
            if (p.Length == 3 && int.TryParse(p[0], out int x) && int.TryParse(p[1], out int y) && int.TryParse(p[2], out int z))
                result.Add((x, y, z));
        }
        return result;
    }
}
