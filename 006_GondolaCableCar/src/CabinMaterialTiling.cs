using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace GondolaCableCar;

// A cube face normally stretches one UV rectangle over the whole element,
// however large. Elements with tileable faces are split at whole-block (16
// unit) world boundaries, and each piece's faces take the UV of their place
// in the world grid, so neighbouring plates continue one texture. Glass is
// never tiled; faces of other textures keep their share of the original UV
// frame.

internal static class CabinMaterialTiling
{
    // Source element origins, keyed by top-level element and element name.
    // An element without a recorded origin is left whole.
    private static readonly ConditionalWeakTable<Shape, Dictionary<string, double[]>> Origins = new();

    /// <summary>
    /// Wraps the cached origins so they pass as one argument through the recursion.
    /// </summary>
    private sealed record Index(Dictionary<string, double[]> origins);

    private static Dictionary<string, double[]> OriginIndex(Shape shape)
        => Origins.GetValue(shape, source =>
        {
            var index = new Dictionary<string, double[]>(StringComparer.Ordinal);
            foreach (var element in source.Elements) Record(element, element.Name!, index);
            return index;
        });

    // An element that has already been split into tiles.
    internal static bool Container(ShapeElement element) =>
        element.Children is { Length: > 0 } children
        && children.All(child => child.Name?.StartsWith(element.Name + " tile ", StringComparison.Ordinal) == true);

    internal static void Apply(Shape prepared, Shape source,
        IReadOnlyDictionary<string, CabinTextureBinding> bindings)
    {
        var index = new Index(OriginIndex(source));
        foreach (var element in prepared.Elements) Tile(element, element.Name!, index, bindings);
    }

    // Position within a 16-unit block; values within rounding of a block edge
    // count as 0.
    private static double Mod(double value)
    {
        // Floor-based, so negatives wrap too: -3 gives 13, 35 gives 3.
        var result = value - Math.Floor(value / 16d) * 16d;
        // Within 1e-6 of 16 also counts as 0, so a block edge never yields a 16-unit offset.
        return result < 1e-6 || 16d - result < 1e-6 ? 0d : result;
    }

    // Clamps a UV coordinate to the face's 0..16 range.
    private static float Uv(double value) => (float)Math.Clamp(value, 0d, 16d);

    // Per face: its two in-plane axes (first, second), its normal axis, and
    // whether it lies on the element's far side.
    private static (int First, int Second, int Coordinate, bool Flip) Axes(int face) => face switch
    {
        0 => (0, 1, 2, false), 1 => (2, 1, 0, true),
        2 => (0, 1, 2, true), 3 => (2, 1, 0, false),
        4 => (0, 2, 1, true), _ => (0, 2, 1, false),
    };

    // Records the origin of every element below a top-level element.
    private static void Record(ShapeElement element, string root, Dictionary<string, double[]> index)
    {
        // Keys join top-level name and element name with a NUL so distinct pairs cannot collide.
        if (element.From is not null)
            index[root + "\0" + element.Name] = element.From.ToArray();
        if (element.Children is { } children)
            foreach (var child in children) Record(child, root, index);
    }

