using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;
namespace GondolaCableCar; 

internal static class ConstructionUtilityNative {
    /// <summary>
    /// Removal is blocked while any utility site of the station without a refund is finalizing,
    /// complete or returning. If the mod system or the site list is missing, removal is allowed.
    /// </summary>
    internal static bool CanRemoveStation(IWorldAccessor world, string stationId) =>
        !(GondolaCableCarModSystem.For(world)?.ConstructionSites?.Snapshot().Any(
            s => s.StationId == stationId && ConstructionUtilities.IsUtility(s.ProfileCode) &&
                 s.Refund == null && s.Phase is ConstructionCompletionPhase.Finalizing
                     or ConstructionCompletionPhase.Complete
                     or ConstructionCompletionPhase.Returning) ?? false);
    internal static void RemoveSites(IWorldAccessor world, string stationId,
            IPlayer player) {
        // Server only; on the client this does nothing.
        if (world.Side != EnumAppSide.Server) return;
        var sites = GondolaCableCarModSystem.For(world)?.ConstructionSites;
        if (sites == null) return;
        foreach (var site in sites.Snapshot().Where(s =>
                ConstructionUtilities.IsUtility(s.ProfileCode) &&
                s.StationId == stationId && s.Refund == null)) {
            // Incomplete sites are broken at their controller, complete ones start a finished
            // return for the player, and sites in other phases are left alone.
            if (site.Phase == ConstructionCompletionPhase.Incomplete)
                sites.TryBreak(ConstructionSiteGeometry.Controller(site), player, true);
            else if (site.Phase == ConstructionCompletionPhase.Complete)
                sites.PrepareFinishedReturn(site, null, player,
                    ConstructionSiteGeometry.Controller(site), null, null);
        }
    }
    /// <summary>
    /// Releases what a utility holds before its native block goes. A large control must be removed
    /// from the large store, and if it cannot be, the call throws to stop the removal. A
    /// medium-loop control drops its control power. A small-station control removes its power key.
    /// Any other site needs nothing.
    /// </summary>
    internal static void BeforeRemove(IWorldAccessor world,
            ConstructionSiteState site) {
        if (site.ProfileCode == "large-single-control") {
            var store = GondolaCableCarModSystem.For(world)?.LargeWorld?.Store;
            if (store == null || !LargeSingleControlStore.Remove(store, site))
                throw new InvalidOperationException(
                    "Large control ownership must be saved before removing its native block.");
            return;
        }
        if (site.UtilityMediumLoop && site.ProfileCode == "stationcontrol") {
            GondolaCableCarModSystem.For(world)?.MediumCircuits?.RemoveControlPower(
                site.StationId, ConstructionSiteGeometry.Origin(site));
            return;
        }
        if (!site.UtilitySmallStation || site.ProfileCode != "stationcontrol") return;
        var system = GondolaCableCarModSystem.For(world);
        var structure = system?.SmallCircuits?.FindStructure(site.StationId);
        if (structure != null) {
            // Comparing with true treats a missing structure entry as nothing removed, so the
            // circuit is woken only after an actual removal.
            if (structure.Structures.FirstOrDefault(
                    s => s.Id == site.StationId)?.ControlPower.Remove(
                    SmallCeilingAddons.PowerKey(ConstructionSiteGeometry.Origin(site))) ==
                true) system?.SmallRuntime?.Wake(structure.CircuitId);
        }
    }
    /// <summary>
    /// Runs on completion for each finished cell, and throws if the block entity is missing or of
    /// an unknown type. Large and medium controls install the utility receipt first, then place and
    /// refresh and return early. The other types configure themselves and then install the receipt
    /// at the end of the method.
    /// </summary>
    internal static void Configure(ICoreAPI api, ConstructionSiteState site,
            ConstructionFinishedCell cell, string routeId) {
        var system = GondolaCableCarModSystem.For(api);
        var block = api.World.BlockAccessor.GetBlockEntity(cell.Position) ??
            throw new InvalidOperationException("Utility block entity missing during completion.");
        if (block is BlockEntityLargeSingleControl large) {
            (BEBehaviorConstructionUtility.Of(block) ??
                throw new InvalidOperationException(
                    "Utility receipt component missing.")).Install(site);
            ((BlockLargeSingleControl)block.Block).WasPlaced(
                api.World, block.Pos, BlockFacing.DOWN);
            large.RefreshDirection();
            return;
        }
        if (block is BlockEntityStationBoardingPlatform platform) {
            // Small-station and medium-loop platforms always use the ceiling style, while other
            // platforms take the style of the station's route node.
            var style = site.UtilitySmallStation || site.UtilityMediumLoop
                ? GondolaStructureStyle.Ceiling
                : system.RouteManager.GetRouteForNode("", site.StationId)
                    .FindNode(site.StationId).StructureStyle;
            platform.Configure(routeId, site.StationId, style, site.Heading / 2,
                ConstructionUtilities.PlatformWidth(site),
                ConstructionUtilities.PlatformLength(site));
        } else if (block is BlockEntityStationBoardingPlatformPart part)
            part.Configure(ConstructionSiteGeometry.Origin(site));
        else if (block is BlockEntityMediumCeilingControl medium) {
            (BEBehaviorConstructionUtility.Of(block) ??
                throw new InvalidOperationException(
                    "Utility receipt component missing.")).Install(site);
            ((BlockMediumCeilingControl)block.Block).WasPlaced(
                api.World, block.Pos, BlockFacing.DOWN);
            medium.RefreshDirection();
            return;
        }
        else if (block is BlockEntityCeilingStationControl stationControl) {
            var node = system.RouteManager.GetRouteForNode("", site.StationId)
                .FindNode(site.StationId);
            // Links the control to the station controller found from the station's route node.
            var controller = StationBoardingPlatform.FindStationController(
                api.World, node);
            stationControl.Configure(controller.Pos, routeId, site.StationId);
            ((BlockCeilingStationControl)block.Block).WasPlaced(
                api.World, block.Pos, BlockFacing.DOWN);
            stationControl.RefreshLever(system.RouteManager.GetRouteForNode(
                "", site.StationId));
        } else if (block is BlockEntitySmallStationControl small) {
            var structure = system.SmallCircuits.FindStructure(site.StationId);
            // Single throws unless exactly one structure has this station's id.
            small.Configure(routeId, structure.Structures.Single(
                s => s.Id == site.StationId));
            ((BlockSmallCeilingStationControl)block.Block).WasPlaced(
                api.World, block.Pos, BlockFacing.DOWN);
            small.RefreshDirection();
        } else throw new InvalidOperationException(
            "Unexpected utility block entity.");
        (BEBehaviorConstructionUtility.Of(block) ??
            throw new InvalidOperationException(
                "Utility receipt component missing.")).Install(site);
    }
}
