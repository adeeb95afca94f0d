/*
 * Decides whether a turnaround site builds its wheel as a separate stage, and splits a wheel shape
 * into its cylindrical mount or the remaining parts. Because && binds tighter than ||, Split holds
 * for "small-turnaround" at any revision but for "small-ceiling-turnaround" only from plan
 * revision 3.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;
namespace GondolaCableCar;

internal static class ConstructionTurnaroundMount {
    internal static bool Split(ConstructionSiteState state) =>
        state.ProfileCode == "small-turnaround" ||
        state.ProfileCode == "small-ceiling-turnaround" &&
        state.PlanRevision >= 3;
    internal static string Stage(ConstructionSiteState state) =>
        state.ProfileCode == "small-turnaround" ? "mount" : "hub";
    internal static string Asset(ConstructionSiteState state) =>
        state.ProfileCode + "-wheel";
    /// <summary>
    /// With mount true this keeps only elements named "Bullwheel cylindrical…". With mount false it
    /// keeps every other element, including unnamed ones.
    /// </summary>
    internal static Shape Select(Shape source, bool mount) {
        var shape = source.Clone();
        shape.Elements = shape.Elements.Where(
            e => (e.Name?.StartsWith(
                "Bullwheel cylindrical", StringComparison.Ordinal) ?? false) ==
                mount).ToArray();
        return shape;
    }
}
