/*
 * Assigns each part group of the small rustic cabin model to an assembly stage, then hands the
 * shape to CabinAssemblyShape.Prepare. Part is the classifier the shared routine uses for each
 * part, based on its group, its name and its texture. Prepare only checks the site profile before
 * delegating.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
namespace GondolaCableCar;

/// <summary>
/// Stage names the build step that shows the part, and Paint marks wood-textured parts.
/// MaterialStage optionally names a second stage, used here only for the two lower diagonals.
/// </summary>
internal record struct CabinAssemblyPart(
    string Stage,
    bool Paint,
    bool Glass = false,
    string MaterialStage = null);
/// <summary>
/// Records a texture code, whether it refers to an item, the face it applies to, and an optional
/// sheet-metal flag.
/// </summary>
internal sealed record CabinTextureBinding(
    string Code,
    bool Item,
    string Face,
    bool SheetMetal = false);

/// <summary>
/// Supplies the rustic cabin manifest to the shared progressive-assembly
/// engine.
/// </summary>
internal static class CabinRusticAssembly
{
    internal static readonly string[] Roots =
    [
        "Rustic deck",
        "Rustic low walls",
        "Rustic timber frame",
        "Rustic barrel roof",
        "Rustic ironwork",
        "Small hanger",
        "Small module sockets"
    ];

    /// <summary>
    /// Switch arms are checked in order, so the lower diagonals match before the general frame arm,
    /// and an ironwork name containing roof wins over the Side strap prefix. Paint is true only for
    /// wood on the deck, walls and roof, and for timber or endgrain on the frame. Ironwork, hanger
    /// and sockets never paint. Sockets get an empty stage, and an unknown group throws.
    /// </summary>
    internal static CabinAssemblyPart Part(string root, string name, string texture) =>
        root switch
        {
            "Rustic deck" =>
                new("floor", texture == "wood", false),
            "Rustic low walls" =>
                new("walls", texture == "wood", false),
            "Rustic timber frame" when (name is "Front lower diagonal" or "Rear lower diagonal") =>
                new("walls", texture is "timber" or "endgrain", false, "frame"),
            "Rustic timber frame" =>
                new("frame", texture is "timber" or "endgrain", false),
            "Rustic barrel roof" =>
                new("roof", texture == "wood", false),
            "Rustic ironwork" when name.Contains("roof", StringComparison.OrdinalIgnoreCase) =>
                new("roof", false, false),
            "Rustic ironwork" when name.StartsWith("Side strap", StringComparison.Ordinal) =>
                new("walls", false, false),
            "Rustic ironwork" =>
                new("frame", false, false),
            "Small hanger" =>
                new("grip", false, false),
            "Small module sockets" =>
                new(string.Empty, false, false),
            _ => throw new ArgumentException("Unassigned rustic cabin group: " + root)
        };

    /// <summary>
    /// Rejects any site whose profile is not the small rustic cabin before preparing the shape.
    /// </summary>
    internal static Shape Prepare(
        Shape source,
        ConstructionSiteState site,
        bool montage,
        bool assembly,
        out Dictionary<string, CabinTextureBinding> bindings) =>
        site.ProfileCode != "cabin-build-small-rustic" ? throw new ArgumentException("Wrong rustic cabin profile.") :
        CabinAssemblyShape.Prepare(source, site, montage, assembly, Roots, Part, _ => 0.0, out bindings, null, 4.0);
}
