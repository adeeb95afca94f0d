using Vintagestory.API.Common;

namespace GondolaCableCar;

/// <summary>Two-boolean visual proxy for station-end gate positions 0 and 1.</summary>
internal static class LargeStationEnds
{
    /// <summary>Bit 1 represents index 0; bit 2 represents index 1, matching persisted sides.</summary>
    internal static int ClosedMask(LargeSingleRouteRecord route, LargeSingleNode station)
    {
        // Both ends start closed; each entry joined to this station by a built-in cable opens its
        // side.
        int closed = 3;
        foreach (LargeSingleNode entry in route.Nodes.Where(n =>
            n.Kind == LargeSingleStructureKind.Entry && n.StationId == station.Id
            && route.Cables.Any(c => c.BuiltIn && c.Matches(station.Id, n.Id))))
            closed &= ~(entry.StationSide < 0 ? 1 : 2);
        return closed;
    }

    /// <summary>Returns 0, 1 or -1 for element names of the negative/positive end gates.</summary>
    internal static int Index(string name) =>
        name?.StartsWith("Station terminal end -1 ", StringComparison.Ordinal) == true ? 0
        : name?.StartsWith("Station terminal end 1 ", StringComparison.Ordinal) == true ? 1
        : -1;

    /// <summary>Fits a decoded station shape. Invalid masks and absent prefixes cannot mutate it.</summary>
    internal static void Apply(Shape shape, int closedMask)
    {
        // Validated before any change so an invalid mask leaves the shape as it was.
        if (!LargeStationGates.ValidMask(closedMask)) throw new ArgumentOutOfRangeException(nameof(closedMask));
        shape.Elements = Fit(shape.Elements);
        // Gate elements whose bit is clear are dropped together with their children; other
        // elements keep their place and are filtered recursively.
        ShapeElement[] Fit(IEnumerable<ShapeElement> elements) => elements
            .Where(e => { int index = Index(e.Name); return index < 0 || (closedMask & (1 << index)) != 0; })
            .Select(e => { if (e.Children != null) e.Children = Fit(e.Children); return e; }).ToArray();
    }
}
