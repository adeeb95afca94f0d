/*
 * Works out where each cabin element sits in a shape. For walks every element tree and pushes each
 * box's eight corners through the element's own transform and then each ancestor's. From the
 * resulting bounds it derives a wall side, a front or rear half and a bottom height. Each result
 * is keyed by the top-level element name and the element name, joined by a NUL character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar
{
    internal readonly record struct CabinElementLocation(string Side, string Half, double Bottom = 0);

    internal static class CabinElementPlacement
    {
        /// <summary>
        /// Weakly keyed by the shape, so a shape's table is built on first request and dropped
        /// along with the shape.
        /// </summary>
        private static readonly ConditionalWeakTable<Shape, Dictionary<string, CabinElementLocation>> Cache = new();

        internal static Dictionary<string, CabinElementLocation> For(Shape source) => Cache.GetValue(source, shape =>
        {
            var result = new Dictionary<string, CabinElementLocation>(StringComparer.Ordinal);
            foreach(var element in shape.Elements)
                Walk(element, element.Name, Array.Empty<float[]>(), result);
            return result;
        });

        private static void Walk(ShapeElement element, string root, IReadOnlyList<float[]> parents, Dictionary<string, CabinElementLocation> result)
        {
            // The element's own transform comes first, then the parents' list, which already runs
            // innermost to outermost.
            var matrices = new List<float[]> { element.GetLocalTransformMatrix(0) };
            matrices.AddRange(parents);
            if(element.From is { Length: 3 } from && element.To is { Length: 3 } to)
            {
                var low = new[] { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity };
                var high = new[] { double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
                for(var mask = 0; mask < 8; mask++)
                {
                    // Bits 0, 1 and 2 of mask pick zero or the X, Y or Z box size divided by 16,
                    // which gives the corners in block units.
                    float[] p = { (mask & 1) == 0 ? 0 : (float)(Math.Abs(to[0] - from[0]) / 16.0), (mask & 2) == 0 ? 0 : (float)(Math.Abs(to[1] - from[1]) / 16.0), (mask & 4) == 0 ? 0 : (float)(Math.Abs(to[2] - from[2]) / 16.0), 1 };
                    foreach(var matrix in matrices)
                        p = Mat4f.MulWithVec4(matrix, p);
                    for(var axis = 0; axis < 3; axis++)
                    {
                        low[axis] = Math.Min(low[axis], p[axis] * 16);
                        high[axis] = Math.Max(high[axis], p[axis] * 16);
                    }
                }
                var x = (low[0] + high[0]) / 2;
                var z = (low[2] + high[2]) / 2;
                // A box narrower in X than in Z is a left/right wall, split at x = 8; otherwise it
                // is front/rear by its Z centre. For example, bounds x 0..1 and z 0..16 give side
                // "left" and half "front".
                var side = high[0] - low[0] < high[2] - low[2]
                    ? x <= 8 ? "left" : "right"
                    : z <= 8 ? "front" : "rear";
                result[root + "\0" + element.Name] = new CabinElementLocation(side, z <= 8 ? "front" : "rear", Bottom: low[1]);
            }
            if(element.Children is not null)
                foreach(var child in element.Children)
                    Walk(child, root, matrices, result);
        }
    }
}
