/*
 * Builds construction sites for station utilities (ceiling controls and boarding platforms) from a
 * player's target and re-checks that the backing station still fits them. Resolve tries a large
 * single control first, then a medium ceiling utility, then a small or large station found by
 * StationAddonSelection, and copies that station's id, heading, coordinates and chosen cell into a
 * new site. Handle re-runs Resolve on the server, requires the result to land on the requested
 * cell, stamps the owner, then needs OwnerAvailable and TryPlaceResolved to both pass. Layout
 * turns a finished site into the block cells it produces.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

internal static class ConstructionUtilityPlacement
{
    /// <summary>
    /// Returns null when the code has no profile or no station is selected; the medium and
    /// large-single paths build their sites elsewhere and return them unchanged.
    /// </summary>
    internal static ConstructionSiteState Resolve(EntityAgent actor, string code, BlockPos target)
    {
        if (ConstructionUtilities.IsControl(code))
        {
            if (LargeSingleControls.Resolve(actor, target) is { } large)
                return large;
            // A failed large single control has no fallback, while other control codes continue to
            // the station-based lookup below.
            if (code == "large-single-control") return null;
        }
        if (!ConstructionUtilities.Profiles.TryGetValue(code, out ConstructionProfile profile))
            return null;
        // This flag drives both the selection query and the cell choice: controls go to a ceiling
        // control spot, every other profile to the platform base.
        var controls = code == "stationcontrol";
        var selection = StationAddonSelection.Find(actor, controls, true);
        // A medium selection wins over small and large ones and skips the field filling below.
        if (selection.Medium is { } medium)
            return MediumCeilingUtilities.Create(medium, code, Guid.NewGuid().ToString("N"), target);
        var site = ConstructionSiteState.Create(profile, Guid.NewGuid().ToString("N"));
        BlockPos position;
        if (selection.Small is { } smallSelection)
        {
            var station = smallSelection.Item2;
            site.UtilitySmallStation = true;
            site.StationId = station.Id;
            site.Heading = station.Heading;
            site.UtilityStationX = station.X;
            site.UtilityStationY = station.Y;
            site.UtilityStationZ = station.Z;
            // For controls, the spot nearest the clicked block wins, so clicking beside one of
            // several ceiling spots picks that spot.
            position = controls
                ? SmallCeilingAddons.ControlPositions(station).OrderBy(p => p.DistanceTo(target.ToVec3d())).First()
                : SmallCeilingAddons.PlatformBase(station);
        }
        else if (selection.Large is { } largeSelection)
        {
            var node = largeSelection.Item2;
            site.StationId = node.NodeId;
            // Heading is stored as quarter turns times two, so one quarter turn gives 2;
            // OwnerAvailable recomputes the same expression and Layout halves it back.
            site.Heading = GondolaUtil.CardinalQuarterTurns(node.YawRadians) * 2;
            site.UtilityStationX = node.X;
            site.UtilityStationY = node.Y;
            site.UtilityStationZ = node.Z;
            position = controls
                ? CeilingStationControl.Nearest(node, target)
                : StationBoardingPlatform.GetBasePosition(node);
        }
        else
        {
            return null;
        }
        // Station-based utilities carry no medium style.
        site.MediumStyleValue = 0;
        site.X = position.X;
        site.Y = position.Y;
        site.Z = position.Z;
        site.Dimension = position.dimension;
        return site;
    }

    /// <summary>
    /// The request's coordinates are only a hint: the site is resolved again from the player's own
    /// entity, and any mismatch with the requested cell is rejected.
    /// </summary>
    internal static StructurePlacementResultMessage Handle(
        IServerPlayer player,
        StructurePlacementRequestMessage request,
        ConstructionSiteWorld sites,
        GondolaCableCarConfig config,
        BlockSelection confirmation)
    {
        var resolved = Resolve(
            player.Entity,
            request.ConstructionProfileCode,
            new BlockPos(request.X, request.Y, request.Z, request.Dimension));
        if (resolved is null || !request.MatchesResolvedTarget(resolved.X, resolved.Y, resolved.Z))
            return new StructurePlacementResultMessage
            {
                Message = "No matching station is available at the selected utility position.",
            };
        // Set before the checks so the site handed to TryPlaceResolved already carries its owner.
        resolved.OwnerUid = player.PlayerUID;
        // Ownership and placement failures share one message; the route id is not needed here.
        if (!OwnerAvailable(player.Entity.World, resolved, player, out _)
            || !sites.TryPlaceResolved(
                player,
                player.InventoryManager.ActiveHotbarSlot,
                resolved,
                confirmation,
                config))
        {
            return new StructurePlacementResultMessage
            {
                Message = "The utility position is occupied, protected or out of reach.",
            };
        }
        return new StructurePlacementResultMessage { Success = true };
    }

    /// <summary>
    /// The route id is filled once the backing circuit or route is found, so it can be non-empty
    /// even when the result is false.
    /// </summary>
    internal static bool OwnerAvailable(
        IWorldAccessor world,
        ConstructionSiteState site,
        IPlayer player,
        out string routeId)
    {
        routeId = "";
        var system = GondolaCableCarModSystem.For(world);
        if (site.ProfileCode == "large-single-control")
            return LargeSingleControls.OwnerAvailable(world, site, player, out routeId);
        BlockPos controller;
        // Three station kinds are checked: medium loop structures, small station circuits, and
        // large route nodes.
        if (site.UtilityMediumLoop)
        {
            var circuit = system?.MediumCircuits?.FindStructure(site.StationId);
            var structure = circuit?.Structures.FirstOrDefault(s => s.Id == site.StationId);
            if (structure is null || !MediumCeilingUtilities.Owns(structure, site)) return false;
            routeId = circuit.CircuitId;
            controller = new BlockPos(
                structure.X,
                structure.Y,
                structure.Z,
                structure.Dimension);
        }
        else if (site.UtilitySmallStation)
        {
            var circuit = system?.SmallCircuits?.FindStructure(site.StationId);
            var structure = circuit?.Structures.FirstOrDefault(s => s.Id == site.StationId);
            // The small station must still be a ceiling-mounted platform control at the recorded
            // coordinates, dimension and heading; any move or rotation since Resolve rejects the
            // site.
            if (structure is null || structure.Kind != SmallStructureKind.PlatformControl
                || !structure.CeilingMounted
                || structure.X != site.UtilityStationX || structure.Y != site.UtilityStationY
                || structure.Z != site.UtilityStationZ || structure.Dimension != site.Dimension
                || structure.Heading != site.Heading) return false;
            routeId = circuit.CircuitId;
            controller = new BlockPos(structure.X, structure.Y, structure.Z, structure.Dimension);
            var origin = ConstructionSiteGeometry.Origin(site);
            // The site's origin must still be a cell that Resolve could have picked: one of the
            // control spots, or exactly the platform base.
            if (site.ProfileCode == "stationcontrol"
                ? !SmallCeilingAddons.ControlPositions(structure).Contains(origin)
                : !SmallCeilingAddons.PlatformBase(structure).Equals(origin)) return false;
        }
        else
        {
            var route = system?.RouteManager?.GetRouteForNode("", site.StationId);
            var node = route?.FindNode(site.StationId);
            // Heading uses the same quarter-turns-times-two form as Resolve, so a node rotated
            // since then fails here.
            if (node is null || node.X != site.UtilityStationX || node.Y != site.UtilityStationY
                || node.Z != site.UtilityStationZ || node.Dimension != site.Dimension
                || GondolaUtil.CardinalQuarterTurns(node.YawRadians) * 2 != site.Heading) return false;
            var controls = site.ProfileCode == "stationcontrol";
            if (controls ? !CeilingStationControl.Supports(node) : !StationBoardingPlatform.Supports(node)) return false;
            var origin = ConstructionSiteGeometry.Origin(site);
            // Positions takes quarter turns, hence the heading halved back.
            if (controls
                ? !CeilingStationControl.Positions(node.BlockPosition, site.Heading / 2).Contains(origin)
                : !StationBoardingPlatform.GetBasePosition(node).Equals(origin)) return false;
            // A missing controller leaves this null, which fails the final check.
            controller = StationBoardingPlatform.FindStationController(world, node)?.Pos;
            routeId = route.RouteId;
        }
        // Also requires the controller's block entity to exist, the route not to be locked, and
        // build-or-break claim access at the controller.
        return controller != null
            && world.BlockAccessor.GetBlockEntity(controller) != null
            && !VirtualTransportInteractionLocks.IsRouteLocked(
                world,
                site.UtilitySmallStation,
                routeId)
            && world.Claims.TryAccess(player, controller, EnumBlockAccessFlags.BuildOrBreak);
    }

    /// <summary>
    /// Platforms yield many cells sized by the profile's width and length; every other utility
    /// yields one downward-facing control cell.
    /// </summary>
    internal static ConstructionFinishedCell[] Layout(ConstructionSiteState site)
    {
        var origin = ConstructionSiteGeometry.Origin(site);
        if (site.ProfileCode == "stationplatform")
            return StationBoardingPlatform.GetPlacementCells(
                    origin,
                    site.Heading / 2,
                    ConstructionUtilities.PlatformWidth(site),
                    ConstructionUtilities.PlatformLength(site))
                .Select(c => new ConstructionFinishedCell(c.Position, c.Code))
                .ToArray();
        var side = SmallStationControl.Side(site.Heading);
        // The large single control code is checked before the medium and small flags, so it wins
        // even if those flags are set.
        var codePrefix = site.ProfileCode == "large-single-control"
            ? "large-single-control-"
            : site.UtilityMediumLoop
                ? "medium-loop-ceiling-control-"
                : site.UtilitySmallStation ? "small-ceiling-control-" : "ceilingstationcontrol-";
        return
        [
            new(
                origin,
                codePrefix + side + "-neutral",
                BlockFacing.DOWN),
        ];
    }
}
