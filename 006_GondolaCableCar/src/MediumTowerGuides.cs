/*
 * Splits a Medium tower's wheel shape into a body part and one guide roller part per side for
 * rendering. It also adds guide contact points to cable spans that touch a Wall or Ceiling
 * turnaround. RenderParts filters cloned shapes by element name. DressSpan asks Contact for a
 * point at each end, and Contact picks the roller side from where the span heads relative to the
 * tower's facing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>Guide rollers on Medium turnaround towers.</summary>
internal static class MediumTowerGuides
{
    /// <summary>
    /// Sideways distance of each guide roller from the cable line, used both as the rendered
    /// roller's Z pivot and as the contact point's local Z, so the drawn roller and the cable meet
    /// at the same offset.
    /// </summary>
    internal const double Offset = 1.35;
    internal const float Radius = 3f / 16;
    internal static bool Supported(MediumLoopStructureKind kind) => kind is MediumLoopStructureKind.WallTurnaround or MediumLoopStructureKind.CeilingTurnaround;
    internal readonly record struct RenderPart(string Name, Shape Shape, Vec3f Pivot, float AngleScale);

    internal static IEnumerable<RenderPart> RenderParts(MediumLoopStructureRecord structure, int index, Shape source)
    {
        Shape Clone(Func<ShapeElement, bool> include)
        {
            Shape shape = source.Clone();
            shape.Elements = shape.Elements.Where(include).ToArray();
            return shape;
        }
        Vec3f pivot = !MediumLoopGeometry.IsTurnaround(structure.Kind) ? MediumWheelMotion.Pivot(structure, index) : new();
        // Unsupported kinds get the whole source shape as one part with no guide split.
        if (!Supported(structure.Kind)) { yield return new(string.Empty, source, pivot, 1); yield break; }
        yield return new(string.Empty, Clone(e => !IsGuide(e)), pivot, 1);
        foreach (int side in new[] { -1, 1 })
        {
            Shape guide = Clone(e => e.Name?.StartsWith($"wheel-{index}/Guide {side} ", System.StringComparison.Ordinal) ?? false);
            if (guide.Elements.Length > 0)
                yield return new($"-guide-{side}", guide, new(pivot.X, (float)MediumLoopGeometry.CableHeight(structure.Kind) - Radius, (float)(side * Offset)), 2);
        }
    }
    private static bool IsGuide(ShapeElement element) => element.Name?.Contains("/Guide ", System.StringComparison.Ordinal) ?? false;

    /// <summary>Inserts guide contact points next to the span ends at supported towers, keeping the endpoints.</summary>
    internal static Vec3d[] DressSpan(Vec3d[] original, MediumLoopStructureRecord a, string portA, MediumLoopStructureRecord b, string portB)
    {
        // A span with fewer than three points has no interior to trim, and ends closer than 5.4
        // apart are left as they are.
        if (original.Length < 3 || original[0].DistanceTo(original[^1]) < 5.4) return original;
        int start = 1, end = original.Length - 2;
        Vec3d entry = Contact(a, portA, original[^1]), exit = Contact(b, portB, original[0]);
        if (entry is null && exit is null) return original;
        // Interior points within 1.65 of an end that gains a contact are dropped. The start < end
        // and end > start guards always keep at least one interior point.
        if (entry is not null) while (start < end && original[start].DistanceTo(original[0]) < 1.65) start++;
        if (exit is not null) while (end > start && original[end].DistanceTo(original[^1]) < 1.65) end--;
        var values = new List<Vec3d>(original.Length + 2) { original[0] };
        if (entry is not null) values.Add(entry);
        for (int i = start; i <= end; i++) values.Add(original[i]);
        if (exit is not null) values.Add(exit);
        values.Add(original[^1]);
        return values.ToArray();
    }
    internal static Vec3d Contact(MediumLoopStructureRecord structure, string port, Vec3d toward)
    {
        if (!Supported(structure.Kind)) return null;
        Vec3d origin = MediumLoopGeometry.Port(structure, port);
        // Heading counts eighths of a turn, and forward projects the offset to the far point onto
        // the axis (-sin, cos). With heading 0 and toward 10 further in Z, forward is 10 and the
        // contact lands at local Z +1.35.
        double angle = structure.Heading * System.Math.PI / 4, forward = (-(toward.X - origin.X) * System.Math.Sin(angle)) + ((toward.Z - origin.Z) * System.Math.Cos(angle));
        if (System.Math.Abs(forward) < 0.000001) return null;
        return MediumLoopGeometry.LocalToWorld(structure, port == "left" ? -4 : 4, MediumLoopGeometry.CableHeight(structure.Kind), System.Math.Sign(forward) * Offset);
    }
}
