/*
 * Stores the cells a construction site will occupy, each as an offset from the site origin plus
 * the block code expected there, in a protobuf-serialised record. Valid bounds and deduplicates
 * the cells against a given site, and Same compares two records cell by cell.
 */
namespace GondolaCableCar;

using ProtoBuf;
using Vintagestory.API.MathTools;

[ProtoContract]
internal sealed class ConstructionPlacementRecord
{
    /// <summary>
    /// Valid accepts only schema 1.
    /// </summary>
    [ProtoMember(1)] internal int Schema { get; set; } = 1;
    [ProtoMember(2)] internal List<ConstructionPlacementCell> Cells { get; set; } = new();

    /// <summary>
    /// Requires 1 to 16384 cells, with offsets within ±128 on X and Z and ±256 on Y, and no
    /// repeated offset. Each cell needs a namespaced code of at most 256 characters, and absolute
    /// coordinates that fit in int, computed in long so the checks cannot overflow. The
    /// controller's offset must be one of the cells.
    /// </summary>
    internal bool Valid(ConstructionSiteState site)
    {
        if (Schema != 1 || Cells == null || Cells.Count is < 1 or > 16384) return false;
        var unique = new HashSet<(int X, int Y, int Z)>();
        foreach (var c in Cells)
        {
            if (c == null || Math.Abs((long)c.X) > 128 || Math.Abs((long)c.Y) > 256 ||
                Math.Abs((long)c.Z) > 128 || !unique.Add((c.X, c.Y, c.Z)) ||
                string.IsNullOrWhiteSpace(c.OriginalCode) || c.OriginalCode.Length > 256 ||
                !c.OriginalCode.Contains(':') ||
                (long)site.X + c.X < int.MinValue || (long)site.X + c.X > int.MaxValue ||
                (long)site.Y + c.Y < int.MinValue || (long)site.Y + c.Y > int.MaxValue ||
                (long)site.Z + c.Z < int.MinValue || (long)site.Z + c.Z > int.MaxValue)
                return false;
        }
        BlockPos controller = ConstructionSiteGeometry.Controller(site);
        return unique.Contains((controller.X - site.X, controller.Y - site.Y, controller.Z - site.Z));
    }

    internal BlockPos[] Positions(ConstructionSiteState site) => Cells.Select(c => c.Position(site)).ToArray();

    /// <summary>
    /// Comparison is order-sensitive over offsets and codes. Two nulls count as the same, one null
    /// as different.
    /// </summary>
    internal static bool Same(ConstructionPlacementRecord? a, ConstructionPlacementRecord? b)
        => a != null && b != null
            ? a.Schema == b.Schema && a.Cells.Count == b.Cells.Count &&
                a.Cells.Zip(b.Cells).All(pair => pair.First.X == pair.Second.X &&
                    pair.First.Y == pair.Second.Y && pair.First.Z == pair.Second.Z &&
                    pair.First.OriginalCode == pair.Second.OriginalCode)
            : ReferenceEquals(a, b);
}

[ProtoContract]
internal sealed class ConstructionPlacementCell
{
    [ProtoMember(1)] internal int X { get; set; }
    [ProtoMember(2)] internal int Y { get; set; }
    [ProtoMember(3)] internal int Z { get; set; }
    [ProtoMember(4)] internal string OriginalCode { get; set; } = "";

    /// <summary>
    /// Plain int addition, relying on Valid having checked that the sums fit.
    /// </summary>
    internal BlockPos Position(ConstructionSiteState site)
        => new(site.X + X, site.Y + Y, site.Z + Z, site.Dimension);
}
