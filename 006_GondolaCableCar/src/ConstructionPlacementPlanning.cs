/*
 * Checks a requested construction-site placement against the route rules and, where it passes,
 * writes the planned position, heading and station link onto the site state. Confirmation turns a
 * request's confirmation fields into a block selection after range checks. Medium plans a
 * structure on a medium route: it snaps entry/exit supports and some underground towers onto a
 * free station port, then tests span and turn limits. Small does the same for small circuits. Both
 * report a reason and whether the client's selection should be cleared.
 */
namespace GondolaCableCar;

using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

internal static class ConstructionPlacementPlanning
{
    /// <summary>
    /// Returns null unless every confirmation field is present and in range: a finite yaw, a face
    /// index inside BlockFacing.ALLFACES, and each hit coordinate within [0, 1].
    /// </summary>
    internal static BlockSelection? Confirmation(StructurePlacementRequestMessage request)
    {
        if (!request.HasConfirmation || !request.HasExpectedTarget || !request.HasPlacementYaw ||
            !float.IsFinite(request.PlacementYaw) ||
            request.FaceIndex < 0 || request.FaceIndex >= BlockFacing.ALLFACES.Length ||
            !Unit(request.ConfirmationHitX) || !Unit(request.ConfirmationHitY) || !Unit(request.ConfirmationHitZ))
            return null;
        return new BlockSelection
        {
            Position = new BlockPos(request.ConfirmationX, request.ConfirmationY, request.ConfirmationZ, request.Dimension),
            Face = BlockFacing.ALLFACES[request.FaceIndex],
            HitPosition = new Vec3d(request.ConfirmationHitX, request.ConfirmationHitY, request.ConfirmationHitZ)
        };
    }

    private static bool Unit(double value) => double.IsFinite(value) && value is >= 0 and <= 1;

    /// <summary>
    /// The site is written as checking goes on: style and heading are set before any check, and the
    /// snap position, station link and PlannedPreviousId only after the station checks. A false
    /// return can therefore still leave some of these changed. reason keeps the generic span text
    /// unless a later step replaces it.
    /// </summary>
    internal static bool Medium(ConstructionSiteState site, RouteRecord view, RouteNodeRecord? previous,
        BlockFacing face, float yaw, GondolaCableCarConfig config,
        Func<string, RouteNodeRecord?> resolve, out string reason, out bool clearSelection)
    {
        reason = "The planned span does not meet the route limits.";
        clearSelection = false;
        var profile = ConstructionProfiles.All[site.ProfileCode];
        GondolaNodeKind kind = ConstructionSiteGeometry.MediumKind(site);
        var (selectedStyle, selectedKitHeading) = StructureProfile.PlacementForKit(
            profile.LegacyKitCode, yaw);
        site.MediumStyleValue = (int)selectedStyle;
        // The kit heading is doubled, matching the station-guide heading below, which also
        // multiplies quarter turns by 2.
        site.Heading = selectedKitHeading * 2;
        var structureProfile = StructureProfile.Resolve(kind, selectedStyle, config);
        // Ceiling profiles need the DOWN face and floor profiles the UP face. Any other placement
        // mode accepts every face.
        if ((structureProfile.PlacementMode == StructurePlacementMode.Ceiling &&
                face != BlockFacing.DOWN) ||
            (structureProfile.PlacementMode == StructurePlacementMode.Floor &&
                face != BlockFacing.UP))
        {
            reason = "Use the matching floor or ceiling mounting face.";
            return false;
        }
        BlockPos target = ConstructionSiteGeometry.Origin(site);
        // For a station guide, or an underground tower following a station-attached node, the
        // anchoring station becomes the previous point. The tower case also needs
        // OfferCeilingStationSnap to agree.
        if ((kind == GondolaNodeKind.StationGuide || (kind == GondolaNodeKind.Tower &&
                selectedStyle == GondolaStructureStyle.Underground &&
                !string.IsNullOrEmpty(previous?.AttachedStationNodeId))) &&
            StructurePlanningRules.StationAnchor(previous, resolve) is RouteNodeRecord anchoredStation &&
            (kind == GondolaNodeKind.StationGuide ||
                StructurePlanningRules.OfferCeilingStationSnap(anchoredStation, target, config)))
            previous = anchoredStation;
        // Too long a span also clears the selection, so the player starts planning again from
        // scratch.
        if (previous != null && GondolaUtil.ExceedsHorizontalSpan(
            previous, target, config.MaxSpanBlocks))
        {
            clearSelection = true;
            reason = "The previous planning point is too far away. Selection cleared.";
            return false;
        }
        // Snapping applies to every station guide, and to an underground tower that follows a
        // ceiling station.
        bool snapping = kind == GondolaNodeKind.StationGuide || (previous != null &&
            StructureDefinition.IsCeilingStation(previous) && kind == GondolaNodeKind.Tower &&
            selectedStyle == GondolaStructureStyle.Underground);
        if (snapping)
        {
            if (previous == null || previous.Kind != GondolaNodeKind.Station ||
                (kind == GondolaNodeKind.StationGuide && previous.StructureStyle != selectedStyle))
            {
                reason = "Select a station matching this entry/exit support.";
                return false;
            }
            // FreePort picks the side to use. If a node already attached to this station uses that
            // side, both ports count as taken.
            int side = StructurePlanningRules.FreePort(view, previous, target);
            if (view.Nodes.Any(n => n.AttachedStationNodeId == previous.NodeId && n.StationPort == side))
            {
                reason = "Both station ports are already occupied.";
                return false;
            }
            BlockPos snap = StructureDefinition.GetStationGuideSnapPosition(previous, side, config);
            (site.X, site.Y, site.Z) = (snap.X, snap.Y, snap.Z);
            site.Heading = StructureDefinition.GetStationGuideQuarterTurns(previous, side) * 2;
            site.StationId = previous.NodeId;
            site.StationSide = side;
        }
        else if (previous?.Kind == GondolaNodeKind.Station)
        {
            reason = "Place a matching entry/exit support before continuing the route.";
            return false;
        }
        // An empty string, not null, marks a plan with no previous point, and such a plan needs no
        // further checks.
        site.PlannedPreviousId = previous?.NodeId ?? string.Empty;
        if (previous == null) return true;
        RouteNodeRecord plannedNode = ConstructionPlanning.MediumNode(site, config);
        // A snapped node takes the station's cable height, so its span is computed level with the
        // station.
        if (snapping) plannedNode.CableAnchorY = previous.CableAnchorY;
        // TryCalculateSpan fills reason on failure. After that, a snapped node passes if
        // RouteTopology finds an insertion neighbour; otherwise ValidateTurn decides and supplies
        // the reason.
        if (!CableGeometry.TryCalculateSpan(previous.AnchorPosition, plannedNode.AnchorPosition,
            config, out _, out reason, snapping)) return false;
        return (snapping && RouteTopology.TryFindStationGuideInsertionNeighbor(view, previous,
                plannedNode.AnchorPosition, config, out _, out _))
            || StructurePlanningRules.ValidateTurn(view, previous, plannedNode.AnchorPosition,
                config, resolve, out reason);
    }

