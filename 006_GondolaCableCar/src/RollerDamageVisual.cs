/*
 * Removes fractured wheel pieces from a shape element list by element name. Also defines the
 * record that places one wear part, with an optional radius, in a structure's local frame.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar {
    internal readonly record struct RollerWearLocation(
        string Code, Vec3d Center, bool Turnaround, double Radius = 2.2);

    internal static class RollerDamageVisual {
        internal static bool Fractured(string name) {
            // Example: "Bullwheel tread 3" and "Bullwheel rim 1" are removed; "Bullwheel tread 5"
            // and "Bullwheel hub 2" are kept.
            if (name.StartsWith("Bullwheel ", StringComparison.Ordinal)) {
                string[] words = name.Split(' ');
                return words.Length >= 3 && (words[1] is "tread" or "rim")
                    && int.TryParse(words[2], out int step) && step is >= 1 and <= 4;
            }
            // For other names, the number after the last space decides: "Left tread 2" is removed,
            // and "Left flange 4" is kept.
            if (name.Contains(" tread ", StringComparison.Ordinal)
                || name.Contains(" flange ", StringComparison.Ordinal)) {
                return int.TryParse(name[(name.LastIndexOf(' ') + 1)..], out int step)
                    && step is >= 1 and <= 3;
            }
            return false;
        }

        internal static ShapeElement[] Filter(ShapeElement[] elements) => [
            ..elements.Where(e => !Fractured(e.Name ?? ""))
        ];
    }
}
