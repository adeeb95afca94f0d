/*
 * Turns a server-side structure placement request into a new construction site. Handle takes the
 * construction profile from the held item and the requested code, and rejects unavailable,
 * wrong-mode or low-durability cases. It then hands cabin, utility, medium loop and large single
 * profiles to their own placement handlers. Remaining small and medium profiles are planned
 * against the player's stored planner selection, a walk back through earlier sites, and a snapshot
 * of available sites in the same dimension. Only then are claims checked, the site placed and the
 * selection rewritten. Contains is a separate, tolerant hit test against a set of boxes.
 */
namespace GondolaCableCar;

using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

internal static class ConstructionInteractionGeometry
{
    /// <summary>
    /// Returns true when the hit point lies inside any box widened by 1/1024 on every side, so
    /// points on a face or a hair outside it still count; NaN or infinite coordinates always fail,
    /// and an empty box set returns false.
    /// </summary>
    internal static bool Contains(IEnumerable<Cuboidf> boxes, Vec3d hit)
    {
        if (!double.IsFinite(hit.X) || !double.IsFinite(hit.Y) || !double.IsFinite(hit.Z)) return false;
        const double Tolerance = 1.0 / 1024.0;
        foreach (Cuboidf b in boxes)
            if (hit.X >= b.X1 - Tolerance && hit.X <= b.X2 + Tolerance &&
                hit.Y >= b.Y1 - Tolerance && hit.Y <= b.Y2 + Tolerance &&
                hit.Z >= b.Z1 - Tolerance && hit.Z <= b.Z2 + Tolerance) return true;
        return false;
    }
}

internal static class ConstructionKitPlacement
{
    /// <summary>
    /// Maps an item code of the form gondolacablecar:plan-X to the profile X by cutting the
    /// five-character "plan-" prefix; another domain, another prefix, an unknown suffix or a null
    /// stack all yield null.
    /// </summary>
    internal static ConstructionProfile Profile(ItemStack stack)
    {
        AssetLocation code = stack?.Collectible?.Code;
        return code?.Domain == "gondolacablecar" && code.Path.StartsWith("plan-", StringComparison.Ordinal) &&
               ConstructionProfiles.All.TryGetValue(code.Path[5..], out ConstructionProfile profile) ? profile : null;
    }

    /// <summary>
    /// A route planner takes its profile from the client-requested code through TryPlanner, with
    /// null treated as empty; any other item ignores the request and uses the medium loop kit
    /// profile, falling back to the plan item lookup.
    /// </summary>
    internal static ConstructionProfile RequestedProfile(ItemStack stack, string requested)
        => stack?.Collectible is ItemRoutePlanner
            ? ConstructionProfiles.TryPlanner(requested ?? "", out ConstructionProfile planner) ? planner : null
            : ItemMediumLoopKit.Profile(stack) ?? Profile(stack);

