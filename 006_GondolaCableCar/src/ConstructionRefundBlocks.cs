/*
 * Clears the blocks an unfinished construction site still owns in its reserved footprint, and
 * reports whether any remain. Both RemoveUnfinished and Gone go through CanClean. CanClean
 * requires a registered valid site that is still in the Building phase, with a refund that is
 * Retained or Eligible. RemoveUnfinished also refuses to start while any footprint chunk is
 * unloaded, so removal never runs over a partly loaded footprint.
 */
using gondolacablecar.backend.support;
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar
{
    internal static class ConstructionRefundBlocks
    {
        internal static bool RemoveUnfinished(IBlockAccessor blocks, ConstructionSiteState site, BlockPos[] footprint)
        {
            if (!CanClean(site) ||
                footprint.Any(p => blocks.GetChunkAtBlockPos(p) == null))
            {
                return false;
            }
            BlockPos master = ConstructionSiteGeometry.Controller(site);
            // Sorting on the bool puts false before true, so the controller position is handled
            // last. The sort is stable, so the other positions keep their footprint order.
            // ForgetProof runs at every position, whether owned or not.
            foreach (BlockPos position in footprint.OrderBy(p => p.Equals(master)))
            {
                if (Owned(blocks, position, site)) {
                    blocks.SetBlock(0, position);
                }
                ConstructionPlacementInstaller.ForgetProof(blocks, position, site);
            }
            // The result is measured again rather than assumed; it is false if any position is
            // still owned or a chunk has unloaded meanwhile.
            return Gone(blocks, site, footprint);
        }

        internal static bool Gone(
            IBlockAccessor blocks,
            ConstructionSiteState site,
            BlockPos[] footprint)
            => CanClean(site) && footprint.All(p => blocks.GetChunkAtBlockPos(p) != null && !Owned(blocks, p, site));

        private static bool CanClean(ConstructionSiteState site)
            => ConstructionSiteRegistry.ValidSite(site) &&
               site.Phase == ConstructionCompletionPhase.Building &&
               site.Refund is { Phase: ConstructionRefundPhase.Retained or ConstructionRefundPhase.Eligible };

        private static bool Owned(IBlockAccessor blocks, BlockPos position, ConstructionSiteState site)
        {
            if (position.dimension != site.Dimension) return false;
            // && binds tighter than ||, so a position also counts as owned when OwnsInterrupted
            // says so, even without a matching block entity. The dimension check returns early
            // before either branch.
            return blocks.GetBlockEntity(position) is BlockEntityConstructionSite entity &&
                   entity.SiteId == site.SiteId &&
                   entity.Controller?.Equals(ConstructionSiteGeometry.Controller(site)) == true ||
                   ConstructionPlacementInstaller.OwnsInterrupted(blocks, position, site);
        }
    }
}
