/*
 * Cuts a construction master shape down to stage groups and derives roller shape asset names.
 * Built and montage views both go through SelectStatic, which clones the source and keeps only
 * elements whose group passes a filter.
 */
using Vintagestory.API.Common;

namespace GondolaCableCar;

internal static class ConstructionStageGeometry {
  internal static Shape BuiltStatic(Shape source, ConstructionSiteState state) {
    var built = new HashSet<string>(state.Built.Select(b => b.StageCode), StringComparer.Ordinal);
    return SelectStatic(source, state, built.Contains);
  }

  internal static Shape MontageStatic(Shape source, ConstructionSiteState state) {
    string? next = state.NextStage()?.Code;
    Shape shape = SelectStatic(source, state, group => group == next);
    // Special cases for the montage: small tower frames hide pier reinforcing elements, and the
    // tower mount stage keeps only detailed roller elements.
    if (state.ProfileCode is "small-double-tower" or "small-single-tower" && next == "frame")
      shape.Elements = shape.Elements.Where(e => !(e.Name?.StartsWith("Pier reinforcing", StringComparison.Ordinal) == true)).ToArray();
    if (state.ProfileCode == "tower" && next == "mount")
      shape.Elements = shape.Elements.Where(e => e.Name?.StartsWith("Detailed roller", StringComparison.Ordinal) == true).ToArray();
    return shape;
  }

  private static Shape SelectStatic(Shape source, ConstructionSiteState state, Func<string, bool> include) {
    Shape shape = source.Clone();
    // The source stays unchanged because the filter works on a clone, and null Elements are
    // treated as empty.
    shape.Elements = (shape.Elements ?? []).Where(element => include(ConstructionShapeGroups.Group(state, element.Name))).ToArray();
    return shape;
  }

  internal static string RollerShape(ConstructionProfile profile, ConstructionStage stage) {
    // Throws when the stage has no roller or is not one of this profile's stages.
    if (stage.RollerCode is null || !profile.Stages.Contains(stage)) throw new ArgumentException("Stage is not a wheel of this profile.");
    string prefix = ConstructionShapeGroups.StaticShape(profile.Code);
    // The last seven characters of the static shape name are dropped. For "abc-static", a
    // medium-loop turnaround roller gives "abc-wheel" and another roller code gives "abc-" plus
    // that code.
    prefix = prefix[..^"-static".Length];
    if (MediumLoopConstructionProfiles.ByCode.ContainsKey(profile.Code)) return prefix + (stage.RollerCode == "turnaround" ? "-wheel" : "-" + stage.RollerCode);
    return prefix + (profile.Code.Contains("turnaround", StringComparison.Ordinal) ? "-wheel" : "-" + stage.Code);
  }
}