    internal static StructurePlacementResultMessage Handle(IServerPlayer player, StructurePlacementRequestMessage message, GondolaRouteManager manager)
    {
        ItemSlot held = player.InventoryManager.ActiveHotbarSlot;
        ConstructionProfile profile = RequestedProfile(held?.Itemstack, message.ConstructionProfileCode);
        BlockSelection confirmed = ConstructionPlacementPlanning.Confirmation(message);
        GondolaCableCarModSystem api = GondolaCableCarModSystem.For(player.Entity.World);
        ConstructionSiteWorld sites = api?.ConstructionSites;
        // Each failure path returns a message-only result with Success left false; the held slot,
        // a profile, a confirmed target, a writable site store and a matching dimension are all
        // required before any later check.
        if (profile is null || confirmed is null || sites?.Writable != true || held is null || message.Dimension != player.Entity.Pos.Dimension)
            return Id("Construction placement is not available.");
        if (held.Itemstack?.Collectible is ItemMediumLoopKit && player.WorldData.CurrentGameMode != EnumGameMode.Creative)
            return Id("Complete Medium loop kits are available only in Creative. Use the route planner to build in Survival.");
        // In Survival, full-cost profiles need at least 10 durability on the held item; Creative
        // skips this check.
        if (profile.FullMaterialCost && player.WorldData.CurrentGameMode != EnumGameMode.Creative && RoutePlannerDurability.Remaining(held.Itemstack) < 10)
            return Id("The route planner needs at least 10 durability to place a construction site.");
        // Dispatch order matters: cabin output is tested first, then utility codes, medium loop
        // codes and large single kinds, and only profiles matching none of these reach the
        // small/medium planning below.
        if (profile.Output == ConstructionOutput.Cabin)return CabinConstructionPlacement.Handle(player, message, profile, confirmed, sites, manager.Config);
        if (ConstructionUtilities.IsUtility(profile.Code)) return ConstructionUtilityPlacement.Handle(player, message, sites, manager.Config, confirmed);
        if (MediumLoopConstructionProfiles.ByCode.ContainsKey(profile.Code)) return MediumConstructionPlacementHandler.Handle(player, message, profile, confirmed, api, sites);
        if (LargeSingleConstructionAssembly.TryKind(profile.Code, out _)) return LargeSingleConstructionPlacement.Handle(player, message, profile, confirmed, api, sites);
        PlannerSelection selected = GondolaUtil.ReadPlannerSelection(player.Entity);
        ConstructionSiteState previousSite = ConstructionPlanning.Selected(player.Entity);
        // Parsed as (previous site exists and its system is 2 or 3) or (the planner attribute's
        // system is Large); either case rejects the request.
        if (previousSite is not null && ConstructionPlanning.SystemOf(previousSite) is 2 or 3 ||
            player.Entity.WatchedAttributes.GetTreeAttribute("gondolacablecarPlanner")?.GetInt("system") == PlannerSystem.Large)
            return Id("Medium loop and back-and-forth/small construction cannot be combined.");
        // A stored selection that names a site which no longer resolves is dropped and reread, so
        // planning starts without it instead of failing.
        if (ConstructionPlanning.IsSite(selected) && previousSite is null)
        {
            GondolaUtil.ClearPlannerSelection(player.Entity);
            selected = GondolaUtil.ReadPlannerSelection(player.Entity);
        }
        if (previousSite is not null && previousSite.Dimension != message.Dimension)
        {
            GondolaUtil.ClearPlannerSelection(player.Entity);
            return Id("The previous planning point is in another dimension. Selection cleared.");
        }
        SmallCircuitRecord selectedSmall = api?.SmallCircuits?.FindStructure(selected.NodeId ?? "");
        RouteRecord selectedRoute = manager.GetRouteForNode(selected.RouteId ?? "", selected.NodeId ?? "");
        if (previousSite?.Phase == ConstructionCompletionPhase.Complete && selectedSmall is null && selectedRoute is null)
            return Id("The selected completed structure is no longer available.");
        // Walks back from the previous site through its station id, or its planned previous id,
        // until a built small structure or medium route is found; the visited set stops cycles,
        // and an empty id or an unknown site ends the walk.
        ConstructionSiteState scan = previousSite;
        var visited = new HashSet<string>(StringComparer.Ordinal);
        while (scan is not null && selectedSmall is null && selectedRoute is null && visited.Add(scan.SiteId))
        {
            string id = string.IsNullOrEmpty(scan.StationId) ? scan.PlannedPreviousId : scan.StationId;
            if (string.IsNullOrEmpty(id)) break;
            selectedSmall = api?.SmallCircuits?.FindStructure(id);
            selectedRoute = manager.GetRouteForNode("", id);
            scan = sites.Find(id);
        }
        // Small and medium systems stay apart: a small profile cannot follow a medium site or
        // route, and a medium profile cannot follow a small site or circuit.
        if (previousSite is not null && ConstructionProfiles.All[previousSite.ProfileCode].Small != profile.Small ||
            profile.Small && selectedRoute is not null || !profile.Small && selectedSmall is not null)
            return Id("Small and medium cable systems cannot be combined.");
        // A set selection that resolved to no site, circuit or route is stale, so it is cleared
        // rather than planned from.
        if (selected.IsSet && previousSite is null && selectedSmall is null && selectedRoute is null)
        {
            GondolaUtil.ClearPlannerSelection(player.Entity);
            return Id("The previous planning point is no longer available. Selection cleared.");
        }
        // The new site gets a random 32-hex-digit id plus the owner and the requested position;
        // the planners below may move it or set its station ids.
        ConstructionSiteState site = ConstructionSiteState.Create(profile, Guid.NewGuid().ToString("N"));
        site.OwnerUid = player.PlayerUID; site.X = message.X; site.Y = message.Y; site.Z = message.Z; site.Dimension = message.Dimension;
        // Only sites that pass ConstructionPlanning.Available and share the new site's dimension
        // feed the planning views.
        ConstructionSiteState[] siteSnapshot = sites.Snapshot()
            .Where(s => ConstructionPlanning.Available(s) && s.Dimension == site.Dimension).ToArray();
        bool planned;
        if (profile.Small)
        {
            if (api?.SmallCircuits?.Writable != true) return Id("Small circuit data is not available.");
            var viewSmall = ConstructionPlanning.SmallView(selectedSmall, siteSnapshot);
            // A circuit locked by an ongoing cabin operation cannot be extended until the lock
            // clears.
            if (selectedSmall is not null && (api.SmallPlacement?.IsLocked(selectedSmall.CircuitId) ?? false))
                return Id("Wait for the current cabin operation to finish.");
            SmallStructureRecord selectedStructure = viewSmall.Structures.FirstOrDefault(s => s.Id == selected.NodeId);
            // On failure the planner supplies the message and whether the selection should also be
            // cleared.
            planned = ConstructionPlacementPlanning.Small(site, viewSmall, selectedStructure, confirmed.Face, message.PlacementYaw, manager.Config, out string text, out bool clear);
            if (!planned)
            {
                if (clear) GondolaUtil.ClearPlannerSelection(player.Entity);
                return Id(text);
            }
        }
        else
        {
            RouteRecord view = ConstructionPlanning.MediumView(selectedRoute, siteSnapshot, manager.Config);
            RouteNodeRecord selectedNode = view.FindNode(selected.NodeId ?? "");
            // The node resolver checks the merged view first, then any existing route that
            // contains the id.
            planned = ConstructionPlacementPlanning.Medium(site, view, selectedNode, confirmed.Face, message.PlacementYaw, manager.Config, id => view.FindNode(id) ?? manager.GetRouteForNode("", id)?.FindNode(id), out string text, out bool clear);
            if (!planned)
            {
                if (clear) GondolaUtil.ClearPlannerSelection(player.Entity);
                return Id(text);
            }
        }
        // Planning may have snapped the site to a station port, so the final position must still
        // match the target the client confirmed.
        if (!message.MatchesResolvedTarget(site.X, site.Y, site.Z))
            return Id("The planned station port has changed. Select the placement again.");
        // The anchor's position comes first from a construction site controller, then from a
        // medium node, then from a small structure; if none is found, the claim check is skipped.
        string anchorId = string.IsNullOrEmpty(site.StationId) ? site.PlannedPreviousId : site.StationId;
        ConstructionSiteState completeAnchor = sites.Find(anchorId);
        RouteNodeRecord mediumAnchor = manager.GetRouteForNode("", anchorId)?.FindNode(anchorId);
        SmallStructureRecord smallAnchor = api?.SmallCircuits?.FindStructure(anchorId)?.Structures
            .FirstOrDefault(s => s.Id == anchorId);
        BlockPos anchorPos = completeAnchor is not null ? ConstructionSiteGeometry.Controller(completeAnchor) :
            mediumAnchor?.BlockPosition ?? (smallAnchor is null ? null : new BlockPos(smallAnchor.X, smallAnchor.Y, smallAnchor.Z, smallAnchor.Dimension));
        if (anchorPos is not null && !player.Entity.World.Claims.TryAccess(player, anchorPos, EnumBlockAccessFlags.BuildOrBreak))
            return Id("You do not have build access to the planning point.");
        // This is the only step that places the site; every earlier return places nothing.
        if (!sites.TryPlaceResolved(player, held, site, confirmed, manager.Config))
            return Id("The construction site could not be placed. Check its space, reach and build permissions.");
        // After a small turnaround, the selection moves to the structure that
        // PlanningAfterPlacement picks: an unrefunded site with that id if one exists, otherwise
        // that structure on the built circuit. Every other placement selects the new site.
        if (profile.Small && ConstructionSiteGeometry.SmallRecord(site).Kind == SmallStructureKind.Turnaround)
        {
            SmallStructureRecord added = SmallStructurePlacement.PlanningAfterPlacement(
                ConstructionPlanning.SmallView(selectedSmall, sites.Snapshot()), ConstructionSiteGeometry.SmallRecord(site));
            ConstructionSiteState selectedSite = sites.Find(added.Id);
            if (selectedSite is not null && selectedSite.Refund is null) ConstructionPlanning.WriteSelection(player.Entity, selectedSite);
            else { SmallCircuitRecord selectedCircuit = api.SmallCircuits?.FindStructure(added.Id);
                if (selectedCircuit is not null) SmallStructurePlacement.Select(player.Entity, selectedCircuit.CircuitId, added.Id, added); }
        }
        else ConstructionPlanning.WriteSelection(player.Entity, site);
        return new StructurePlacementResultMessage { Success = true };
    }

    /// <summary>
    /// Builds a failure result that carries only the message text.
    /// </summary>
    internal static StructurePlacementResultMessage Id(string text) => new() { Message = text };
}
