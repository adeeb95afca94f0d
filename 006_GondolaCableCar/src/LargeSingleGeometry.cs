/*
 * Works out where the cable runs over the guide rollers of Huge towers and splits wheel shapes so
 * those rollers can be drawn. Lead and ReturnLead pick a tower's fixed cable points from its
 * heading and from which side the far node lies on. Samples and ReturnSamples chain those points
 * around a sagging free span. Fit checks that span, then writes the sag and the walked length onto
 * the route edge. LargeSingleGuideSpan reads those two values back to map distance to pose, and
 * position to distance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal static class LargeTowerGuides
{
    /// <summary>
    /// Offsets along a tower's local axis, in blocks: guide rollers sit at Inner and Outer on
    /// either side of the anchor, and return rollers sit at ReturnOffset; Radius lowers the guide
    /// pivot and is the smallest sample spacing.
    /// </summary>
    internal const double Inner = 1.15, Outer = 2.35, Radius = .25, ReturnOffset = 1.75,
        HeavyGrooveRadius = .455;
    /// <summary>
    /// Only the two heavy kinds from revision 2 have rollers; every other node keeps its cable on
    /// the anchor.
    /// </summary>
    internal static bool Supported(LargeSingleNode node) =>
        node.Kind is LargeSingleStructureKind.StructureHeavyA or LargeSingleStructureKind.StructureHeavyB &&
        node.GeometryRevision >= 2;
    internal static Vec3d Contact(LargeSingleNode node, double z)
    {
        // Heading counts 45° steps and the local axis is (-sin, 0, cos): at heading 0, z = 1.15
        // lands 1.15 toward +Z, and at heading 2 it lands 1.15 toward -X.
        double yaw = node.Heading * Math.PI / 4;
        return node.Anchor.AddCopy(-z * Math.Sin(yaw), 0, z * Math.Cos(yaw));
    }
    internal static Vec3d[] Lead(LargeSingleNode node, Vec3d toward)
    {
        if (!Supported(node)) return new[] { node.Anchor };
        double yaw = node.Heading * Math.PI / 4;
        // The sign of the far point's projection on that axis picks the roller side; e.g. heading
        // 0 with the target toward +Z gives anchor, +1.15, +2.35.
        double side = -(toward.X - node.Anchor.X) * Math.Sin(yaw) + (toward.Z - node.Anchor.Z) * Math.Cos(yaw);
        int sign = Math.Sign(side);
        // A target exactly square to the axis gives sign 0 and no rollers; the last entry is where
        // the free span starts.
        return sign == 0 ? new[] { node.Anchor } : new[] { node.Anchor, Contact(node, sign * Inner), Contact(node, sign * Outer) };
    }
    internal static Vec3d[] ReturnLead(LargeSingleNode node, Vec3d toward)
    {
        Vec3d support = LargeSingleCableVisuals.Bottom(node);
        // The return cable starts at the bottom support and, from revision 8, gets one contact
        // 1.75 along the axis from the anchor and 0.75 lower.
        if (!Supported(node) || node.GeometryRevision < 8) return new[] { support };
        double yaw = node.Heading * Math.PI / 4;
        double side = -(toward.X - node.Anchor.X) * Math.Sin(yaw) + (toward.Z - node.Anchor.Z) * Math.Cos(yaw);
        int sign = Math.Sign(side);
        return sign == 0 ? new[] { support } :
            new[] { support, Contact(node, sign * ReturnOffset).Add(0, -.75, 0) };
    }
    internal static IEnumerable<Vec3d> ReturnSamples(LargeSingleNode a, LargeSingleNode b, double sag, double spacing)
    {
        // Yields a's lead outward, the sampled span between both last lead points, then b's lead
        // inward, so the span's endpoints are not repeated.
        var first = ReturnLead(a, b.Anchor);
        var last = ReturnLead(b, a.Anchor);
        for (int i = 0; i < first.Length - 1; i++) yield return first[i];
        foreach (var point in CableGeometry.SampleSpan(first[^1], last[^1], sag, spacing)) yield return point;
        for (int i = last.Length - 2; i >= 0; i--) yield return last[i];
    }
    internal static bool Fit(LargeSingleNode a, LargeSingleNode b, GondolaCableCarConfig config,
        RouteEdgeRecord edge, out string reason)
    {
        reason = string.Empty;
        if (!Supported(a) && !Supported(b)) return true;
        var supports = new[] { Lead(a, b.Anchor), Lead(b, a.Anchor) };
        Vec3d endA = supports[0][^1], endB = supports[1][^1];
        // MinSpanBlocks is zeroed so a free span made shorter by the leads is not rejected for
        // that; every other limit is kept.
        var probe = new GondolaCableCarConfig
        {
            MinSpanBlocks = 0, MaxSpanBlocks = config.MaxSpanBlocks, MaxGrade = config.MaxGrade,
            SagRatio = config.SagRatio, MinSagBlocks = config.MinSagBlocks, MaxSagBlocks = config.MaxSagBlocks,
            CableSampleSpacing = config.CableSampleSpacing
        };
        // Horizontal dot product of the free span with the anchor direction. Example: anchors 4
        // apart on X, each lead 2.35 long: the ends are -0.7 apart, giving -2.8, so the rollers
        // overlap.
        double delta = (endB.X - endA.X) * (b.Anchor.X - a.Anchor.X) + (endB.Z - endA.Z) * (b.Anchor.Z - a.Anchor.Z);
        if (delta <= .001)
        {
            reason = "The Huge tower guide rollers would overlap along this cable.";
            return false;
        }
        if (!CableGeometry.TryCalculateSpan(endA, endB, probe, out var geometry, out reason)) return false;
        edge.Sag = geometry.Sag;
        double length = 0; Vec3d previous = null;
        // The summed length includes both leads, which LargeSingleGuideSpan subtracts back out.
        double spacing = Math.Max(Radius, config.CableSampleSpacing);
        foreach (var point in Samples(a, b, edge.Sag, spacing))
        {
            if (previous is not null) length += Distance(previous, point);
            previous = point;
        }
        edge.ApproximateLength = length;
        return true;
    }
    internal static double Distance(Vec3d a, Vec3d b) => Math.Sqrt(a.SquareDistanceTo(b));
    internal static IEnumerable<Vec3d> Samples(LargeSingleNode a, LargeSingleNode b, double sag, double spacing)
    {
        var leadA = Lead(a, b.Anchor); var leadB = Lead(b, a.Anchor);
        for (int i = 0; i < leadA.Length - 1; i++) yield return leadA[i];
        foreach (var point in CableGeometry.SampleSpan(leadA[^1], leadB[^1], sag, spacing))
            yield return point;
        for (int i = leadB.Length - 2; i >= 0; i--) yield return leadB[i];
    }
    private static Shape WithCableGroove(Shape source, int index)
    {
        var shape = source.Clone();
        string prefix = "Heavy wheel " + index + " groove ";
        foreach (var element in shape.Elements.SelectMany(e => e.Children ?? Array.Empty<ShapeElement>())
                                         .Where(e => e.Name.StartsWith(prefix, StringComparison.Ordinal)))
        {
            // Each groove child's top moves to 7.28 shape units (0.455 × 16) above its rotation
            // origin, and its Z extent scales about the origin's Z by the same ratio; origin Y 8
            // with top 14 shifts Y by +1.28 and scales Z by about 1.213.
            double pivot = element.RotationOrigin[1], rear = element.RotationOrigin[2];
            double height = element.To[1] - pivot;
            double target = HeavyGrooveRadius * 16;
            double ratio = target / height;
            element.From[1] += target - height; element.To[1] += target - height;
            element.From[2] = rear + (element.From[2] - rear) * ratio;
            element.To[2] = rear + (element.To[2] - rear) * ratio;
        }
        return shape;
    }
    internal readonly record struct RenderPart(string Name, Shape Shape, Vec3f Pivot, float Scale);
    internal static IEnumerable<RenderPart> RenderParts(Shape source, LargeSingleStructureKind kind, int index, int revision)
    {
        // The groove is applied before any split, so every part carries it.
        var pivot = LargeSingleWheelMotion.Pivot(kind, index, revision);
        source = WithCableGroove(source, index);
        if (revision < 2 || kind is not (
            LargeSingleStructureKind.StructureHeavyA or LargeSingleStructureKind.StructureHeavyB))
        {
            yield return new RenderPart(string.Empty, source, pivot, 1);
            yield break;
        }

        // Only children of the first top-level element are filtered; other top-level elements stay
        // in every part.
        Shape Guide(Func<ShapeElement, bool> include)
        {
            var shape = source.Clone();
            shape.Elements[0].Children = (shape.Elements[0].Children ?? Array.Empty<ShapeElement>()).Where(include).ToArray();
            return shape;
        }
        yield return new RenderPart(string.Empty,
            Guide(e => !e.Name.StartsWith("Tower guide ", StringComparison.Ordinal) &&
                       !e.Name.StartsWith("Tower return guide ", StringComparison.Ordinal)), pivot, 1);
        double cableHeight = LargeSingleStructureDesign.For(kind, revision).CableHeight;
        // Invariant culture builds the same prefix on every locale.
        string ReturnPrefix(double z) => "Tower return guide " + z.ToString(CultureInfo.InvariantCulture) + " ";
        foreach (double z in new[] { -Outer, -Inner, Inner, Outer })
        {
            string prefix = "Tower guide " + z.ToString(CultureInfo.InvariantCulture) + " ";
            // One part per guide roller, pivoted Radius below cable height at that roller's z,
            // with scale 2.
            yield return new RenderPart("-guide-" + z.ToString(CultureInfo.InvariantCulture),
                Guide(e => e.Name.StartsWith(prefix, StringComparison.Ordinal)),
                new Vec3f(0, (float)(cableHeight - Radius), (float)z), 2);
        }
        // Return rollers come only from revision 8, matching ReturnLead.
        if (revision < 8) yield break;
        foreach (double z in new[] { -ReturnOffset, ReturnOffset })
        {
            string prefix = ReturnPrefix(z);
            yield return new RenderPart("-return-guide-" + z.ToString(CultureInfo.InvariantCulture),
                Guide(e => e.Name.StartsWith(prefix, StringComparison.Ordinal)),
                new Vec3f(0, (float)(cableHeight - 1), (float)z), -2);
        }
    }
}

/// <summary>
/// Splits an edge into a straight lead a→start, a sagging span start→end and a straight lead end→b,
/// using the Sag and ApproximateLength written by Fit.
/// </summary>
internal sealed class LargeSingleGuideSpan
{
    private readonly Vec3d a, b, start, end;
    private readonly double first, last, free, sag;
    internal double Length => first + free + last;
    internal LargeSingleGuideSpan(LargeSingleNode nodeA, LargeSingleNode nodeB, RouteEdgeRecord edge)
    {
        a = nodeA.Anchor;
        b = nodeB.Anchor;
        start = LargeTowerGuides.Lead(nodeA, b)[^1];
        end = LargeTowerGuides.Lead(nodeB, a)[^1];
        // Leads are collinear, so this is 2.35 for a lead with rollers and 0 for a bare anchor.
        first = LargeTowerGuides.Distance(a, start);
        last = LargeTowerGuides.Distance(b, end);
        free = edge.ApproximateLength - first - last;
        sag = edge.Sag;
        if (free <= 0 || !double.IsFinite(free)) throw new ArgumentException("Invalid Large guide span length.");
    }
    internal RoutePose Pose(double distance)
    {
        // With leads 2.35 and free 40, distance 1 lies 0.43 along the first lead and 22.35 lies
        // halfway along the span; the zero checks skip bare-anchor leads.
        distance = Math.Clamp(distance, 0, Length);
        if (first > 0 && distance < first)
            return CableGeometry.PoseOnSpan(a, start, 0, distance / first);
        if (last > 0 && distance > first + free)
            return CableGeometry.PoseOnSpan(end, b, 0, (distance - first - free) / last);
        return CableGeometry.PoseOnSpan(start, end, sag, (distance - first) / free);
    }
    internal bool TryProject(Vec3d position, out double distance)
    {
        double best = double.MaxValue, projected = 0;
        // Projects in XZ onto each piece's chord, clamps to [0,1], and keeps the piece whose cable
        // point is closest in 3D; earlier pieces win ties, and pieces with almost no horizontal
        // length are skipped.
        void Project(Vec3d from, Vec3d to, double offset, double length, bool curved)
        {
            double dx = to.X - from.X, dz = to.Z - from.Z;
            double squared = dx * dx + dz * dz;
            if (squared < .000000001) return;
            double along = Math.Clamp((
                (position.X - from.X) * dx + (position.Z - from.Z) * dz) / squared, 0, 1);
            var point = CableGeometry.PointOnParabola(from, to, curved ? sag : 0, along);
            double distanceSquared = point.SquareDistanceTo(position);
            if (distanceSquared < best) { best = distanceSquared; projected = offset + along * length; }
        }
        distance = 0;
        Project(a, start, 0, first, false);
        Project(start, end, first, free, true);
        Project(end, b, first + free, last, false);
        distance = projected;
        // True only within 1e-5 blocks of the cable; distance keeps the best guess, or 0 if every
        // piece was skipped.
        return best < .0000000001;
    }
}
