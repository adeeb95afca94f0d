/*
 * Builds a contour guide for the huge cabin's attic gables, shown while the next construction
 * stage is one of the two attic walls. Create walks a shape to find the "Large end walls and
 * windows" element and groups its "Attic gable" children into one pier per X centre. For each pier
 * it traces the top outline across Z, thins that outline with Simplify, and replaces the gable
 * boxes with thin rotated bars along the closed outline. Simplify is a Ramer–Douglas–Peucker
 * reduction that keeps only the points straying more than the tolerance from a chord.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace GondolaCableCar;

internal static class CabinHugeGableGuide
{
    internal static Shape For(ConstructionSiteState site, Shape montage)
    {
        // Both conditions must hold; for any other profile, a null next stage or a different stage
        // code, the montage is returned unchanged.
        var pair = site.ProfileCode == "cabin-build-huge" && site.NextStage()?.Code is "wall-attic-front" or "wall-attic-rear";
        return pair ? Create(montage) : montage;
    }

    internal static Shape Create(Shape source)
    {
        void Visit(ShapeElement root)
        {
            // Recursion continues until the target group is found, and the target's own children
            // are not searched further.
            if (root.Name != "Large end walls and windows")
            {
                foreach (var child in root.Children ?? Array.Empty<ShapeElement>()) Visit(child);
                return;
            }
            var original = root.Children ?? Array.Empty<ShapeElement>();
            var gables = original.Where(e => e.Name.StartsWith("Attic gable ", StringComparison.Ordinal)).ToArray();
            // Without any gable elements the group is left as it was.
            if (gables.Length == 0) return;
            var children = new List<ShapeElement>(original.Except(gables));
            // Gables whose X midpoints agree to six decimals form one pier; for example, boxes
            // spanning X 0..2 and 0.5..1.5 both centre on 1.
            foreach (var pier in gables.GroupBy(e => Math.Round((e.From[0] + e.To[0]) / 2d, 6)))
            {
                // Each member becomes one Z span carrying its highest top, sorted by start Z,
                // which gives the stepped roofline of the pier.
                var profile = pier.GroupBy(e => CabinHugeBuildPlan.Member(e.Name)).Select(g => (
                    Z1: g.Min(e => e.From[2]), Z2: g.Max(e => e.To[2]), Top: g.Max(e => e.To[1])))
                    .OrderBy(s => s.Z1).ToArray();
                var x1 = pier.Min(e => e.From[0]); var x2 = pier.Max(e => e.To[0]); var bottom = pier.Min(e => e.From[1]);
                // The outline runs from the first member's left edge, through the mid-top of every
                // member, to the last member's right edge, all at member top heights.
                var points = new List<(double Z, double Y)> { (profile[0].Z1, profile[0].Top) };
                points.AddRange(profile.Select(s => ((s.Z1 + s.Z2) / 2d, s.Top)));
                points.Add((profile[^1].Z2, profile[^1].Top));
                // The bottom corners are added and the first point is repeated, closing the
                // outline into a loop.
                var guide = new List<(double Z, double Y)> { (profile[0].Z1, bottom) };
                guide.AddRange(Simplify(points, 0.25));
                guide.Add((profile[^1].Z2, bottom));
                guide.Add(guide[0]);
                // Each edge becomes a bar of full pier width in X and 0.5 deep, its length laid
                // along Y and then tilted about X by atan2(dZ, dY); an edge from (Z 0, Y 0) to (Z
                // 10, Y 0) gives a bar 10 long rotated 90° to lie along Z.
                for (var index = 0; index < guide.Count - 1; index++)
                {
                    var a = guide[index]; var b = guide[index + 1];
                    var diffY = b.Y - a.Y; var diffZ = b.Z - a.Z;
                    var length = Math.Sqrt(diffY * diffY + diffZ * diffZ);
                    var centreY = (a.Y + b.Y) / 2d; var centreZ = (a.Z + b.Z) / 2d;
                    children.Add(new ShapeElement
                    {
                        Name = "Huge gable contour " + pier.Key + " edge " + index,
                        From = new[] { x1, centreY - length / 2d, centreZ - .25 },
                        To = new[] { x2, centreY + length / 2d, centreZ + .25 },
                        RotationOrigin = new[] { (x1 + x2) / 2d, centreY, centreZ },
                        RotationX = Math.Atan2(diffZ, diffY) * 180d / Math.PI,
                        ScaleX = 1, ScaleY = 1, ScaleZ = 1,
                        FacesResolved = new ShapeElementFace[6]
                    });
                }
            }
            root.Children = children.ToArray();
        }
        // Edits are made on the shape returned by LargeStructurePreview.Simplify, and that same
        // shape is returned.
        var copy = LargeStructurePreview.Simplify(source);
        foreach (var root in copy.Elements) Visit(root);
        return copy;
    }

    private static IEnumerable<(double Z, double Y)> Simplify(IReadOnlyList<(double Z, double Y)> points, double tolerance)
    {
        // The endpoints are always kept, and the sorted set returns the kept points in their
        // original order.
        var keep = new SortedSet<int> { 0, points.Count - 1 };
        void Visit(int first, int last)
        {
            var a = points[first];
            var b = points[last];
            var dz = b.Z - a.Z;
            var dy = b.Y - a.Y;
            var length = Math.Sqrt(dz * dz + dy * dy);
            var worst = -1;
            // Starting drift at the tolerance means only a point strictly farther away than the
            // tolerance can be chosen.
            var drift = tolerance;
            for (var index = first + 1; index < last; index++)
            {
                // This is the perpendicular distance from the chord, the cross product magnitude
                // divided by the chord length. For chord (0,0)-(2,0) and point (1,0.1) it is 0.1,
                // which is under 0.25, so that point is dropped.
                var distance = Math.Abs(dy * (points[index].Z - a.Z) - dz * (points[index].Y - a.Y)) / length;
                if (distance > drift) { drift = distance; worst = index; }
            }
            // When no point lies beyond the tolerance, this span needs no further points.
            if (worst < 0) return;
            keep.Add(worst);
            Visit(first, worst);
            Visit(worst, last);
        }
        Visit(0, points.Count - 1);
        return keep.Select(i => points[i]);
    }
}
