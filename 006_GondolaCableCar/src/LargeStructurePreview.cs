/*
 * Builds reduced preview copies of large cabin and structure shapes. Simplify copies the element
 * tree, dropping small hardware, merging tile and timber-section runs, and keeping only end frames
 * of roofs and end rungs of ladders. Cabin then flattens each top-level group into stable leaves,
 * picks leaves round-robin across groups up to a member budget, and prunes the copied tree down to
 * the chosen leaves. Every element in the result is a new copy, so pruning never touches the
 * source shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GondolaCableCar;

/// <summary>
/// Record struct equality compares all four fields, so equal kind, style, rotation and cell give
/// equal keys.
/// </summary>
readonly record struct CollisionMapKey(GondolaNodeKind Kind,
    GondolaStructureStyle StructureStyle, int QuarterTurns, CollisionCell Cell);

static class LargeStructurePreview
{
    /// <summary>
    /// Budgets below 96 never take the huge-cabin path, even for huge shapes.
    /// </summary>
    internal static Vintagestory.API.Common.Shape Cabin(
        Vintagestory.API.Common.Shape source, int maximumMembers = 256)
    {
        if (maximumMembers >= 96 && CabinHugePlacementPreview.IsHuge(source)) return CabinHugePlacementPreview.Create(source);
        Vintagestory.API.Common.Shape simplified = Simplify(source);
        // With a single block-centre anchor at the root, its children count as the groups, so the
        // budget is spread below the anchor rather than spent on one group.
        Vintagestory.API.Common.ShapeElement[][] stable = (1 == simplified.Elements.Length
                && "Large block-centre anchor" == simplified.Elements[0].Name
                    ? simplified.Elements[0].Children
                    : simplified.Elements)
            .Select(group => Leaves(group).Where(IsStable).ToArray())
            .Where(group => group.Length > 0).Select(Ordered).ToArray();
        System.Collections.Generic.HashSet<Vintagestory.API.Common.ShapeElement> selected = new();
        // Round r takes the r-th ordered leaf of each group, so every group gets its extremes
        // before any group gets detail; the loop ends at the budget or when all groups run out.
        for (int round = 0; selected.Count < maximumMembers
                && stable.Any(members => round < members.Length); round++)
        {
            foreach (var members in stable)
                if (round < members.Length && selected.Count < maximumMembers)
                    selected.Add(members[round]);
        }
        // Keep rewrites Children on the simplified copies, and drops a parent once none of its
        // descendants was selected.
        simplified.Elements = simplified.Elements.Where(Keep).ToArray();
        return simplified;

        // The six leaves reaching furthest on each axis come first so the silhouette survives
        // small budgets, then even-indexed members, then the rest; Distinct removes the repeats.
        Vintagestory.API.Common.ShapeElement[] Ordered(
            Vintagestory.API.Common.ShapeElement[] members) =>
            Enumerable.Range(0, 3).SelectMany(j => new[]
                    { members.MinBy(k => k.From[j])!, members.MaxBy(l => l.To[j])! })
                .Concat(members.Where((_, i) => 0 == i % 2)).Concat(members).Distinct()
                .ToArray();
        bool Keep(Vintagestory.API.Common.ShapeElement e)
        {
            if (e.Children is { Length: > 0 })
                return (e.Children = e.Children.Where(Keep).ToArray()).Length > 0;
            return selected.Contains(e);
        }
    }

    /// <summary>
    /// Only Elements is set on the new shape.
    /// </summary>
    internal static Vintagestory.API.Common.Shape Simplify(
        Vintagestory.API.Common.Shape source) =>
        new()
        {
            Elements = source.Elements.Select(SimplifyGroup).ToArray()
        };

    static Vintagestory.API.Common.ShapeElement SimplifyGroup(
        Vintagestory.API.Common.ShapeElement group)
    {
        // Containers are copied without children, since Copy does not carry Children over.
        if (CabinMaterialTiling.Container(group)) return Copy(group);
        var kept = new System.Collections.Generic.List<Vintagestory.API.Common.ShapeElement>();
        var children = group.Children ?? Array.Empty<Vintagestory.API.Common.ShapeElement>();
        foreach (var hierarchy in children.Where(e => e.Children is { Length: > 0 }))
            kept.Add(SimplifyGroup(hierarchy));
        foreach (var members in children
                     .Where(e => null == e.Children || 0 == e.Children.Length)
                     .Where(Include).GroupBy(MemberName))
            kept.Add(Merge(members.Key, members.ToArray()));
        // Roof elements named with " board " are grouped by the name minus its last word, so "x
        // board 1" to "x board 5" keep only boards 1 and 5.
        if (group.Name.StartsWith("roof-", StringComparison.Ordinal))
        {
            var selected = new System.Collections.Generic.List<Vintagestory.API.Common.ShapeElement>();
            foreach (var frame in kept.GroupBy(e => e.Name.Contains(" board ", StringComparison.Ordinal)
                         ? e.Name[..e.Name.LastIndexOf(' ')] : e.Name))
            {
                selected.Add(frame.First());
                if (frame.Count() > 1) selected.Add(frame.Last());
            }
            kept = selected;
        }
        // The kept rungs are moved to the end of the list.
        if (group.Name.StartsWith("ladder-", StringComparison.Ordinal))
        {
            var rungs = kept.Where(e => e.Name.Contains(" rung ", StringComparison.Ordinal)).ToArray();
            kept.RemoveAll(e => e.Name.Contains(" rung ", StringComparison.Ordinal));
            if (rungs.Length > 0) kept.Add(rungs[0]);
            if (rungs.Length > 1) kept.Add(rungs[^1]);
        }
        var result = Copy(group); result.Children = kept.ToArray(); return result;
    }

    /// <summary>
    /// Small fittings are dropped; heavy wheels, tower guides and return guides keep only their
    /// named main parts.
    /// </summary>
    static bool Include(Vintagestory.API.Common.ShapeElement element)
    {
        string name = element.Name ?? string.Empty;
        if (name.Contains("rivet", StringComparison.Ordinal)
            || name.Contains("collar", StringComparison.Ordinal)
            || name.Contains(" joint ", StringComparison.Ordinal)
            || name.Contains(" shoe ", StringComparison.Ordinal)
            || name.Contains("iron foot", StringComparison.Ordinal)
            || name.Contains(" strap ", StringComparison.Ordinal))
            return false;
        if (name.StartsWith("Heavy wheel ", StringComparison.Ordinal))
            return name.Contains(" groove ", StringComparison.Ordinal)
                || name.Contains("hanger", StringComparison.Ordinal)
                || name.Contains("ceiling bridge", StringComparison.Ordinal);
        if (name.StartsWith("Tower guide ", StringComparison.Ordinal))
            return name.Contains(" tread ", StringComparison.Ordinal);
        if (name.StartsWith("Tower return guide ", StringComparison.Ordinal))
            return name.EndsWith(" hub", StringComparison.Ordinal);
        if (name.Contains("saddle wrap", StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>
    /// Cuts at " tile " or else " timber section ", so "Beam timber section 3" groups under "Beam".
    /// </summary>
    static string MemberName(Vintagestory.API.Common.ShapeElement element)
    {
        string name = element.Name;
        int split = name.IndexOf(" tile ", StringComparison.Ordinal);
        if (split < 0) split = name.IndexOf(" timber section ", StringComparison.Ordinal);
        return split < 0 ? name : name[..split];
    }

    static Vintagestory.API.Common.ShapeElement Merge(
        string name, Vintagestory.API.Common.ShapeElement[] parts)
    {
        var merged = Copy(parts[0]);
        merged.Name = name;
        // Return-guide hubs are resized to an 8.8-unit span on axes 1 and 2 around their centre:
        // From 2, To 6 becomes -0.4 to 8.4.
        if (name.StartsWith("Tower return guide ", StringComparison.Ordinal)
            && name.EndsWith(" hub", StringComparison.Ordinal))
            for (int axis = 1; axis <= 2; axis++)
            {
                double centre = (merged.From[axis] + merged.To[axis]) / 2;
                merged.From[axis] = centre - 4.4;
                merged.To[axis] = centre + 4.4;
            }
        if (1 == parts.Length) return merged;
        // Timber sections become one length-weighted piece: sections at y 0–4 and 4–10 give length
        // 10 and centre y (4·2 + 6·7)/10 = 5, so y runs 0 to 10, taking x and z sizes from the
        // first section.
        if (parts[0].Name.Contains(" timber section ", StringComparison.Ordinal))
        {
            double length = parts.Sum(p => p.To[1] - p.From[1]);
            double[] centre = Enumerable.Range(0, 3).Select(axis =>
                    parts.Sum(p =>
                        (p.To[1] - p.From[1]) * (p.From[axis] + p.To[axis]) / 2)
                    / length).ToArray();
            double[] extent = { parts[0].To[0] - parts[0].From[0], length,
                parts[0].To[2] - parts[0].From[2] };
            merged.From = Enumerable.Range(0, 3).Select(
                axis => centre[axis] - extent[axis] / 2).ToArray();
            merged.To = Enumerable.Range(0, 3).Select(
                axis => centre[axis] + extent[axis] / 2).ToArray();
            merged.RotationOrigin = centre;
        }
        else
        {
            // Other merges take the union bounding box of all parts.
            merged.From = Enumerable.Range(0, 3)
                .Select(a => parts.Min(p => p.From[a])).ToArray();
            merged.To = Enumerable.Range(0, 3)
                .Select(a => parts.Max(p => p.To[a])).ToArray();
        }
        return merged;
    }

    /// <summary>
    /// Coordinates are copied to new arrays; faces are left as six empty slots and Children is not
    /// copied.
    /// </summary>
    static Vintagestory.API.Common.ShapeElement Copy(
        Vintagestory.API.Common.ShapeElement e) => new() {
            Name = e.Name, From = e.From.ToArray(), To = e.To.ToArray(),
            RotationOrigin = e.RotationOrigin?.ToArray(),
            RotationX = e.RotationX, RotationY = e.RotationY, RotationZ = e.RotationZ,
            ScaleX = e.ScaleX, ScaleY = e.ScaleY, ScaleZ = e.ScaleZ,
            FacesResolved = new Vintagestory.API.Common.ShapeElementFace[6]
        };

    internal static IEnumerable<Vintagestory.API.Common.ShapeElement> Leaves(
        Vintagestory.API.Common.ShapeElement element) =>
        element.Children is { Length: > 0 }
            ? element.Children.SelectMany(Leaves)
            : new[] { element };

    /// <summary>
    /// Sizes are in blocks (16 units each): the largest side must reach 0.4 and the smallest 0.025,
    /// so an 8×1×0.5 element (0.5, 0.0625, 0.03125) passes.
    /// </summary>
    internal static bool IsStable(Vintagestory.API.Common.ShapeElement e)
    {
        double[] size = Enumerable.Range(0, 3).Select(
                axis => Math.Abs(e.To[axis] - e.From[axis]) / 16)
            .ToArray();
        return size.Max() >= .4 && size.Min() >= .025;
    }
}
