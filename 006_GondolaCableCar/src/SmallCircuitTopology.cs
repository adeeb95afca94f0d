using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>
/// Validation and construction of the small system's physical graph.
/// </summary>
internal static class SmallCircuitTopology
{
    /// <summary>
    /// Builds one canonical closed route from a saved circuit.
    /// </summary>
    internal static bool TryBuild(SmallCircuitRecord circuit, out SmallCircuitPath? path, out string reason, GondolaCableCarConfig? config = null)
    {
        path = null;
        // A default configuration supplies the limits when none is passed.
        config ??= new GondolaCableCarConfig();
        // Cables may number up to four times the structure limit; multiplying as long keeps a
        // large limit from overflowing int.
        if (circuit.Structures.Count > config.MaxNodesPerRoute || circuit.Cables.Count > config.MaxNodesPerRoute * 4L)
        {
            reason = "Circuit exceeds the structure limit.";
            return false;
        }

        if (circuit.Structures.Count == 0)
        {
            reason = "No structures.";
            return false;
        }

        var structures = new Dictionary<string, SmallStructureRecord>(StringComparer.Ordinal);
        foreach (var structure in circuit.Structures)
        {
            // Each structure needs a non-blank unique id, a defined kind and a heading from 0 to
            // 7.
            if (string.IsNullOrWhiteSpace(structure.Id) || !structures.TryAdd(structure.Id, structure) || !Enum.IsDefined(structure.Kind) || structure.Heading is < 0 or > 7)
            {
                reason = "Invalid or duplicate structure.";
                return false;
            }

            // These kinds need an even heading, that is a multiple of 90 degrees.
            if ((structure.Kind is SmallStructureKind.Station or SmallStructureKind.LongSupport or SmallStructureKind.Turnaround) && structure.Heading % 2 != 0)
            {
                reason = "Stations and snapped supports require a cardinal foundation.";
                return false;
            }
        }

        if (structures.Values.Select(s => s.Dimension).Distinct().Count() != 1)
        {
            reason = "Different dimensions.";
            return false;
        }

        var turnarounds = structures.Values.Where(s => s.Kind == SmallStructureKind.Turnaround).ToArray();
        // Exactly two turnarounds, and they must name two different stations.
        if (turnarounds.Length != 2 || turnarounds.Select(t => t.StationId).Distinct().Count() != 2)
        {
            reason = "A circuit requires two terminal stations and two turnaround supports.";
            return false;
        }

        foreach (var turn in turnarounds)
        {
            // The named station must exist, the side must be 1 or -1, and heading and ceiling
            // mounting must match the station.
            if (!structures.TryGetValue(turn.StationId, out var station) || station.Kind != SmallStructureKind.Station ||
                turn.StationSide is not -1 and not 1 || turn.Heading != station.Heading || turn.CeilingMounted != station.CeilingMounted)
            {
                reason = "Turnaround has no matching terminal station.";
                return false;
            }

            // The snap point is 5 blocks along the station's local z on the turnaround's side,
            // compared with the turnaround's block centre. A heading-0 station at (10,64,20) with
            // side 1 gives (10.5,64,25.5), so the turnaround must sit at (10,64,25).
            var anchor = SmallStructureGeometry.LocalToWorld(station, 0, 0, turn.StationSide * 5);
            if (Math.Abs(anchor.X - turn.X - 0.5) > 0.001 || Math.Abs(anchor.Z - turn.Z - 0.5) > 0.001 || turn.Y != station.Y)
            {
                reason = "Turnaround is not at its station snap point.";
                return false;
            }

            foreach (var lane in new[] { "left", "right" })
            {
                // Side 1 joins the station's front rollers and side -1 its rear ones; a cable
                // counts in either orientation.
                var stationPort = turn.StationSide == 1 ? $"{lane}-front" : $"{lane}-rear";
                if (!circuit.Cables.Any(c =>
                    (c.StructureA == turn.Id && c.PortA == lane && c.StructureB == station.Id && c.PortB == stationPort) ||
                    (c.StructureB == turn.Id && c.PortB == lane && c.StructureA == station.Id && c.PortA == stationPort)))
                {
                    reason = "Each turnaround roller must connect to its matching terminal lane.";
                    return false;
                }
            }
        }

        var edges = new List<SmallPathSegment>();
        var endpoints = new HashSet<SmallPortId>();
        var cableIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var cable in circuit.Cables)
        {
            // Each cable needs a unique non-blank id, two different existing structures, ports
            // valid for their kinds, and a finite non-negative sag.
            if (string.IsNullOrWhiteSpace(cable.Id) || !cableIds.Add(cable.Id) || !structures.TryGetValue(cable.StructureA, out var a) || !structures.TryGetValue(cable.StructureB, out var b) ||
                a.Id == b.Id || !SmallStructureGeometry.Ports(a.Kind).Contains(cable.PortA) || !SmallStructureGeometry.Ports(b.Kind).Contains(cable.PortB) ||
                !double.IsFinite(cable.Sag) || cable.Sag < 0)
            {
                reason = "Invalid cable endpoint.";
                return false;
            }

            if (!cable.ClearanceValid)
            {
                reason = "An external span is not cleared.";
                return false;
            }

            var portA = new SmallPortId(a.Id, cable.PortA);
            var portB = new SmallPortId(b.Id, cable.PortB);
            var start = SmallStructureGeometry.Port(a, cable.PortA);
            var end = SmallStructureGeometry.Port(b, cable.PortB);
            // Rollers closer than .001 blocks count as coincident.
            if (start.DistanceTo(end) < 0.001)
            {
                reason = "Coincident rollers.";
                return false;
            }

            var horizontalDx = end.X - start.X;
            var horizontalDz = end.Z - start.Z;
            // Only the horizontal distance is checked against MaxSpanBlocks; sag may be at most
            // half of MaxSagBlocks.
            if (Math.Sqrt(horizontalDx * horizontalDx + horizontalDz * horizontalDz) > config.MaxSpanBlocks || cable.Sag > config.MaxSagBlocks * 0.5)
            {
                reason = "External span exceeds configured small-system limits.";
                return false;
            }

            var points = CableGeometry.SampleSpan(start, end, cable.Sag, 0.25);
            // Ids carry a kind prefix (cable:, station:, turn:), so ids from different kinds stay
            // distinct and sort the same way every time.
            edges.Add(new SmallPathSegment($"cable:{cable.Id}", portA, portB, points, false, false));
            endpoints.Add(portA);
            endpoints.Add(portB);
        }

