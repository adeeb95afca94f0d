/*
 * Builds an immutable plan for removing one completed structure node from a route without editing
 * the route passed in. TryPrepare checks that the tool's construction site agrees with the node
 * the route has bound to it. It also checks that no cabin, station dependants or non-approach
 * built-in cables block the removal. It then edits a copy and returns false unless that copy still
 * forms a valid record. A plan captures the input revision and motion sequence, a deep clone of
 * the site, the spools to hand back and the proposed remaining route.
 */
using ProtoBuf;
using System.Linq;

namespace GondolaCableCar;

/// <summary>Immutable same-station structure removal with proposed post-remove topology.</summary>
internal sealed record LargeSingleStructureRemoval(
    string RouteId,
    long Revision,
    long MotionSequence,
    ConstructionSiteState Source,
    int CableSpools,
    LargeSingleRouteRecord Remaining)
{
    /// <summary>Prepares removal without mutating the exact route declared by the tool.</summary>
    internal static bool TryPrepare(
        LargeSingleRouteRecord route,
        ConstructionSiteState site,
        out LargeSingleStructureRemoval plan)
    {
        plan = null;
        // A revision of long.MaxValue is refused because the copy's revision is incremented below.
        // Any cabin that exists or still carries an entity id also refuses removal.
        if (route == null || !LargeSingleTopology.ValidRecord(route)
            || route.Revision == long.MaxValue || route.Cabin.Exists
            || route.Cabin.EntityId != 0L || site.Phase != ConstructionCompletionPhase.Complete
            || !CompletedConstructionData.Valid(site)) return false;
        // An id absent from the route leaves node null; the null-conditional carries that into
        // boundSite, so the next check rejects it.
        LargeSingleNode node = route.Nodes.SingleOrDefault(n => n.Id == site.SiteId);
        ConstructionSiteState boundSite = node?.Construction;
        // The route's own node must match the tool's site field by field. Removal is refused while
        // the node has controls or while any node names this site as its station.
        if (boundSite == null || boundSite.Phase != ConstructionCompletionPhase.Complete
            || !CompletedConstructionData.Valid(boundSite)
            || !LargeSingleWorld.BlockEntityLargeSingleStructureOwns(boundSite, site)
            || LargeSingleStructureDesign.For(node.Kind, -1).Code != site.ProfileCode
            || node.X != site.X || node.Y != site.Y || node.Z != site.Z
            || node.Dimension != site.Dimension || node.Heading != site.Heading
            || node.StationId != site.StationId || node.StationSide != site.StationSide
            || node.Controls.Count != 0
            || route.Nodes.Any(n => n.StationId == site.SiteId)) return false;
        // Built-in cables touching the node are tolerated only when they join an approach pair;
        // any other built-in link blocks removal.
        if (route.Cables.Any(c => c.BuiltIn && (c.NodeAId == node.Id || c.NodeBId == node.Id)
            && !LargeSingleTopology.IsApproach(
                route.Nodes.Single(n => n.Id == c.NodeAId),
                route.Nodes.Single(n => n.Id == c.NodeBId))))
            return false;
        // Only player-laid cables touching the node return spools, and the total must fit the
        // plan's int field.
        long spools = route.Cables.Where(c => !c.BuiltIn && (c.NodeAId == node.Id || c.NodeBId == node.Id))
            .Sum(c => c.CableSpoolCount);
        if (spools > int.MaxValue) return false;
        // Every edit below acts on the copy, so the identifiers and revision captured into the
        // plan come from the input as it was.
        LargeSingleRouteRecord remaining = route.Copy();
        remaining.Nodes.RemoveAll(n => n.Id == node.Id);
        remaining.Cables.RemoveAll(c => c.NodeAId == node.Id || c.NodeBId == node.Id);
        // Pending stop requests for the removed node would otherwise point at a missing node.
        remaining.Cabin.RequestedStopNodeIds.RemoveAll(id => id == node.Id);
        remaining.Revision++;
        if (!LargeSingleTopology.ValidRecord(remaining)) return false;
        // The plan keeps the input revision while remaining carries one more, for example 7 and 8.
        plan = new LargeSingleStructureRemoval(
            route.Id, route.Revision, route.MotionSequence,
            ProtoBuf.Serializer.DeepClone(site), (int)spools, remaining);
        return true;
    }
}
