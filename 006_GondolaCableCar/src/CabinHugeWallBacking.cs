/*
 * Prepares the huge cabin's attic ladder backing for staged building by cutting any backing
 * element that crosses a floor height into separate lower and upper pieces. Results are cached per
 * source shape instance, so repeated calls with the same instance return the same prepared shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace GondolaCableCar;

    internal static class CabinHugeWallBacking
    {
        internal static Shape Source(Shape source) => Sources.GetValue(source, original =>
        {
            var copy = original.Clone();
            foreach (var root in copy.Elements.Where(e => e.Name == "Large attic ladder"))
            {
                var children = new List<ShapeElement>();
                foreach (var child in root.Children ?? Array.Empty<ShapeElement>())
                {
                    if (!child.Name.Contains("ladder backing", StringComparison.Ordinal)) { children.Add(child); continue; }
                    // The cut height in shape units is 4.65 × 16 = 74.4 for fore terrace backing
                    // and 4.6 × 16 = 73.6 otherwise. Elements that only touch the cut line or lie
                    // clear of it stay whole.
                    var floor = (child.Name.StartsWith("Fore terrace", StringComparison.Ordinal) ? 4.65 : 4.6) * 16;
                    if (child.From[1] >= floor || child.To[1] <= floor) { children.Add(child); continue; }
                    children.Add(Slice(child, child.From[1], floor, "lower"));
                    children.Add(Slice(child, floor, child.To[1], "upper"));
                }
                root.Children = children.ToArray();
            }
            return copy;
        });

        private static ShapeElement Slice(ShapeElement original, double low, double high, string part)
        {
            var slice = original.Clone();
            slice.Name = original.Name + " " + part;
            slice.From[1] = low;
            slice.To[1] = high;
            slice.FacesResolved = original.FacesResolved.Select(f => f is null ? null : CabinSmallAssembly.CopyFace(f)).ToArray();
            // The face exposed by a cut is removed: the down face (index 5) on the upper piece and
            // the up face (index 4) on the lower piece.
            if (low > original.From[1]) slice.FacesResolved[5] = null;
            if (high < original.To[1]) slice.FacesResolved[4] = null;
            return slice;
        }

        /// <summary>
        /// Keys are held weakly, so an entry lasts no longer than its source shape.
        /// </summary>
        private static readonly ConditionalWeakTable<Shape, Shape> Sources = new();
    }
