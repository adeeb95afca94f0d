/*
 * Checks whether large-station construction cells are free, and whether a roofed station's pit may
 * be dug. A probe reports a cell Unavailable when its chunk is not loaded or the player lacks
 * build-or-break access. Otherwise the cell is Clear only with an empty fluid layer, no leaves,
 * air or a block with replaceability of at least 6000, and no block entity. Check collects the
 * Blocked cells, and any Unavailable cell makes its result fail. The excavation checks stop at the
 * first cell that is not Clear.
 */
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

/// <summary>Live space and excavation checks for large-station construction sites.</summary>
internal static class LargeSinglePlacementSpace
{
    /// <summary>
    /// Returns true only if every cell was probed and none is blocked. The obstacles array lists
    /// the blocked positions even when an unloaded or unclaimed cell caused the failure.
    /// </summary>
    internal static bool Check(ICoreAPI api, IPlayer player, ConstructionSiteState site, out BlockPos[] obstacles)
    {
        LargeSingleSiteGeometry geometry = LargeSingleSiteAssets.Geometry(api, site);
        BlockPos origin = ConstructionSiteGeometry.Origin(site);
        List<BlockPos> found = new();
        bool authoritative = true;
        foreach (CollisionCell cell in geometry.PlacementCells)
        {
            BlockPos pos = LargeSingleSiteGeometry.World(cell, origin);
            LargePlacementCellState state = Probe(api, player, pos);
            if (state == LargePlacementCellState.Unavailable) authoritative = false; else if (state == LargePlacementCellState.Blocked) found.Add(pos);
        }
        obstacles = found.ToArray();
        return authoritative && found.Count == 0;
    }

    /// <summary>True only for an unstarted roofed candidate.</summary>
    internal static bool NeedsExcavation(ConstructionSiteState site)
        => site.ProfileCode == "large-single-roofed-station"
        && site.Phase == ConstructionCompletionPhase.Candidate && site.Refund is null && site.Built.Count == 0;

    // Maps a world position into the unrotated station frame and tests it against the excavation design.
    internal static bool IsPitCell(ConstructionSiteState site, BlockPos position)
    {
        if (site.ProfileCode != "large-single-roofed-station" || position.dimension != site.Dimension) return false;
        // This is the offset from the site anchor; for example, position (105, 64, 98) with site
        // (100, 64, 100) gives raw (5, 0, -2).
        CollisionCell raw = new(position.X - site.X, position.Y - site.Y, position.Z - site.Z);
        // Heading 3 rotates by 5, and heading 0 rotates by 0 rather than 8.
        CollisionCell local = LargeSingleSiteGeometry.Rotate(raw, (8 - site.Heading) % 8);
        // The plan revision is passed along, so the excavation shape follows the site's revision.
        return LargeSingleStructureDesign.InStationExcavation(local.X, local.Y, local.Z, site.PlanRevision);
    }
    internal static bool DeferPitCell(ConstructionSiteState site, BlockPos position)
        => NeedsExcavation(site) && IsPitCell(site, position);
    /// <summary>
    /// True only for a deferred pit cell that has a placement record, probes Clear for excavation,
    /// and holds a block the installer would accept over the recorded original code.
    /// </summary>
    internal static bool DeferredAssemblyClear(ICoreAPI api, IPlayer player, ConstructionSiteState site, BlockPos position)
    {
        if (!DeferPitCell(site, position)) return false;
        // Placement cells are matched by raw offset from the anchor, not by the rotated frame.
        ConstructionPlacementCell target = site.Placement?.Cells.FirstOrDefault(c => c.X == position.X - site.X && c.Y == position.Y - site.Y && c.Z == position.Z - site.Z);
        if (target is null || ProbeExcavation(api, player, position, site.SiteId) != LargePlacementCellState.Clear) return false;
        Block block = api.World.BlockAccessor.GetBlock(position);
        return ConstructionPlacementInstaller.MayInstall(target.OriginalCode, block.Code?.ToString() ?? string.Empty, block.Replaceable, ConstructionPlacementOccupant.None, false);
    }

    /// <summary>Rejects any altered or obstructed hole cell before excavation begins.</summary>
    internal static bool ExcavationClear(ICoreAPI api, IPlayer player, ConstructionSiteState site, Action<BlockPos, LargePlacementCellState> rejected = null)
    {
        // A site that needs no excavation passes without any probing.
        if (!NeedsExcavation(site)) return true;
        LargeSingleSiteGeometry geometry = LargeSingleSiteAssets.Geometry(api, site);
        BlockPos origin = ConstructionSiteGeometry.Origin(site);
        foreach (CollisionCell cell in geometry.ExcavationCells)
        {
            BlockPos position = LargeSingleSiteGeometry.World(cell, origin);
            LargePlacementCellState state = ProbeExcavation(api, player, position, site.SiteId);
            if (state != LargePlacementCellState.Clear)
            {
                // Only the first failing cell is reported before returning.
                rejected?.Invoke(position, state);
                return false;
            }
        }
        return true;
    }

    internal static LargePlacementCellState ProbeExcavation(ICoreAPI api, IPlayer player, BlockPos pos, string siteId)
    {
        IBlockAccessor accessor = api.World.BlockAccessor;
        if (accessor.GetChunkAtBlockPos(pos) is null || !api.World.Claims.TryAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak)) return LargePlacementCellState.Unavailable;
        Block removed = accessor.GetBlock(pos, BlockLayersAccess.Fluid);
        // A cell holding this site's own block entity, with nothing in the fluid layer, counts as
        // clear, so the site block does not block its own excavation.
        if (removed.Id == 0 && accessor.GetBlockEntity(pos) is BlockEntityConstructionSite site && site.SiteId == siteId) return LargePlacementCellState.Clear;
        return Probe(api, player, pos);
    }

    internal static LargePlacementCellState Probe(ICoreAPI api, IPlayer player, BlockPos pos)
    {
        IBlockAccessor accessor = api.World.BlockAccessor;
        if (accessor.GetChunkAtBlockPos(pos) is null || !api.World.Claims.TryAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak)) return LargePlacementCellState.Unavailable;
        Block block = accessor.GetBlock(pos);
        // Fluid in the cell or leaves block it regardless of replaceability; any other solid block
        // passes only at a replaceability of 6000 or more.
        bool clear = accessor.GetBlock(pos, BlockLayersAccess.Fluid).Id == 0
            && block.BlockMaterial != EnumBlockMaterial.Leaves && (block.Id == 0 || block.Replaceable >= 6_000)
            && accessor.GetBlockEntity(pos) is null;
        return clear ? LargePlacementCellState.Clear : LargePlacementCellState.Blocked;
    }
}
