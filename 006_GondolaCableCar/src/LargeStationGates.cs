/*
 * Builds, poses and toggles the two safety gates of a Large roofed station. Gate elements are
 * recognised by name prefix and moved out of the station shape into their own shape by Separate.
 * Apply then poses them open according to a two-bit mask: bit 0 is gate -1 and bit 1 is gate 1.
 * Selection and Selections build hit elements that match the closed or open pose, either sliding
 * or swinging. LargeStationGateState flips one mask bit on the stored route node and commits the
 * record against its earlier revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace GondolaCableCar;

/// <summary>Two independent Large station safety gates; both default shut (mask bit set = open).</summary>
internal static class LargeStationGates
{
    internal const int Count = 2;
    private const double SlideVoxels = 30.0, OutwardVoxels = 3.0;

    internal static AssetLocation Sound(bool open) => new("game", "sounds/block/cokeovendoor-" + (open ? "open" : "close"));
    /// <summary>
    /// Masks 0 to 3 cover both bits; for example, 2 means only gate 1 is open.
    /// </summary>
    internal static bool ValidMask(int mask) => mask is >= 0 and <= 3;

    /// <summary>
    /// Returns 0 for the "-1" prefix, 1 for the "1" prefix, and -1 otherwise, including for null.
    /// The trailing space stops a name such as "Station safety gate 10 …" from matching gate 1.
    /// </summary>
    internal static int Index(string? name) => name?.StartsWith("Station safety gate -1 ", StringComparison.Ordinal) == true ? 0
        : name?.StartsWith("Station safety gate 1 ", StringComparison.Ordinal) == true ? 1 : -1;

    /// <summary>Splits the tagged gate leaves into their own shape and returns
    /// the gate-free remainder. Both shapes keep the authored texture size and textures.</summary>
    internal static Shape Separate(Shape shape)
    {
        var leaves = new List<ShapeElement>();
        // Prune must run before the new shape is built, because it is what fills leaves.
        shape.Elements = Prune(shape.Elements);
        return new Shape { TextureWidth = shape.TextureWidth, TextureHeight = shape.TextureHeight, Textures = shape.Textures, Elements = leaves.ToArray() };

        ShapeElement[] Prune(ShapeElement[] elements) => elements.Where(element =>
        {
            // A matching element moves whole with its children, and those children are not
            // searched.
            if (Index(element.Name) >= 0) { leaves.Add(element); return false; }
            if (element.Children != null) element.Children = Prune(element.Children);
            return true;
        }).ToArray();
    }

    internal static void Apply(Shape shape, int mask)
    {
        if (!ValidMask(mask)) throw new ArgumentOutOfRangeException(nameof(mask));
        foreach (var element in Elements(shape.Elements))
        {
            int gate = Index(element.Name);
            // Closed gates are skipped. For example, with mask 2 and gate 0, 2 & 1 is 0, so gate 0
            // stays closed.
            if (gate < 0 || (mask & 1 << gate) == 0) continue;
            // The open pose edits From and To in place, so each gate element must be a childless
            // box with three coordinates.
            if (element.From is not { Length: 3 } || element.To is not { Length: 3 } ||
                element.Children is { Length: > 0 }) throw new InvalidOperationException("Unexpected Large safety gate geometry.");
            // The rotation sign combines gate and leaf. For gate 0 with leaf -1, -1 × -1 × 90
            // gives 90; for gate 1 with leaf -1, the result is -90.
            if (element.Name.Contains(" leaf ", StringComparison.Ordinal))
                element.RotationY = (gate == 0 ? -1 : 1) * (element.Name.Contains(" leaf -1 ", StringComparison.Ordinal) ? -1 : 1) * 90;
            else
            {
                // Gate 0 moves 3 voxels toward -X and gate 1 toward +X.
                double outward = gate == 0 ? -OutwardVoxels : OutwardVoxels;
                // Open position: slides along the doorway while moving outward.
                element.From[0] += outward; element.To[0] += outward;
                element.From[2] += SlideVoxels; element.To[2] += SlideVoxels;
            }
        }
    }

    /// <summary>
    /// Yields depth-first, each parent before its children, and lazily, so Apply edits each element
    /// as it is reached.
    /// </summary>
    internal static IEnumerable<ShapeElement> Elements(IEnumerable<ShapeElement> elements)
    {
        foreach (var element in elements)
        {
            yield return element;
            if (element.Children != null) foreach (var child in Elements(element.Children)) yield return child;
        }
    }

    /// <summary>Dedicated interaction element per gate, placed at the gate's closed or open position.</summary>
    internal static ShapeElement Selection(int gate, int mask)
    {
        if (gate is < 0 or >= Count || !ValidMask(mask)) throw new ArgumentOutOfRangeException();
        // When closed, the box is centred at x ±72.96 and z 0. When open, gate 1 moves to x 75.96
        // and z 30, giving z from 16.4 to 43.6.
        double side = gate == 0 ? -72.96 : 72.96, slide = (mask & 1 << gate) == 0 ? 0 : SlideVoxels;
        if ((mask & 1 << gate) != 0) side += gate == 0 ? -OutwardVoxels : OutwardVoxels;
        // Y spans 12 to 30, and the six face slots are left unset.
        return new() { Name = "Large gate interaction " + gate, From = [side - 1.2, 12, slide - 13.6], To = [side + 1.2, SlideVoxels, slide + 13.6], FacesResolved = new ShapeElementFace[6], ScaleX = 1, ScaleY = 1, ScaleZ = 1 };
    }

    /// <summary>Swinging open geometry: each leaf gets its own hit element
    /// beside its opening, pivot-aware so the selection outline matches the
    /// swinging panel.</summary>
    internal static ShapeElement[] Selections(int gate, int mask, bool swinging)
    {
        // Sliding gates get the single element from Selection.
        if (!swinging) return [Selection(gate, mask)];
        if (gate is < 0 or >= Count || !ValidMask(mask)) throw new ArgumentOutOfRangeException();
        double side = gate == 0 ? -1 : 1;
        double x = side * 72.96;
        // Each leaf covers half the doorway, leaving a 0.64 gap at the centre. It pivots at its
        // outer hinge, z ±13.44, with the same open rotation sign that Apply gives the matching
        // leaf.
        return new[] { -1, 1 }.Select(leaf => new ShapeElement
        {
            Name = "Large gate leaf interaction " + gate + "/" + leaf,
            From = [x - 1.2, 12, leaf < 0 ? -13.6 : .32], To = [x + 1.2, 30, leaf < 0 ? -.32 : 13.6],
            RotationOrigin = [x, 0, leaf * 13.44],
            RotationY = (mask & 1 << gate) == 0 ? 0 : side * leaf * 90,
            FacesResolved = new ShapeElementFace[6], ScaleX = 1, ScaleY = 1, ScaleZ = 1
        }).ToArray();
    }
}

/// <summary>Station safety gate state. Commits are versioned changes to the route record.</summary>
internal static class LargeStationGateState
{
    internal static bool Toggle(LargeSingleRouteStore store, string station, string operation, int gate, int expectedMask)
    {
        if (gate is < 0 or >= LargeStationGates.Count || !LargeStationGates.ValidMask(expectedMask)) return false;
        var record = store.FindNode(station);
        // Single throws unless the record holds exactly one node with this id.
        var node = record?.Nodes.Single(n => n.Id == station);
        // Only a complete, unrefunded roofed station whose completion operation matches, and whose
        // mask still equals the caller's expected mask, is toggled. A stale toggle returns false.
        if (node is not { Kind: LargeSingleStructureKind.RoofedStation,
                Construction: { Phase: ConstructionCompletionPhase.Complete, Refund: null } construction }
            || construction.CompletionOperationId != operation || node.GateMask != expectedMask) return false;
        // The revision is captured before the increment so that TryCommit can compare it with the
        // stored one.
        var expectedRevision = record!.Revision;
        // XOR flips only the chosen gate; for example, mask 1 with gate 1 becomes 3.
        node.GateMask ^= 1 << gate;
        record.Revision++;
        return store.TryCommit(record, expectedRevision);
    }
}