    private static void Tile(ShapeElement element, string root,
        Index index, IReadOnlyDictionary<string, CabinTextureBinding> bindings)
    {
        // Only leaves are split; an already-split container just recurses into its tiles.
        if (element.Children is { Length: > 0 } children)
        {
            foreach (var child in children) Tile(child, root, index, bindings);
            return;
        }

        if (element.From is not { Length: 3 } || element.To is not { Length: 3 } || element.FacesResolved is null) return;
        var coarse = Enumerable.Range(0, 3)
            .Select(axis => element.To[axis] - element.From[axis]).ToArray();
        // Zero or negative sizes, no tileable face, or no recorded origin leave the element whole.
        if (coarse.Any(s => s <= 0) ||
            !element.FacesResolved.Any(f => Tileable(f, bindings)) ||
            !index.origins.TryGetValue(root + "\0" + element.Name, out var origin)) return;

        // Cut points along an axis: the element's ends and every world block
        // boundary between them.
        double[] Clip(int axis)
        {
            var cuts = new List<double> { 0d };
            // First world boundary past the origin, relative to it: origin 10 gives 6, then 22, 38
            // while below the size.
            for (var p = (Math.Floor(origin[axis] / 16d) + 1d) * 16d - origin[axis];
                 p < coarse[axis] - 1e-6; p += 16d)
                if (p > 1e-6) cuts.Add(p);
            cuts.Add(coarse[axis]);
            return cuts.ToArray();
        }
        // Size 30 at origin 10 gives cuts 0, 6, 22, 30: three pieces along that axis.
        var clip = Enumerable.Range(0, 3).Select(Clip).ToArray();

        var pieces = new List<ShapeElement>();
        for (var block = 0; block < clip[0].Length - 1; block++)
        for (var b = 0; b < clip[1].Length - 1; b++)
        for (var c = 0; c < clip[2].Length - 1; c++)
        {
            var from = new[] { clip[0][block], clip[1][b], clip[2][c] };
            var piece = new[] { clip[0][block + 1], clip[1][b + 1], clip[2][c + 1] };
            var faces = new ShapeElementFace?[6];
            for (var face = 0; face < faces.Length; face++)
            {
                var original = element.FacesResolved[face];
                if (original is null || !original.Enabled) continue;
                var (first, second, coordinate, flip) = Axes(face);

                // A piece carries a face only on the element's own boundary.
                var wholly = flip ? Math.Abs(piece[coordinate] - coarse[coordinate]) <= 1e-6 : from[coordinate] <= 1e-6;
                if (!wholly) continue;
                var whole = CabinSmallAssembly.CopyFace(original);
                if (Tileable(original, bindings))
                {
                    // A 90 or 270 degree face rotation swaps which in-plane axis runs along u.
                    var cross = Math.Round(whole.Rotation / 90d) % 2 != 0;
                    var (horizontal, vertical) = cross ? (second, first) : (first, second);
                    var width = piece[horizontal] - from[horizontal];
                    var height = piece[vertical] - from[vertical];
                    // UV offset is the piece's world position within its block, so adjacent plates
                    // continue the texture.
                    var left = Mod(origin[horizontal] + from[horizontal]);
                    var up = Mod(origin[vertical] + from[vertical]);

                    // Mirror u and v per face and rotation so the texture stays
                    // aligned with the world grid.
                    if (cross && face is (0 or 1 or 2 or 3 or 5)) left = 16d - left - width;
                    // These faces run v, or under rotation u, against the world axis, so the range
                    // is flipped within the block.
                    if ((!cross && face <= 3) || (cross && face is 2 or 3 or 4)) up = 16d - up - height;

                    whole.Uv = new[]
                    {
                        Uv(left), Uv(up), Uv(left + width), Uv(up + height)
                    };

                    // Sheet metal samples a scaled UV range; in every odd world
                    // block along an axis that coordinate is mirrored, so
                    // neighbouring blocks meet on matching texels.
                    if (bindings[original.Texture].SheetMetal)
                    {
                        // The 1e-6 nudge keeps a piece starting exactly on a boundary in the block
                        // it starts.
                        var horizontalOdd = (long)Math.Floor((origin[horizontal] + from[horizontal] + 1e-6) / 16d) % 2 != 0;
                        var verticalOdd = (long)Math.Floor((origin[vertical] + from[vertical] + 1e-6) / 16d) % 2 != 0;
                        for (var corner = 0; corner < whole.Uv.Length; corner++)
                            whole.Uv[corner] = ((corner % 2 == 0 ? horizontalOdd : verticalOdd) ? 16f - whole.Uv[corner] : whole.Uv[corner]) * CabinMaterialTexture.FlatPlateUvScale;
                    }
                }
                else if (whole.Uv is { Length: 4 } frame)
                {
                    var cross = Math.Round(whole.Rotation / 90d) % 2 != 0;
                    var (horizontal, vertical) = cross ? (second, first) : (first, second);
                    whole.Uv = new[]
                    {
                        (float)(frame[0] + (frame[2] - frame[0]) * from[horizontal] / coarse[horizontal]),
                        (float)(frame[1] + (frame[3] - frame[1]) * from[vertical] / coarse[vertical]),
                        (float)(frame[0] + (frame[2] - frame[0]) * piece[horizontal] / coarse[horizontal]),
                        (float)(frame[1] + (frame[3] - frame[1]) * piece[vertical] / coarse[vertical])
                    };
                }
                faces[face] = whole;
            }
            // Tile names use the " tile " suffix that Container checks, so a split element is
            // recognised later.
            pieces.Add(new()
            {
                Name = element.Name + " tile " + pieces.Count,
                From = from, To = piece, FacesResolved = faces,
                ScaleX = 1, ScaleY = 1, ScaleZ = 1, ParentElement = element,
                JointId = element.JointId
            });
        }
        // The element's own faces are cleared so only its tiles draw and nothing is drawn twice.
        element.FacesResolved = new ShapeElementFace[6];
        element.Children = pieces.ToArray();
    }

    internal static bool Tileable(ShapeElementFace? f, IReadOnlyDictionary<string, CabinTextureBinding> bindings) => f is { Enabled: true }
        && bindings.TryGetValue(f.Texture, out var bind) && !bind.Code.StartsWith("glass-", StringComparison.Ordinal);
}
