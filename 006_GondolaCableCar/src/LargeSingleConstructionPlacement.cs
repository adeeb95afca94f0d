/*
 * Checks a client's request to place a Huge construction site and, when every check passes, places
 * it on the server. The player's planner selection is read and then matched to a node in the Large
 * store. If there is no direct match, the code walks up the chain of selected construction sites
 * until it finds one. From that anchor and the sites in the request's dimension it builds a
 * planning view. That view resolves the new site's position, which must equal the requested
 * position. The predecessor's claim is checked, the site is placed, and the new site becomes the
 * player's selection so the next placement chains from it.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

internal static class LargeSingleConstructionPlacement
{
    internal static StructurePlacementResultMessage Handle(IServerPlayer player,
        StructurePlacementRequestMessage request, ConstructionProfile profile, BlockSelection confirmation,
        GondolaCableCarModSystem mod, ConstructionSiteWorld sites)
    {
        // The null-conditional compared with true rejects both a missing LargeWorld and one that
        // is not writable.
        if (!LargeSingleAvailability.Planner || mod.LargeWorld?.Writable != true)
        {
            return Reject("Huge planning is not available.");
        }
        var selection = GondolaUtil.ReadPlannerSelection(player.Entity);
        var selected = ConstructionPlanning.Selected(player.Entity);
        // Having no selected site passes; only a selected site from another cable system is
        // refused.
        if (selected is not null && ConstructionPlanning.SystemOf(selected) != PlannerSystem.Large)
        {
            return Reject("Huge, Medium and Small cable systems cannot be combined.");
        }
        var anchor = mod.LargeWorld.Store.FindNode(selection.NodeId ?? string.Empty);
        // A site-type selection with no resolvable selected site is stale, so it is cleared and
        // reset to default, which leaves IsSet false for the checks below.
        if (ConstructionPlanning.IsSite(selection) && selected is null)
        {
            GondolaUtil.ClearPlannerSelection(player.Entity);
            selection = default;
        }
        if (selection.IsSet && selected is null && anchor is null)
        {
            return Reject("Select a Huge planning point, or clear the previous selection.");
        }
        var view = selected;
        // Walks parent links: the station id if set, otherwise the planned previous id. The loop
        // stops when a parent is a store node, the parent site is unknown, or a SiteId repeats.
        // Example: site A has parent site B, and B's parent is node C; after two steps the anchor
        // is C.
        var visited = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        while (anchor is null && view is not null && visited.Add(view.SiteId))
        {
            var parentId = string.IsNullOrEmpty(view.StationId) ? view.PlannedPreviousId : view.StationId;
            if (string.IsNullOrEmpty(parentId))
            {
                break;
            }
            anchor = mod.LargeWorld.Store.FindNode(parentId);
            view = sites.Find(parentId);
        }
        var planning = LargeSinglePlanning.View(
            anchor, sites.Snapshot().Where(s => s.Dimension == request.Dimension));
        // The previous structure must be present in this filtered planning view, not merely in the
        // store.
        var previous = planning.Find(selection.NodeId ?? string.Empty);
        if (selection.IsSet && previous is null)
        {
            return Reject("The selected Huge structure is no longer available.");
        }
        // The "N" format gives a 32-digit hex id with no hyphens.
        var state = ConstructionSiteState.Create(profile, Guid.NewGuid().ToString("N"));
        state.OwnerUid = player.PlayerUID;
        state.X = request.X;
        state.Y = request.Y;
        state.Z = request.Z;
        state.Dimension = request.Dimension;
        if (!LargeSinglePlanning.Resolve(state, planning, previous, confirmation.Face,
                request.PlacementYaw, mod.Config, out var resolveReason))
        {
            return Reject(resolveReason);
        }
        // Resolve writes the final position into state, so a mismatch means the server resolved a
        // different port than the client showed.
        if (!request.MatchesResolvedTarget(state.X, state.Y, state.Z))
        {
            return Reject("The Huge station port changed. Select the placement again.");
        }
        // The claim check uses the same parent rule as the walk above: station first, then the
        // planned previous id.
        var predecessorId = string.IsNullOrEmpty(state.StationId) ? state.PlannedPreviousId : state.StationId;
        var predecessor = planning.Find(predecessorId);
        if (predecessor is not null &&
            !player.Entity.World.Claims.TryAccess(player, predecessor.Origin, EnumBlockAccessFlags.BuildOrBreak))
        {
            return Reject("You do not have build access to the Huge planning point.");
        }
        if (!sites.TryPlaceResolved(player, player.InventoryManager.ActiveHotbarSlot, state, confirmation,
                mod.Config))
        {
            return Reject("The construction site could not be placed. Check its space, reach and build permissions.");
        }
        ConstructionPlanning.WriteSelection(player.Entity, state);
        return new StructurePlacementResultMessage { Success = true };
    }

    /// <summary>
    /// Success keeps its default of false, so any message built here is a failure.
    /// </summary>
    internal static StructurePlacementResultMessage Reject(string reason)
    {
        return new StructurePlacementResultMessage { Message = reason };
    }
}