        // A station lane gets a slow internal segment between its front and rear rollers only when
        // one of them has a cable, so unused lanes add no ports to the graph.
        foreach (var station in structures.Values.Where(s => s.Kind == SmallStructureKind.Station))
        {
            foreach (var lane in new[] { "left", "right" })
            {
                var front = new SmallPortId(station.Id, $"{lane}-front");
                var rear = new SmallPortId(station.Id, $"{lane}-rear");
                if (endpoints.Contains(front) || endpoints.Contains(rear))
                {
                    edges.Add(new SmallPathSegment($"station:{station.Id}:{lane}", front, rear, [SmallStructureGeometry.Port(station, front.Code), SmallStructureGeometry.Port(station, rear.Code)], true, true));
                }
            }
        }

        // Each turnaround gets a semicircle of radius 2 in 65 samples, running from local x -2
        // (the left roller) to +2 (the right roller) and bulging toward the station side.
        foreach (var turn in turnarounds)
        {
            var curve = new List<Vec3d>();
            const int Steps = 64;
            for (var i = 0; i <= Steps; i++)
            {
                var theta = Math.PI * i / Steps;
                curve.Add(SmallStructureGeometry.LocalToWorld(
                    turn,
                    -2 * Math.Cos(theta),
                    SmallStructureGeometry.CableHeight(turn),
                    turn.StationSide * 2 * Math.Sin(theta)));
            }

            edges.Add(new SmallPathSegment($"turn:{turn.Id}", new SmallPortId(turn.Id, "left"), new SmallPortId(turn.Id, "right"), curve, true, false));
        }

        var nodes = new Dictionary<SmallPortId, List<SmallPathSegment>>();
        foreach (var edge in edges)
        {
            foreach (var point in new[] { edge.A, edge.B })
            {
                if (!nodes.TryGetValue(point, out var incident))
                {
                    nodes[point] = incident = [];
                }

                incident.Add(edge);
            }
        }

        // Every port must touch exactly two segments, so the graph can only be one or more
        // separate loops.
        if (nodes.Values.Any(edges => edges.Count != 2))
        {
            reason = "Used rollers must form an unbranched closed circuit.";
            return false;
        }

        // Starting at the smallest port, by structure id then code, makes the walk start at the
        // same port for the same circuit whatever order its records arrive in.
        var first = nodes.Keys.OrderBy(p => p.StructureId, StringComparer.Ordinal).ThenBy(p => p.Code, StringComparer.Ordinal).First();
        var current = first;
        SmallPathSegment? previous = null;
        var used = new HashSet<string>(StringComparer.Ordinal);
        var ordered = new List<(SmallPathSegment Edge, bool Reversed)>();
        do
        {
            // Leaves by the incident segment other than the one just used; at the start previous
            // is null, so the lowest id fixes the walking direction.
            var edge = nodes[current].Where(s => !ReferenceEquals(s, previous)).OrderBy(s => s.Id, StringComparer.Ordinal).First();
            if (!used.Add(edge.Id))
            {
                reason = "Repeated cable segment.";
                return false;
            }

            // Reversed is true when the walk enters the segment at its B end.
            ordered.Add((edge, edge.B == current));
            current = edge.Other(current);
            previous = edge;
        }
        while (!current.Equals(first));

        // Reject independent subcircuits.
        if (used.Count != edges.Count)
        {
            // The walk covers only the loop containing the first port, so any segment left unused
            // lies on another loop.
            reason = "Separate cable subcircuits are not allowed.";
            return false;
        }

        // Uses the same 2.5-block boarding zone as the path's default.
        path = new SmallCircuitPath(ordered, 2.5);
        reason = string.Empty;
        return true;
    }
}
