/*
 * Sorts the Viking cabin's shape elements into build stages for CabinAssemblyShape.Prepare.
 * Prepare first records each element's Z midpoint by name to split front from rear. From plan
 * revision 3 it also uses per-element side placement, and otherwise falls back to a name test. The
 * classifier lambda then maps root, name and texture to a stage, merging some stages from revision
 * 6. Door roots get an offset of 20.
 */
namespace GondolaCableCar;

static class CabinVikingAssembly
{
    internal static readonly string[] Roots =
    [
        "Clinker hull port and starboard",
        "Swept keel and carved stems",
        "Flat interior deck",
        "Cabin side boarding and windows",
        "Closed tapered rear walls",
        "Arched timber roof",
        "Left sliding door assembly",
        "Right sliding door assembly",
        "Stationary ship steering wheel",
        "Roof suspension saddle",
        "Suspension assembly",
        "Stable inventory sockets",
        "Ship glazing assembly",
        "Left sliding door glass assembly",
        "Right sliding door glass assembly"
    ];

    internal static Vintagestory.API.Common.Shape Prepare(
        Vintagestory.API.Common.Shape source,
        ConstructionSiteState site,
        bool montage,
        bool assembly,
        out Dictionary<string, CabinTextureBinding> bindings
    )
    {
        // Only the exact Viking profile code is accepted.
        if (site.ProfileCode != "cabin-build-viking")
            throw new ArgumentException("Wrong Viking cabin profile.");
        // Keyed by element name alone across the whole tree, so a repeated name keeps the midpoint
        // of the last element visited depth-first.
        Dictionary<string, double> positions = new(StringComparer.Ordinal);
        // Elements without three-component From and To are not recorded, but their children are
        // still visited.
        void read(Vintagestory.API.Common.ShapeElement[] elements)
        {
            foreach (var element in elements)
            {
                if (element.From is { Length: 3 } && element.To is { Length: 3 })
                    positions[element.Name] = (element.From[2] + element.To[2]) / 2d;
                if (element.Children is not null) read(element.Children);
            }
        }
        read(source.Elements);
        // Before revision 3 this is null, and side then comes from the name.
        var locations = site.PlanRevision >= 3 ? CabinElementPlacement.For(source) : null;
        return CabinAssemblyShape.Prepare(
            source,
            site,
            montage,
            assembly,
            Roots,
            (root, name, texture) =>
            {
                // A midpoint at or below 8 is "front" and above 8 is "rear"; names with no
                // recorded position count as 8, so they are front.
                var body = positions.GetValueOrDefault(name, 8d) <= 8d ? "front" : "rear";
                bool wood = texture == "wood" || texture == "darkwood";
                // With placement data, a missing root-and-name key falls back to side "left".
                // Without it, names containing "-1" are left and all others right.
                string side = locations?.GetValueOrDefault(
                    root + "\0" + name, new("left", "front", 0d)).Side ??
                    (name.Contains("-1", StringComparison.Ordinal) ? "left" : "right");
                var part = root switch
                {
                    "Stable inventory sockets" => new CabinAssemblyPart(string.Empty, false),
                    "Flat interior deck" => new CabinAssemblyPart(
                        "floor-" + body, wood || texture == "interior"),
                    "Swept keel and carved stems" => new CabinAssemblyPart(
                        site.PlanRevision >= 3 ? "keel" : "frame-" + body, wood),
                    "Clinker hull port and starboard" => new CabinAssemblyPart(
                        "wall-" + side, wood),
                    "Cabin side boarding and windows" => name.Contains(
                        "frame", StringComparison.OrdinalIgnoreCase)
                        ? new CabinAssemblyPart("frame-" + body, wood)
                        : new CabinAssemblyPart("wall-" + side, wood),
                    "Closed tapered rear walls" => new CabinAssemblyPart(
                        "wall-" + body, wood),
                    "Arched timber roof" => new CabinAssemblyPart(
                        "roof-" + body, wood),
                    "Left sliding door assembly" => new CabinAssemblyPart(
                        "door-left", wood),
                    "Right sliding door assembly" => new CabinAssemblyPart(
                        "door-right", wood),
                    "Ship glazing assembly" => name.Contains(" -16 ", StringComparison.Ordinal)
                        ? new CabinAssemblyPart("glass-front", texture == "glass", true)
                        : name.Contains(" 34 ", StringComparison.Ordinal)
                        ? new CabinAssemblyPart("glass-rear", texture == "glass", true)
                        : new CabinAssemblyPart("glass-" + side, texture == "glass", true),
                    "Left sliding door glass assembly" => new CabinAssemblyPart(
                        "glass-left", texture == "glass", true),
                    "Right sliding door glass assembly" => new CabinAssemblyPart(
                        "glass-right", texture == "glass", true),
                    "Stationary ship steering wheel" or "Roof suspension saddle" or
                        "Suspension assembly" => new CabinAssemblyPart("grip", false),
                    _ => throw new ArgumentException("Unassigned Viking cabin group: " + root)
                };
                // From revision 6, front and rear frames and window lintels merge into "frame".
                // Left and right glass becomes "glass-mid" for glazing and "glass-doors" for the
                // door glass roots.
                if (site.PlanRevision >= 6)
                {
                    if (part.Stage.StartsWith("frame-", StringComparison.Ordinal) ||
                        root == "Cabin side boarding and windows" &&
                        name.StartsWith("Window lintel ", StringComparison.Ordinal))
                        part = part with { Stage = "frame" };
                    if (part.Stage is "glass-left" or "glass-right")
                        part = part with
                        {
                            Stage = root == "Ship glazing assembly" ? "glass-mid" : "glass-doors"
                        };
                }
                return part;
            },
            root => root.StartsWith("Left sliding door", StringComparison.Ordinal) ||
                root.StartsWith("Right sliding door", StringComparison.Ordinal) ? 20d : 0d,
            out bindings
        );
    }
}
