/*
 * Builds the Huge cabin's construction-site shape. Merge joins the elements of every listed asset
 * into one shape with no animations. Prepare runs that shape through revision-dependent source
 * transforms and records each element's centre. It then hands CabinAssemblyShape.Prepare a mapper
 * that turns root, element name and texture into a CabinAssemblyPart. DoorPart ties door and hatch
 * roots to LargeCabinModelPart values, which OpenPose uses to place those roots at their fully
 * open pose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace GondolaCableCar
{
    internal static class CabinHugeAssembly
    {
        /// <summary>
        /// Merge reads these in order. The first entry also supplies everything in the merged shape
        /// except its elements and animations.
        /// </summary>
        internal static readonly string[] Assets =
        {
            "cabin-large-body", "cabin-large-door-left", "cabin-large-door-right", "cabin-large-door-captain",
            "cabin-large-door-hatch", "cabin-large-door-balcony", "cabin-large-door-fore-balcony",
            "cabin-large-door-fore-hatch", "cabin-large-door-attic"
        };

        internal static readonly string[] BodyRoots =
        {
            "Large lower floor", "Large upper floor and stair landing", "Large stair flights", "Large attic floor around hatch",
            "Large cabin iron frame", "Large side walls and window frames", "Large end walls and windows", "Large captain partition",
            "Large rear balcony partition", "Large fore balcony partition", "Large stairwell guard", "Large roof and attic ceiling",
            "Large rear balcony canopy", "Large attic ladder", "Large captain console", "Large roof suspension and cable grip"
        };

        internal static readonly string[] DoorRoots =
        {
            "Large entry left leaf 0", "Large entry left leaf 1", "Large entry right leaf 0", "Large entry right leaf 1",
            "Large captain door", "Large attic hatch", "Large balcony door", "Large fore balcony door", "Large fore terrace hatch",
            "Large attic side -1 pair 0 leaf 0", "Large attic side -1 pair 0 leaf 1",
            "Large attic side -1 pair 1 leaf 0", "Large attic side -1 pair 1 leaf 1",
            "Large attic side 1 pair 0 leaf 0", "Large attic side 1 pair 0 leaf 1",
            "Large attic side 1 pair 1 leaf 0", "Large attic side 1 pair 1 leaf 1"
        };

        /// <summary>
        /// Body roots followed by door roots; this combined list is what CabinAssemblyShape.Prepare
        /// receives as the root names.
        /// </summary>
        private static readonly string[] Roots = BodyRoots.Concat(DoorRoots).ToArray();

        /// <summary>
        /// The first asset's clone keeps its other properties, but its Elements are replaced by the
        /// elements of every asset's clone in list order, so that asset is loaded twice.
        /// </summary>
        internal static Shape Merge(Func<string, Shape> load)
        {
            var result = load(Assets[0]).Clone();
            result.Elements = Assets.SelectMany(asset => load(asset).Clone().Elements).ToArray();
            result.Animations = Array.Empty<Animation>();
            return result;
        }

        internal static Shape Prepare(
            Shape source, ConstructionSiteState site, bool montage, bool assembly,
            out Dictionary<string, CabinTextureBinding> bindings)
        {
            // Only the "cabin-build-huge" profile is accepted. From PlanRevision 7 upward the
            // build plan's source and part mapping replace LoftGlazing and the local switch.
            // Revisions 9 and 10 then add their own source passes on top, in that order.
            if(site.ProfileCode != "cabin-build-huge") throw new ArgumentException("Wrong Huge cabin profile.");
            var house = site.PlanRevision >= 7;
            source = house ? CabinHugeBuildPlan.Source(source) : LoftGlazing(source);
            if(site.PlanRevision >= 9) source = CabinHugeWallBacking.Source(source);
            if(site.PlanRevision >= 10) source = CabinHugeBuildRevision10.Source(source);
            // Centres are in block units: (from + to) / 32 is the midpoint of raw From/To divided
            // by 16. No parent transforms are applied. For example, x from -40 to -24 gives -2.
            var centres = new Dictionary<string, (double x, double y, double z)>(StringComparer.Ordinal);
            void collect(ShapeElement[] elements, string root)
            {
                foreach(var element in elements)
                {
                    if(element.From is { Length: 3 } from && element.To is { Length: 3 } to)
                        centres[root + "\0" + element.Name] = ((from[0] + to[0]) / 32, (from[1] + to[1]) / 32, (from[2] + to[2]) / 32);
                    if(element.Children is not null) collect(element.Children, root);
                }
            }
            // Each top-level element is wrapped in a one-element array so that it becomes its own
            // root and gets a centre entry too.
            foreach(var element in source.Elements) collect(new[] { element }, element.Name);
            var result = CabinAssemblyShape.Prepare(source, site, montage, assembly, Roots,
                (root, name, texture) =>
                {
                    // A key with no centre yields (0, 0, 0). That point falls in the "lower" band,
                    // in side 1, and is not "upper", since z must be above 0.
                    var point = centres.GetValueOrDefault(root + "\0" + name);
                    if(house) return CabinHugeBuildPlan.Part(root, name, texture, point.x, point.y, point.z, site.PlanRevision);
                    // Height bands are y < 3.5 for lower, y < 6.5 for upper, and attic otherwise.
                    // Side 0, 1 or 2 splits x at -2.1 and 2.1, so a centre at x = -2 lands in side
                    // 1.
                    var upper = point.z > 0; var height = point.y < 3.5 ? "lower" : point.y < 6.5 ? "upper" : "attic";
                    var wood = texture is "wood" or "darkwood"; var glass = texture == "glass";
                    var side = point.x < -2.1 ? 0 : point.x < 2.1 ? 1 : 2; var glassPrefix = glass ? "glass-" : "wall-";
                    // The "balcony" plus "rail" or "post" tests ignore case, but the "Fore
                    // terrace" prefix test is ordinal and case-sensitive.
                    var rail = name.Contains("balcony", StringComparison.OrdinalIgnoreCase) && (name.Contains("rail", StringComparison.OrdinalIgnoreCase) || name.Contains("post", StringComparison.OrdinalIgnoreCase)) || name.StartsWith("Fore terrace", StringComparison.Ordinal);
                    var frame = name.Contains("jamb", StringComparison.OrdinalIgnoreCase) || name.Contains("window head", StringComparison.OrdinalIgnoreCase) || name.Contains("window sill", StringComparison.OrdinalIgnoreCase) || name.Contains("glazing rail", StringComparison.OrdinalIgnoreCase);

                    // Arms are tried top to bottom, so for wall groups rails win over frames, then
                    // captain glass, then attic roof frames, then plain glass-/wall- parts. A
                    // glass centre at y = 5, x = -4 becomes "captain-glass", while one at x = 0, z
                    // = 1 becomes "glass-upper-1". Roof crown pieces use floor((x + 3.25) / 1.875)
                    // clamped to 0..3, so x = 0 gives roof-1 and x = -5 gives roof-0. The fourth
                    // argument is set only for glazed door leaves. A root with no matching arm
                    // throws.
                    return root switch
                    {
                        "Large lower floor" => new CabinAssemblyPart($"floor-lower-{side}", wood, false, null),
                        "Large upper floor and stair landing" when point.y >= 6.5 => new CabinAssemblyPart($"floor-attic-{(point.x > 0 ? 1 : 0)}", wood, false, null),
                        "Large upper floor and stair landing" => new CabinAssemblyPart($"floor-upper-{side}", wood, false, null),
                        "Large attic floor around hatch" => new CabinAssemblyPart($"floor-attic-{(point.x > 0 ? 1 : 0)}", wood, false, null),
                        "Large stair flights" => new CabinAssemblyPart(name.StartsWith("Lower flight", StringComparison.Ordinal) ? "stairs-0" : "stairs-1", wood, false, null),
                        "Large cabin iron frame" => new CabinAssemblyPart($"frame-{height}-{(upper ? 1 : 0)}", false, false, null),
                        "Large side walls and window frames" when rail => new CabinAssemblyPart(point.y >= 6.5 ? "rail-upper" : point.y >= 3.5 ? "rail-middle" : "rail-lower", false, false, null),
                        "Large side walls and window frames" when frame && !glass => new CabinAssemblyPart($"frame-{height}-{(upper ? 1 : 0)}", wood, false, null),
                        "Large side walls and window frames" when glass && point.y >= 3.5 && point.y < 6.5 && point.x < -3.25 => new CabinAssemblyPart("captain-glass", true, true, null),
                        "Large side walls and window frames" when height == "attic" && !glass => new CabinAssemblyPart($"roof-frame-{(upper ? 1 : 0)}", wood, false, null),
                        "Large side walls and window frames" => new CabinAssemblyPart($"{glassPrefix}{height}-{(upper ? 1 : 0)}", wood || glass, glass, null),
                        "Large end walls and windows" when rail => new CabinAssemblyPart(point.y >= 6.5 ? "rail-upper" : point.y >= 3.5 ? "rail-middle" : "rail-lower", false, false, null),
                        "Large end walls and windows" when frame && !glass => new CabinAssemblyPart($"frame-{height}-{(upper ? 1 : 0)}", wood, false, null),
                        "Large end walls and windows" when glass && point.y >= 3.5 && point.y < 6.5 && point.x < -3.25 => new CabinAssemblyPart("captain-glass", true, true, null),
                        "Large end walls and windows" when height == "attic" && !glass => new CabinAssemblyPart($"roof-frame-{(upper ? 1 : 0)}", wood, false, null),
                        "Large end walls and windows" => new CabinAssemblyPart($"{glassPrefix}{height}-{(upper ? 1 : 0)}", wood || glass, glass, null),
                        "Large captain partition" => new CabinAssemblyPart(glass ? "captain-glass" : "captain-walls", wood || glass, glass, null),
                        "Large rear balcony partition" => new CabinAssemblyPart(glass ? $"glass-upper-{(upper ? 1 : 0)}" : $"wall-upper-{(upper ? 1 : 0)}", wood || glass, glass, null),
                        "Large fore balcony partition" => new CabinAssemblyPart(glass ? $"glass-lower-{(upper ? 1 : 0)}" : $"wall-lower-{(upper ? 1 : 0)}", wood || glass, glass, null),
                        "Large stairwell guard" => new CabinAssemblyPart("rail-middle", false, false, null),
                        "Large roof and attic ceiling" when name.StartsWith("Roof crown section", StringComparison.Ordinal) => new CabinAssemblyPart($"roof-{Math.Clamp((int)Math.Floor((point.x + 3.25) / 1.875), 0, 3)}", wood, false, null),
                        "Large roof and attic ceiling" => new CabinAssemblyPart($"roof-frame-{(upper ? 1 : 0)}", wood, false, null),
                        "Large rear balcony canopy" => new CabinAssemblyPart($"roof-frame-{(upper ? 1 : 0)}", wood, false, null),
                        "Large attic ladder" => new CabinAssemblyPart($"ladder-{(name.StartsWith("Fore terrace", StringComparison.Ordinal) ? 1 : 0)}", false, false, null),
                        "Large captain console" => new CabinAssemblyPart("control", false, false, null),
                        "Large roof suspension and cable grip" => new CabinAssemblyPart("grip", false, false, null),
                        "Large entry left leaf 0" => new CabinAssemblyPart("door-entry-0", wood || glass, glass, glass ? "glass-upper-0" : null),
                        "Large entry left leaf 1" => new CabinAssemblyPart("door-entry-0", wood || glass, glass, glass ? "glass-upper-0" : null),
                        "Large entry right leaf 0" => new CabinAssemblyPart("door-entry-1", wood || glass, glass, glass ? "glass-upper-1" : null),
                        "Large entry right leaf 1" => new CabinAssemblyPart("door-entry-1", wood || glass, glass, glass ? "glass-upper-1" : null),
                        "Large captain door" => new CabinAssemblyPart("door-captain", wood, false, null),
                        "Large attic hatch" => new CabinAssemblyPart("hatches", wood, false, null),
                        "Large balcony door" => new CabinAssemblyPart("door-balcony-middle", wood || glass, glass, glass ? "glass-upper-1" : null),
                        "Large fore balcony door" => new CabinAssemblyPart("door-balcony-lower", wood || glass, glass, glass ? "glass-lower-0" : null),
                        "Large fore terrace hatch" => new CabinAssemblyPart("hatches", wood, false, null),
                        _ when root.StartsWith("Large attic side -1", StringComparison.Ordinal) => new CabinAssemblyPart(glass ? "glass-attic-0" : "doors-attic-0", wood || glass, glass, null),
                        _ when root.StartsWith("Large attic side 1", StringComparison.Ordinal) => new CabinAssemblyPart(glass ? "glass-attic-1" : "doors-attic-1", wood || glass, glass, null),
                        _ => throw new ArgumentException("Unassigned Huge cabin group: " + root),
                    };
                }, _ => 0d, out bindings, OpenPose, 0d);
            // In assembly mode the block-anchored result's first element is flattened to y = 4 by
            // setting both From and To Y to that value.
            if(assembly)
            {
                result = LargeSingleSiteGeometry.BlockAnchor(result);
                result.Elements[0].From[1] = result.Elements[0].To[1] = 4.0;
            }
            return result;
        }

        /// <summary>
        /// Used below revision 7. Only direct children of "Large attic side " roots whose name
        /// begins with "Attic access wooden panel" and whose Y lies within 112..128 are changed.
        /// Their non-null faces are copied and pointed at "#glass", null faces stay null, and a
        /// null face array stays null.
        /// </summary>
        internal static Shape LoftGlazing(Shape original)
        {
            var result = original.Clone();
            foreach(var wall in result.Elements.Where(e => e.Name.StartsWith("Large attic side ", StringComparison.Ordinal)))
                foreach(var element in wall.Children ?? Array.Empty<ShapeElement>())
                    if(element.Name.StartsWith("Attic access wooden panel", StringComparison.Ordinal)
                        && element.From[1] >= 7 * 16 && element.To[1] <= 8 * 16)
                        element.FacesResolved = element.FacesResolved?.Select(f =>
                            { if(f is null) return null; var copy = CabinSmallAssembly.CopyFace(f); copy.Texture = "#glass"; return copy; }).ToArray();
            return result;
        }

        /// <summary>
        /// Named door and hatch roots map to fixed parts. Attic side leaves are computed as 14 plus
        /// 4 for side 1, 2 for pair 1 and 1 for leaf 1. For example, "Large attic side 1 pair 1
        /// leaf 0" gives 14 + 4 + 2 + 0 = 20. Any other root returns null.
        /// </summary>
        internal static LargeCabinModelPart? DoorPart(string root) => root switch
        {
            "Large entry left leaf 0" => LargeCabinModelPart.LeftDoor,
            "Large entry left leaf 1" => LargeCabinModelPart.LeftDoorSecond,
            "Large entry right leaf 0" => LargeCabinModelPart.RightDoor,
            "Large entry right leaf 1" => LargeCabinModelPart.RightDoorSecond,
            "Large captain door" => LargeCabinModelPart.CaptainDoor,
            "Large balcony door" => LargeCabinModelPart.BalconyDoor,
            "Large fore balcony door" => LargeCabinModelPart.ForeBalconyDoor,
            "Large attic hatch" => LargeCabinModelPart.HatchLeft,
            "Large fore terrace hatch" => LargeCabinModelPart.ForeHatch,
            _ when root.StartsWith("Large attic side ", StringComparison.Ordinal)
                => (LargeCabinModelPart)(14 + (root.Contains("side -1 ", StringComparison.Ordinal) ? 0 : 4) + (root.Contains("pair 0 ", StringComparison.Ordinal) ? 0 : 2) + (root.EndsWith("leaf 0", StringComparison.Ordinal) ? 0 : 1)),
            _ => null,
        };

        /// <summary>
        /// Returns at once for roots without a door part. Otherwise it takes the part's local
        /// matrix at open amount 1f and sets From and To to the same point, which collapses the
        /// root's own box. That point is entries 12–14 dotted with entries 0–2, 4–6 and 8–10, times
        /// 16. A translation of (0.5, 0, 0) with no rotation gives (8, 0, 0). Hatches get only a Z
        /// rotation from atan2(m[1], m[0]) and all other doors only a Y rotation from atan2(m[8],
        /// m[0]), both in degrees, so m[0] = 0, m[8] = 1 gives 90.
        /// </summary>
        internal static void OpenPose(ShapeElement root)
        {
            if(DoorPart(root.Name) is not { } part) return;
            var m = LargeCabinDoorAnimation.LocalMatrix(new Matrixf(), part, 1f);
            root.From = new double[] { (m[0] * m[12] + m[1] * m[13] + m[2] * m[14]) * 16, (m[4] * m[12] + m[5] * m[13] + m[6] * m[14]) * 16, (m[8] * m[12] + m[9] * m[13] + m[10] * m[14]) * 16 };
            root.To = (double[])root.From.Clone();
            root.RotationOrigin = new double[3];
            var horizontalOpening = part is LargeCabinModelPart.HatchLeft or LargeCabinModelPart.ForeHatch;
            root.RotationY = horizontalOpening ? 0 : Math.Atan2(m[8], m[0]) * 180 / Math.PI;
            root.RotationZ = horizontalOpening ? Math.Atan2(m[1], m[0]) * 180 / Math.PI : 0;
        }
    }
}
