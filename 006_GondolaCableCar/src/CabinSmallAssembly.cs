/*
 * Sorts the small cabin's shape elements into build stages and turns cabin materials into texture
 * bindings. Prepare checks the saved profile code. It then passes the root list, the Part
 * classifier and a per-root offset rule to CabinAssemblyShape.Prepare, which fills the bindings.
 * CopyFace duplicates a face without sharing its arrays, and Binding maps a material and variant
 * to a texture code.
 */
namespace GondolaCableCar;

static class CabinSmallAssembly
{
    /// <summary>
    /// Root names handed unchanged to CabinAssemblyShape.Prepare; each must also appear as a case
    /// in Part, or Part throws for it.
    /// </summary>
    internal static readonly string[] Roots =
    [
        "Small floor",
        "Small shell",
        "Small roof",
        "Small hanger",
        "Small left sliding door",
        "Small right sliding door",
        "Small glazing",
        "Small left sliding glass",
        "Small right sliding glass",
        "Small module sockets"
    ];

    /// <summary>
    /// Picks the stage from the root, then the texture, then the element name. For example, a
    /// non-wood "Small shell" element named "Corner post 2" gives ("frame", true), and one whose
    /// name contains "Rivet" in any case gives ("walls", false); wood shell elements always go to
    /// "walls".
    /// </summary>
    internal static CabinAssemblyPart Part(string root, string name, string texture)
    {
        switch (root)
        {
            case "Small floor":
                return new("floor", texture == "interior");
            case "Small shell":
                if (texture == "wood") return new("walls", true);
                return name.Contains("rivet", StringComparison.OrdinalIgnoreCase)
                    ? new("walls", false)
                    : new("frame", name.StartsWith("Corner post ", StringComparison.Ordinal));
            case "Small roof":
                return new("roof", true);
            case "Small hanger":
                return new("grip", false);
            case "Small left sliding door":
            case "Small right sliding door":
                return new("doors", texture == "wood");
            case "Small left sliding glass":
            case "Small glazing":
            case "Small right sliding glass":
                return new("glass", true, true);
            case "Small module sockets":
                // Socket elements get an empty stage string rather than a build stage.
                return new(string.Empty, false);
        }
        // Any root not listed above ends here, so adding a root to Roots without a case fails at
        // classification.
        throw new ArgumentException("Unassigned Small cabin assembly root: " + root);
    }

    internal static Vintagestory.API.Common.Shape Prepare(
        Vintagestory.API.Common.Shape source,
        ConstructionSiteState site,
        bool montage,
        bool assembly,
        out Dictionary<string, CabinTextureBinding> bindings
    )
    {
        // The profile code must match exactly; any other profile throws before the shape is
        // touched.
        if (site.ProfileCode != "cabin-build-small")
            throw new ArgumentException("Small assembly requires an exact saved profile.");
        return CabinAssemblyShape.Prepare(
            source,
            site,
            montage,
            assembly,
            Roots,
            Part,
            root => root is "Small left sliding door" or "Small right sliding door" or
                "Small left sliding glass" or "Small right sliding glass" ? 16.5d : 0d,
            out bindings
        );
    }

    /// <summary>
    /// The Uv, WindMode and WindData arrays are copied with ToArray, so changing the copy's arrays
    /// leaves the original face intact; null arrays stay null.
    /// </summary>
    internal static Vintagestory.API.Common.ShapeElementFace CopyFace(
        Vintagestory.API.Common.ShapeElementFace original
    ) => new()
    {
        Texture = original.Texture,
        Uv = original.Uv?.ToArray(),
        Enabled = original.Enabled,
        Glow = original.Glow,
        Rotation = original.Rotation,
        ReflectiveMode = original.ReflectiveMode,
        WindMode = original.WindMode?.ToArray(),
        WindData = original.WindData?.ToArray()
    };

    /// <summary>
    /// For debarked logs an explicit endGrain wins, otherwise faces 4 and 5 pick the end texture;
    /// e.g. (DebarkedLogs, "oak", 4) gives "debarkedlog-oak-ud" and face 0 gives
    /// "debarkedlog-oak-we". sheetMetal is forwarded only for plates and rods, and unknown
    /// materials throw.
    /// </summary>
    internal static CabinTextureBinding Binding(
        ConstructionMaterial material,
        string variant,
        int face,
        bool sheetMetal = false,
        bool? endGrain = null
    ) => material switch
    {
        ConstructionMaterial.Planks or ConstructionMaterial.Boards => new(
            "planks-" + variant + "-we", false, "north"),
        ConstructionMaterial.PlankStairs => new(
            "plankstairs-" + variant + "-up-north-free", false, "north"),
        ConstructionMaterial.WoodenFence => new(
            "woodenfence-" + variant + "-ew-free", false, "horizontal"),
        ConstructionMaterial.CabinLadder => new(
            "ladder-wood-" + variant + "-north", false, "ladder"),
        ConstructionMaterial.DebarkedLogs => (endGrain ?? face is 4 or 5)
            ? new("debarkedlog-" + variant + "-ud", false, "up")
            : new("debarkedlog-" + variant + "-we", false, "up"),
        ConstructionMaterial.CabinGlass => new(variant, false, "material"),
        ConstructionMaterial.CabinCloth => new("cloth-" + variant, true, "color"),
        ConstructionMaterial.CabinPlate or ConstructionMaterial.LuxuryPlate => new(
            "metalplate-" + variant, true, "all", sheetMetal),
        ConstructionMaterial.CabinRod or ConstructionMaterial.LuxuryRod => new(
            "rod-" + variant, true, "metal", sheetMetal),
        _ => throw new ArgumentException(
            "Unsupported cabin surface material: " + material.ToString())
    };
}
