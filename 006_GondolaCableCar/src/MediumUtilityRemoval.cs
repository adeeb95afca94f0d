/*
 * Finds the construction sites whose Medium loop utilities belong to structures being removed. It
 * refuses the removal while any of them is mid-completion or fails the ownership check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GondolaCableCar
{
    /// <summary>Removal waits for any target-tick utility decision.</summary>
    internal static class MediumUtilityRemoval
    {
        internal static ConstructionSiteState[] Select(MediumCircuitRecord source,
            IEnumerable<string> removed, IEnumerable<ConstructionSiteState> sites)
        {
            // ToDictionary throws if two removed structures share an id.
            var owners = source.Structures.Where(s => removed.Contains(s.Id)).ToDictionary(s => s.Id);
            // Sites with no refund count as not complete and are included; only fully refunded
            // ones are skipped.
            var attached = sites.Where(s => s.UtilityMediumLoop && owners.ContainsKey(s.StationId) &&
                s.Refund?.Phase != ConstructionRefundPhase.Complete).ToArray();
            if (attached.Any(s => !MediumCeilingUtilities.Owns(owners[s.StationId], s) ||
                s.Phase is not (ConstructionCompletionPhase.None or ConstructionCompletionPhase.Complete)))
                throw new InvalidOperationException("A Medium station utility is still completing or has inconsistent ownership.");
            return attached;
        }
    }
}