    /// <summary>
    /// Works like Medium for small circuits, except that the site is written only after every check
    /// has passed.
    /// </summary>
    internal static bool Small(ConstructionSiteState site, SmallCircuitRecord view,
        SmallStructureRecord? previous, BlockFacing face, float yaw, GondolaCableCarConfig config,
        out string reason, out bool clearSelection)
    {
        reason = "The planned span does not meet the route limits.";
        clearSelection = false;
        ConstructionProfile profile = ConstructionProfiles.All[site.ProfileCode];
        if (face != (profile.Ceiling ? BlockFacing.DOWN : BlockFacing.UP))
        {
            reason = "Use the matching floor or ceiling mounting face.";
            return false;
        }
        SmallStructureRecord target = ConstructionSiteGeometry.SmallRecord(site);
        target.Heading = SmallStructurePlacement.HeadingForYaw(yaw, target.Kind);
        SmallStructureRecord? station = SmallStructurePlacement.StationAnchor(view, previous);
        // The kind can change here depending on the station anchor and position, so the
        // Entry/Turnaround test below uses the adjusted kind.
        target.Kind = SmallCeilingMounting.PlacementRole(target.Kind, target.CeilingMounted,
            station, target.X, target.Z, target.Dimension);
        if (target.Kind is SmallStructureKind.Entry or SmallStructureKind.Turnaround)
        {
            if (station == null || station.Kind != SmallStructureKind.Station ||
                station.CeilingMounted != target.CeilingMounted || station.Dimension != target.Dimension)
            {
                reason = "Select a small station with the matching mounting type.";
                return false;
            }
            previous = station;
            SmallStructurePlacement.SnapToStation(target, station);
            SmallStructurePlacement.UseFreeStationSide(target, station, view);
            if (view.Structures.Any(s => s.StationId == station.Id && s.StationSide == target.StationSide))
            {
                reason = "Both station ports are already occupied.";
                return false;
            }
        }
        // The squared horizontal distance is computed in double to avoid int overflow. For
        // example, dx 30 and dz 40 give 2500; with MaxSpanBlocks 50 the limit is 2500, which is
        // not exceeded, while dz 41 would clear the selection. A dimension change fails the same
        // way.
        if (previous != null && (previous.Dimension != target.Dimension ||
            (Math.Pow((double)previous.X - target.X, 2) + Math.Pow((double)previous.Z - target.Z, 2)) >
            config.MaxSpanBlocks * config.MaxSpanBlocks))
        {
            clearSelection = true;
            reason = "The previous planning point is too far away. Selection cleared.";
            return false;
        }
        // A failure here keeps the generic span message, since no reason is passed in.
        if (!SmallPlanningRules.Valid(view, previous, target, config)) return false;
        (site.X, site.Y, site.Z) = (target.X, target.Y, target.Z);
        site.Heading = target.Heading;
        site.StationId = target.StationId;
        site.StationSide = target.StationSide;
        site.PlannedPreviousId = previous?.Id ?? string.Empty;
        return true;
    }
}
