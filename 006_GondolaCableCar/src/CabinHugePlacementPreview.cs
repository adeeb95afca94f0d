/*
 * Builds a fixed wireframe silhouette of the huge cabin out of thin boxes for the placement
 * preview. Create lays out floors, posts, beams, walls, windows, rails, roof facets, suspension
 * and the cable grip in block units, scales them by 16 into shape units, and nests them under one
 * zero-size container. ForPlacement passes Create a lone block-centre anchor, so the silhouette
 * comes back hung beneath a copy of that anchor; any other source yields the silhouette as the
 * only top-level element. IsHuge recognises a huge cabin shape by its lower floor element, found
 * either at top level or directly under the anchor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace GondolaCableCar;

internal static class CabinHugePlacementPreview
{
    /// <summary>
    /// For scale, Create below builds 71 members.
    /// </summary>
    internal const int MemberBudget = 96;

    internal static Shape ForPlacement()
    {
        // The anchor has zero size and sits at (8, 4, 8) in shape units, inside one block.
        var anchor = new Shape { Elements = new[] {
            new ShapeElement { Name = "Large block-centre anchor", From = new[] { 8d, 4d, 8d }, To = new[] { 8d, 4d, 8d },
                ScaleX = 1, ScaleY = 1, ScaleZ = 1, FacesResolved = new ShapeElementFace[6] } } };
        return Create(anchor);
    }

    internal static bool IsHuge(Shape source) =>
        source.Elements.Any(e => e.Name == "Large lower floor" || (e.Name == "Large block-centre anchor" && e.Children?.Any(c => c.Name == "Large lower floor") == true));

    internal static Shape Create(Shape source)
    {
        var members = new List<ShapeElement>();
        // Coordinates are given in blocks, and multiplying by 16 gives shape units, so 6.32
        // becomes 101.12.
        void Box(string name, double x1, double y1, double z1, double x2, double y2, double z2) => members.Add(new ShapeElement
        { Name = name, From = new[] { x1 * 16, y1 * 16, z1 * 16 }, To = new[] { x2 * 16, y2 * 16, z2 * 16 }, ScaleX = 1, ScaleY = 1, ScaleZ = 1, FacesResolved = new ShapeElementFace[6] });
        // Beam makes a box whose Y extent equals the segment length around its midpoint. It then
        // rotates the box about X by atan2(dz, dy) and about Z by the negated tilt from dx, so the
        // box's long axis follows the segment. Roof facet 0 runs from (y 8.24, z -3.5) to (y 8.48,
        // z -3.125), giving a length of about 0.445, RotationX of about 57.4° and RotationZ of 0.
        void Beam(string name, double x1, double y1, double z1, double x2, double y2, double z2, double width, double depth)
        {
            var dx = x2 - x1; var dy = y2 - y1; var dz = z2 - z1;
            var length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            var cx = (x1 + x2) / 2; var cy = (y1 + y2) / 2; var cz = (z1 + z2) / 2;
            Box(name, cx - width / 2, cy - length / 2, cz - depth / 2, cx + width / 2, cy + length / 2, cz + depth / 2);
            var box = members[^1];
            // Rotation pivots on the segment midpoint, scaled to shape units like the box itself.
            box.RotationOrigin = new[] { cx * 16, cy * 16, cz * 16 };
            box.RotationX = Math.Atan2(dz, dy) * 180 / Math.PI;
            box.RotationZ = -Math.Atan2(dx, Math.Sqrt(dy * dy + dz * dz)) * 180 / Math.PI;
        }

        Box("Huge lower floor", -6.32, -0.1875, -3.32, 6.32, 0, 3.32);
        // The upper floor is split into pieces, so its strip along positive Z leaves a gap from X
        // 1 to 4.25.
        Box("Huge upper floor", -6.32, 3.3125, -3.32, 6.32, 3.5, 2.125);
        Box("Huge upper floor front", -6.32, 3.3125, 2.125, 1, 3.5, 3.32);
        Box("Huge upper floor rear", 4.25, 3.3125, 2.125, 6.32, 3.5, 3.32);
        Box("Huge attic floor", -6.32, 6.3125, -3.32, 4.3125, 6.5, 3.32);
        foreach (var side in new[] { -3.375, 3.375 })
        {
            foreach (var x in new[] { -6.375, -4.2, -2.45, -1.02, 1.02, 2.45, 4.2, 6.375 })
            {
                // Corner posts at X ±6.375 are thicker and start just below the floor. Their tops
                // are (-1.19 + 101.84) / 16 ≈ 6.29 at positive X and (-1.19 + 106.41) / 16 ≈ 6.58
                // at negative X, while inner posts run from 0 to 6.425.
                var full = Math.Abs(x) == 6.375;
                var radius = full ? .125 : .08;
                var bottom = full ? -.074375 : 0;
                var top = full ? (-1.19 + (x > 0 ? 101.84 : 106.41)) / 16 : 6.425;
                Box($"Huge post {x} {side}", x - radius, bottom, side - radius, x + radius, top, side + radius);
            }
            // The top side beam stops at 4.3125, which matches the end of the attic floor.
            foreach (var y in new[] { 0d, 3.5, 6.5 }) Box($"Huge side beam {y} {side}", -6.275, y - .075, side - .1, y == 6.5 ? 4.3125 : 6.275, y + .075, side + .1);
            Box($"Huge lower wall {side}", -3.25, .075, side - .075, 6.25, .9, side + .075);
            Box($"Huge lower windows {side}", -3.25, .99, side - .025, 6.25, 2.66, side + .025);
            foreach (var (from, to) in new[] { (-6.25, -.96), (.96, 4.25) })
            {
                Box($"Huge upper wall {from} {side}", from, 3.575, side - .075, to, 4.4, side + .075);
                Box($"Huge upper windows {from} {side}", from, 4.49, side - .025, to, 6.16, side + .025);
            }
            Box($"Huge lower balcony rail {side}", -6.25, .9, side - .05, -3.25, .99, side + .05);
            Box($"Huge middle balcony rail {side}", 4.25, 4.4, side - .05, 6.25, 4.49, side + .05);
            Box($"Huge upper balcony rail {side}", -6.25, 7.4, side - .05, -3.25, 7.49, side + .05);
            Box($"Huge attic side {side}", -3.25, 6.575, side - .04, 4.25, 8.075, side + .04);
        }
        foreach (var x in new[] { -6.375, 6.375 })
        {
            foreach (var y in new[] { 0.0, 3.5 }) Box($"Huge end beam {x} {y}", x - .1, y - .075, -3.25, x + .1, y + .075, 3.25);
            // Walls and balcony rails alternate between storeys: the negative end has its wall on
            // the upper storey at 3.5 and its rail on the lower one, and the positive end has the
            // reverse.
            var floor = x < 0 ? 3.5 : 0.0;
            Box($"Huge end wall {x}", x - .075, floor + .075, -3.25, x + .075, floor + .9, 3.25);
            Box($"Huge end windows {x}", x - .025, floor + .99, -3.25, x + .025, floor + 2.66, 3.25);
            Box($"Huge end balcony rail {x}", x - .05, (x < 0 ? 0 : 3.5) + .9, -3.375, x + .05, (x < 0 ? 0 : 3.5) + .99, 3.375);
        }
        // These are roof profile points given as (z, height), symmetric about z 0. Consecutive
        // pairs make seven facets, each 7.7 wide along X and centred on x 0.5.
        var roof = new[] { (x: -3.5, y: 8.24), (x: -3.125, y: 8.48), (x: -2.45, y: 8.73), (x: -1.3, y: 8.86),
            (x: 1.3, y: 8.86), (x: 2.45, y: 8.73), (x: 3.125, y: 8.48), (x: 3.5, y: 8.24) };
        for (var index = 0; index < roof.Length - 1; index++) Beam($"Huge roof facet {index}", .5, roof[index].y, roof[index].x, .5, roof[index + 1].y, roof[index + 1].x, 7.7, .1);
        foreach (var side in new[] { -1, 1 }) Beam($"Huge balcony canopy {side}", 5.375, 6.7, 0, 5.375, 6.36, side * 3.5, 2.25, .1);
        // Four hangers rise from (±2.5, 8.8, ±0.75) and converge toward the grip near x 0 at
        // height 10.3.
        foreach (var x in new[] { -2.5, 2.5 })
            foreach (var z in new[] { -.75, .75 }) Beam($"Huge suspension {x} {z}", x, 8.8, z, 0, 10.3, .5 + z * .1, .15, .15);
        Box("Huge cable grip", -.3, 10.1, -.15, .3, 11.75, .65);
        // The container has zero size at the origin and only groups the members.
        var silhouette = new ShapeElement
        {
            Name = "Huge complete placement silhouette",
            From = new double[3], To = new double[3], ScaleX = 1, ScaleY = 1, ScaleZ = 1, FacesResolved = new ShapeElementFace[6],
            Children = members.ToArray()
        };
        // This matches only a source whose single element is the anchor. The anchor's bounds,
        // rotation and scale are copied into a new element whose sole child is the silhouette, so
        // any children the anchor had are dropped.
        if (source.Elements is [{ Name: "Large block-centre anchor" } root])
            return new Shape { Elements = new[] { new ShapeElement { Name = root.Name,
                From = root.From.ToArray(), To = root.To.ToArray(), RotationOrigin = root.RotationOrigin?.ToArray(),
                RotationX = root.RotationX, RotationY = root.RotationY, RotationZ = root.RotationZ,
                ScaleX = root.ScaleX, ScaleY = root.ScaleY, ScaleZ = root.ScaleZ,
                FacesResolved = new ShapeElementFace[6], Children = new[] { silhouette } } } };
        return new Shape { Elements = new[] { silhouette } };
    }
}
