/*
 * Finds, checks and repairs the station that a station guide node is attached to.
 * HasValidAttachment looks up the guide's recorded station across routes and accepts it only when
 * kind, style and position fit. TryInferUnique falls back to scanning every station for a free
 * snap port at the guide's position and succeeds only when exactly one candidate is found. Apply
 * writes the chosen station, port, cable height and yaw back onto the guide, and
 * GetCorridorEndpointStructures uses the same check to list the structures standing at a corridor
 * endpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>
/// Pairs the route holding the station with the station node and the side port the guide uses,
/// which the checks below restrict to -1 or 1.
/// </summary>
internal readonly record struct StationGuideAttachment(
    RouteRecord StationRoute,
    RouteNodeRecord Station,
    int Port);

internal static class StationGuideAttachmentRepair
{
    /// <summary>
    /// Yields the endpoint itself first. If the endpoint is a guide with a valid attachment, its
    /// station follows. If it is a ceiling cable support naming a station, the first such station
    /// on any route that forms an assigned pair with it is yielded last.
    /// </summary>
    internal static IEnumerable<RouteNodeRecord> GetCorridorEndpointStructures(
        IEnumerable<RouteRecord> routes,
        RouteNodeRecord endpoint,
        GondolaCableCarConfig config)
    {
        yield return endpoint;
        if (endpoint.Kind == GondolaNodeKind.StationGuide &&
            HasValidAttachment(routes, endpoint, config, out var attachment))
        {
            yield return attachment.Station;
        }

        if (!StructureDefinition.IsCeilingCableSupport(endpoint) ||
            string.IsNullOrWhiteSpace(endpoint.AttachedStationNodeId))
        {
            yield break;
        }

        foreach (var route in routes)
        {
            var station = route.FindNode(endpoint.AttachedStationNodeId);
            if (station == null ||
                !StructureDefinition.IsAssignedCeilingStationSupportPair(station, endpoint, config))
            {
                continue;
            }
            yield return station;
            // The loop stops at the first match, so the paired station is yielded at most once.
            break;
        }
    }

    internal static bool HasValidAttachment(IEnumerable<RouteRecord> routes,
        RouteNodeRecord guide, GondolaCableCarConfig config,
        out StationGuideAttachment attachment)
    {
        if (guide.Kind != GondolaNodeKind.StationGuide ||
            guide.StationPort is not (-1 or 1) ||
            string.IsNullOrWhiteSpace(guide.AttachedStationNodeId))
        {
            attachment = default;
            return false;
        }

        // The first route whose node passes every check wins, and later routes are not examined.
        foreach (var route in routes)
        {
            var station = route.FindNode(guide.AttachedStationNodeId);
            if (station == null ||
                station.Kind != GondolaNodeKind.Station ||
                station.StructureStyle != guide.StructureStyle ||
                !IsCurrentOrLegacyAttachedPosition(guide, station, guide.StationPort, config))
            {
                continue;
            }
            attachment = new StationGuideAttachment(route, station, guide.StationPort);
            return true;
        }

        attachment = default;
        return false;
    }

    private static bool IsCurrentOrLegacyAttachedPosition(RouteNodeRecord guide,
        RouteNodeRecord station, int port, GondolaCableCarConfig config)
    {
        // Accepts the current snap position. For underground stations it also accepts a position 8
        // blocks along the station's local z axis on the port's side, so port -1 gives the local
        // offset (0, 0, -8) before it is rotated by the station's yaw in quarter turns.
        if (guide.BlockPosition.Equals(StructureDefinition.GetStationGuideSnapPosition(station, port, config)))
        {
            return true;
        }
        if (station.StructureStyle != GondolaStructureStyle.Underground) return false;

        int guideQuarterTurns = GondolaUtil.CardinalQuarterTurns(station.YawRadians);
        var localOffset = GondolaUtil.RotateOffset(
            new BlockPos(0, 0, Math.Sign(port) * 8),
            guideQuarterTurns,
            station.Dimension);
        return guide.BlockPosition.Equals(GondolaUtil.AddOffset(station.BlockPosition, localOffset));
    }

    internal static bool TryInferUnique(IEnumerable<RouteRecord> routeSource,
        RouteNodeRecord guide, GondolaCableCarConfig config,
        out StationGuideAttachment attachment)
    {
        // The routes are materialised once because they are enumerated again for every candidate
        // port below.
        var routes = routeSource as RouteRecord[] ?? routeSource.ToArray();
        if (HasValidAttachment(routes, guide, config, out attachment)) return true;

        var matches = new List<StationGuideAttachment>();
        foreach (var route in routes)
        {
            // Only stations with the guide's style and dimension are considered.
            foreach (var station in route.Nodes.Where(node =>
                node.Kind == GondolaNodeKind.Station &&
                node.StructureStyle == guide.StructureStyle &&
                node.Dimension == guide.Dimension))
            {
                foreach (int port in new[] { -1, 1 })
                {
                    if (!guide.BlockPosition.Equals(StructureDefinition.GetStationGuideSnapPosition(station, port, config)))
                    {
                        continue;
                    }
                    // A port counts as taken when any other guide node already records this
                    // station and port. ReferenceEquals excludes the guide itself, so its own
                    // record cannot block the match.
                    bool occupied = routes.SelectMany(candidate => candidate.Nodes).Any(candidate =>
                        !ReferenceEquals(candidate, guide) &&
                        candidate.Kind == GondolaNodeKind.StationGuide &&
                        candidate.StationPort == port &&
                        string.Equals(candidate.AttachedStationNodeId, station.NodeId, StringComparison.Ordinal));
                    if (!occupied) matches.Add(new(route, station, port));
                }
            }
        }
        // Zero candidates, or more than one (two stations, or both ports of one station), fail and
        // leave the attachment at its default.
        if (matches.Count != 1)
        {
            attachment = default;
            return false;
        }
        attachment = matches[0];
        return true;
    }

    internal static void Apply(RouteNodeRecord guide, StationGuideAttachment attachment)
    {
        guide.AttachedStationNodeId = attachment.Station.NodeId;
        guide.StationPort = attachment.Port;
        guide.CableAnchorY = attachment.Station.CableAnchorY;
        // Multiplying quarter turns by about π/2 gives the yaw in radians, so 3 turns give about
        // 4.712.
        guide.YawRadians = StructureDefinition.GetStationGuideQuarterTurns(
            attachment.Station, attachment.Port) * 1.5707964f;
    }
}
