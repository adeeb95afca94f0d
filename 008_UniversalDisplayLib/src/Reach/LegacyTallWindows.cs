using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib.Reach;

/// <summary>
/// Tall windows used to be delivered as three vertical blocks (bottom, rim, segment). Newer worlds use one
/// tall block plus invisible auto-boxes. On upgrade it is not enough to replace/remove the single segment
/// block itself: extra covered cells may already have block entities, and another bottom/legacy-rim shape can
/// still face the player until the upgraded cells resolve and emit an auto-box angle change.
/// </summary>
public static class LegacyTallWindows
{
    private const int FirstLookMs = 500;
    private const int RetryMs = 2000;
    private const int MaxBelow = 7;

    public static bool IsLegacySegment(Block block) => block?.Attributes?["legacySegment"].AsBool() ?? false;

    // Server-only: the server converts the blocks.
    public static void Schedule(BEUniversalDisplay be)
    {
        // Clients return without scheduling, so only the server converts and drops items.
        if (be?.Api?.Side != EnumAppSide.Server) return;

        if (IsLegacySegment(be.Block))
        {
            be.RegisterDelayedCallback(_ => ConvertSegment(be), FirstLookMs);
            return;
        }

        be.RegisterDelayedCallback(_ => Adopt(be), FirstLookMs);
    }

    public static void Adopt(BEUniversalDisplay window)
    {
        var ba = window?.Api?.World?.BlockAccessor;
        // A callback can fire after the block was replaced; acting only when this entity still
        // sits at its position avoids touching a new block.
        if (ba is null || ba.GetBlockEntity(window.Pos) != window) return;

        // A streamed/unloaded chunk can temporarily hide covered cells; wait until all of them are loaded
        // instead of acting on a partial picture.
        var cells = window.CoveredCells().ToArray();
        if (cells.Any(at => ba.GetChunkAtBlockPos(at) is null))
        {
            window.RegisterDelayedCallback(_ => Adopt(window), RetryMs);
            return;
        }

        var refreshOrphans = false;
        foreach (var at in cells)
        {
            if (!IsLegacySegment(ba.GetBlock(at))) continue;

            // Drop the contents of the old segment before removing it so its inventory is not lost.
            DropContents(window.Api.World, at);
            // Block id 0 clears the cell; contents were already dropped so nothing is lost with
            // the entity.
            ba.SetBlock(0, at);
            refreshOrphans = true;
        }

        // Refresh the auto-boxes when a segment was removed or when any covered cell is not yet a filler
        // owned by this window.
        if (refreshOrphans ||
            cells.Any(at => ba.GetBlockEntity(at) is not BEAutoBoxesFiller f || f.Owner?.Equals(window.Pos) != true))
        {
            window.AutoBoxesAngleChanged();
            window.MarkDirty(false, null);
        }
    }

    public static void ConvertSegment(BEUniversalDisplay segment)
    {
        var world = segment?.Api?.World;
        var ba = world?.BlockAccessor;
        if (ba is null || ba.GetBlockEntity(segment.Pos) != segment) return;

        // Search for the bottom by loaded identity. Only a chunk that is not loaded proves the bottom
        // might still be missing.
        for (var below = 1; below <= MaxBelow; below++)
        {
            // Walks down at most MaxBelow (7) cells; a legacy segment met on the way is skipped,
            // so a stack of segments still reaches its bottom.
            var pos = segment.Pos.DownCopy(below);
            // An unloaded cell below means the bottom cannot be ruled out, so the whole search is
            // retried after RetryMs instead of deleting the segment.
            if (ba.GetChunkAtBlockPos(pos) is null)
            {
                segment.RegisterDelayedCallback(_ => ConvertSegment(segment), RetryMs);
                return;
            }
            if (IsLegacySegment(ba.GetBlock(pos)))
            {
                continue;
            }
            // A display below only counts if its covered cells include this segment's position;
            // otherwise the search stops and the segment is treated as orphaned.
            if (ba.GetBlockEntity(pos) is BEUniversalDisplay window &&
                window.CoveredCells().Any(at => at.Equals(segment.Pos)))
            {
                // Adopt does the removal and drop for this segment, so returning here avoids a
                // second drop or removal.
                Adopt(window);
                return;
            }
            // Any other block ends the search: the segment has no owning window below it.
            break;
        }

        world.Logger.Notification("[UniversalDisplayLib] Removed an old tall-window segment with no window below it at {0}.", segment.Pos);
        DropContents(world, segment.Pos);
        ba.SetBlock(0, segment.Pos);
    }

    private static void DropContents(IWorldAccessor world, BlockPos at)
    {
        if (world.BlockAccessor.GetBlockEntity(at) is not BEUniversalDisplay be || be.Inventory.Empty) return;
        // Items drop at the centre of the cell: (x+0.5, y+0.5, z+0.5).
        be.Inventory.DropAll(at.ToVec3d().Add(0.5, 0.5, 0.5));
    }
}
