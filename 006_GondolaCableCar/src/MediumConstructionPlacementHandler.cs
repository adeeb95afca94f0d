/*
 * Handles a player's request, on the server, to place a medium-loop construction site. It rejects
 * the request when the store cannot be written or the selection belongs to another planner system.
 * It then follows the selected site's links to the stored circuit being extended and builds a
 * planning view from that circuit and the confirmed sites in the dimension. Placement resolution,
 * claim access, corridor clearance and the actual placement run in that order. On success the
 * planner selection advances, and a creative complete kit resumes completion at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

internal static class MediumConstructionPlacementHandler
{
    internal static StructurePlacementResultMessage Handle(IServerPlayer player,
        StructurePlacementRequestMessage message, ConstructionProfile profile, BlockSelection confirmation,
        GondolaCableCarModSystem mod, ConstructionSiteWorld sites)
    {
        MediumCircuitStore? store = mod.MediumCircuits;
        if (store?.Writable != true) return Rejected("Medium loop data is unavailable.");
        PlannerSelection selection = GondolaUtil.ReadPlannerSelection(player.Entity);
        ConstructionSiteState? selected = ConstructionPlanning.Selected(player.Entity);
        if (selected != null && ConstructionPlanning.SystemOf(selected) != PlannerSystem.Medium)
            return Rejected("Medium loop, back-and-forth and small construction cannot be combined.");
        MediumCircuitRecord? previous = store.FindStructure(selection.NodeId ?? "");
        // A selection that is set must resolve either to a selected site or to a stored structure.
        if (selection.IsSet && selected == null && previous == null) return Rejected("Select a medium loop planning point, or clear the previous selection.");
        ConstructionSiteState? previousSite = selected;
        HashSet<string> seenSelections = new(StringComparer.Ordinal);
        // Follows site links until one names a stored structure, using the station id first and
        // otherwise the planned previous id. The visited set stops cycles, so two sites that name
        // each other end after two steps.
        while (previous == null && previousSite != null && seenSelections.Add(previousSite.SiteId))
        {
            string link = string.IsNullOrEmpty(previousSite.StationId)
                ? previousSite.PlannedPreviousId : previousSite.StationId;
            if (string.IsNullOrEmpty(link)) break;
            previous = store.FindStructure(link);
            previousSite = sites.Find(link);
        }
        if (previous is not null && VirtualTransportInteractionLocks.IsRouteLocked(
            player.Entity.World, false, previous.CircuitId))
            return Rejected("Wait for the current cabin operation to finish.");
        ConstructionSiteState[] confirmed = sites.Snapshot()
            .Where(s => ConstructionPlanning.Available(s) && s.Dimension == message.Dimension).ToArray();
        MediumCircuitRecord view = ConstructionPlanning.MediumLoopView(previous, confirmed);
        // Looks up the selection's node id in the view, not the link reached by the walk.
        MediumLoopStructureRecord? previousRecord = view.Structures.FirstOrDefault(s => s.Id == selection.NodeId);
        ConstructionSiteState target = ConstructionSiteState.Create(profile, Guid.NewGuid().ToString("N"));
        target.OwnerUid = player.PlayerUID; target.X = message.X; target.Y = message.Y; target.Z = message.Z;
        target.Dimension = message.Dimension;
        // A creative complete kit needs creative mode and a held kit whose profile matches.
        target.CreativeCompleteKit = player.WorldData.CurrentGameMode == EnumGameMode.Creative &&
            ItemMediumLoopKit.Profile(player.InventoryManager.ActiveHotbarSlot.Itemstack)?.Code == profile.Code;
        if (!MediumConstructionPlacement.Resolve(target, view, previousRecord, confirmation.Face, message.PlacementYaw, mod.Config, out string reason))
            return Rejected(reason);
        // Resolution may move the target, so the client must have confirmed exactly the
        // coordinates the server resolved.
        if (!message.MatchesResolvedTarget(target.X, target.Y, target.Z))
            return Rejected("The station attachment changed. Select the placement again.");
        // Claim access is also checked at the anchor: the station if the site is attached to one,
        // otherwise the planned previous point.
        string anchorId = string.IsNullOrEmpty(target.StationId) ? target.PlannedPreviousId : target.StationId;
        MediumLoopStructureRecord? anchor = view.Structures.FirstOrDefault(s => s.Id == anchorId);
        if (anchor != null && !player.Entity.World.Claims.TryAccess(player,
                new BlockPos(anchor.X, anchor.Y, anchor.Z, anchor.Dimension), EnumBlockAccessFlags.BuildOrBreak))
            return Rejected("You do not have build access to the planning point.");
        // The clearance check runs before the site is placed.
        if (!MediumConstructionClearance.Check((ICoreServerAPI)player.Entity.Api, player, target, mod))
            return Rejected("Clear the highlighted turnaround corridor before placing this construction site.");
        if (!sites.TryPlaceResolved(player, player.InventoryManager.ActiveHotbarSlot, target, confirmation, mod.Config))
            return Rejected("The construction site could not be placed. Check space, reach and build permissions.");
        MediumLoopStructureRecord placed = MediumLoopSiteGeometry.Record(target);
        // Adds the placed record to the local view so that PlanningAfterPlacement can find it.
        view.Structures.Add(placed);
        MediumLoopStructureRecord planningRecord = MediumConstructionPlacement.PlanningAfterPlacement(view, placed);
        // Uses the live site when one exists and otherwise the construction attached to the
        // record.
        ConstructionSiteState? planning = sites.Find(planningRecord.Id) ?? planningRecord.Construction;
        if (planning is not null) ConstructionPlanning.WriteSelection(player.Entity, planning);
        if (target.CreativeCompleteKit)
            sites.TryResumeCompletion(player, target.SiteId);
        return new() { Success = true };
    }

    internal static StructurePlacementResultMessage Rejected(string? text) => new() { Message = text };
}
