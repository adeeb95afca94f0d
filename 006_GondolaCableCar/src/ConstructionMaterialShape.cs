/*
 * Rewrites a construction site's shape so that the faces of each built stage point at textures
 * taken from that stage's chosen material block. Prepare clones the shape and matches each
 * top-level element to its built stage through its group. It then hands the element to Visit,
 * which walks the element tree, asks Binding how each face texture maps onto a material block, and
 * swaps the face texture for a generated key. The keys and their bindings come back through an out
 * dictionary, in the same key-to-binding form that ConstructionMaterialTextures takes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace GondolaCableCar;

internal static class ConstructionMaterialShape
{
    /// <summary>
    /// Returns the block code, face, tiled flag and grain for one shape texture, or null when the
    /// texture stays as it is. Several materials are turned into another material and resolved by a
    /// recursive call, so most wood ends in the Planks/Logs table at the bottom. The axle check
    /// runs before the empty-variant check, so axles map even without a variant.
    /// </summary>
    internal static ConstructionTextureBinding? Binding(ConstructionMaterial material, string? variant,
        string texture)
    {
        if (material == ConstructionMaterial.Axle && texture.TrimStart('#') == "wood")
            return new("woodenaxle-ud", "wood", false, "y");
        // Every case below needs a variant, so a null or empty variant leaves the face untouched.
        if (string.IsNullOrEmpty(variant)) return null;
        // A roof variant with no hyphen is taken as a bare wood name and resolved as planks.
        if (material == ConstructionMaterial.RoofBlock && !variant!.Contains('-'))
            return Binding(ConstructionMaterial.Planks, variant, texture);
        // Masonry and planks slabs are handled like floor blocks. This runs before the stone slab
        // test, so a variant matching both lands here.
        if (material == ConstructionMaterial.Slab &&
            (ConstructionMaterials.IsMasonry(variant!) || variant!.StartsWith("planks-", StringComparison.Ordinal)))
            return Binding(ConstructionMaterial.FloorBlock, variant, texture);
        // Other stone slabs replace only the wood-type textures, using the slab block's north
        // face, untiled.
        if (material == ConstructionMaterial.Slab && ConstructionMaterials.IsStoneSlab(variant!))
        {
            var side = texture.TrimStart('#');
            return side is "wood" or "darkwood" or "largewood" or "largedarkwood"
                ? new(variant!, "north", false, "both")
                : null;
        }
        // These share the planks mapping. A Slab only gets here when none of the slab tests above
        // matched.
        if (material is ConstructionMaterial.Boards or ConstructionMaterial.Slab or ConstructionMaterial.WoodenFence)
            material = ConstructionMaterial.Planks;
        // Trimmed once here, because the earlier branches trim their own copy and return before
        // this point.
        texture = texture.TrimStart('#');
        if (material == ConstructionMaterial.DebarkedLogs)
            return texture switch
            {
                "timber" => new($"debarkedlog-{variant}-we", "up", false, "x"),
                "wood" => Binding(ConstructionMaterial.Planks, variant, texture),
                _ => null
            };
        if (material == ConstructionMaterial.LogOrStone)
        {
            // Drops the 11-character prefix and the last three characters, so log-placed-oak-ud
            // resolves as Logs with variant oak.
            if (variant!.StartsWith("log-placed-", StringComparison.Ordinal))
                return Binding(ConstructionMaterial.Logs, variant[11..^3], texture);
            // Rock variants map the listed wood textures onto the rock block's north face, tiled
            // only for the large ones.
            if (variant.StartsWith("rock-", StringComparison.Ordinal) &&
                texture is "largetimber" or "largetimberhorizontal" or "largeendgrain" or "largedarkwood"
                    or "largewood" or "wood" or "darkwood" or "timber")
                return new(variant, "north", texture.StartsWith("large", StringComparison.Ordinal), "both");
            return null;
        }
        if (material is ConstructionMaterial.WallBlock or ConstructionMaterial.FloorBlock
            or ConstructionMaterial.RoofBlock)
        {
            // Drops the 7-character prefix and the last three characters, so planks-pine-we
            // becomes pine, then uses the planks table.
            if (variant!.StartsWith("planks-", StringComparison.Ordinal))
                return Binding(ConstructionMaterial.Planks, variant[7..^3], texture);
            // Glass variants use the block's material face and all others use north. Textures
            // starting with large are tiled.
            return texture is "largewood" or "largeroof" or "largedarkwood" or "wood" or "roof" or "darkwood"
                or "stone"
                ? new(variant, variant.StartsWith("glass-", StringComparison.Ordinal) ? "material" : "north",
                    texture.StartsWith("large", StringComparison.Ordinal), "both")
                : null;
        }
        if (material == ConstructionMaterial.CleanStone && texture == "stone")
            return new("rock-" + variant, "north", false, "both");
        // Only Planks and Logs reach the table. For example, largetimber with variant oak gives
        // planks-oak-ud for Planks and log-placed-oak-ud for Logs. The grain picks whether Tile
        // varies the tiles per row (x), per column (y) or not at all.
        if (material is not (ConstructionMaterial.Planks or ConstructionMaterial.Logs)) return null;
        return texture switch
        {
            "largetimber" => new((material == ConstructionMaterial.Planks ? "planks-" : "log-placed-") + variant +
                                 "-ud", "north", true, "y"),
            "largetimberhorizontal" => new((material == ConstructionMaterial.Planks
                                               ? "planks-"
                                               : "log-placed-") + variant + "-we", "up", true, "x"),
            "largeendgrain" => material == ConstructionMaterial.Planks
                ? new("planks-" + variant + "-we", "north", true, "both")
                : new("log-placed-" + variant + "-ud", "up", true, "both"),
            "largedarkwood" or "largewood" or "largeroof" => new("planks-" + variant + "-we", "north", true, "x"),
            "wood" or "roof" or "darkwood" => new("planks-" + variant + "-we", "north", false, "x"),
            "timber" => new("log-placed-" + variant + "-ud", "inside-north", false, "y"),
            _ => null
        };
    }

    /// <summary>
    /// Works on a clone and returns it with its built stages retextured. Receipts are indexed by
    /// StageCode, and ToDictionary throws if two receipts share a code. Elements whose group is
    /// control-body or not yet built keep their textures. First throws if a built group has no
    /// matching stage in the profile.
    /// </summary>
    internal static Shape Prepare(Shape source, ConstructionSiteState state,
        out Dictionary<string, ConstructionTextureBinding> bindings)
    {
        var shape = source.Clone();
        var result = new Dictionary<string, ConstructionTextureBinding>(StringComparer.Ordinal);
        var profile = ConstructionProfiles.For(state);
        var completed = state.Built.ToDictionary(static b => b.StageCode, StringComparer.Ordinal);
        foreach (var element in shape.Elements)
        {
            // Only top-level elements are grouped; their children take the parent's stage material
            // through Visit.
            var group = ConstructionShapeGroups.Group(state, element.Name);
            if (group == "control-body" || !completed.TryGetValue(group, out var receipt)) continue;
            var stage = profile.Stages.First(s => s.Code == group);
            Visit(element, stage.MainMaterial, receipt.MaterialVariant, group, result);
        }

        bindings = result;
        return shape;
    }

    /// <summary>
    /// Returns a clone with no texture changes and an empty binding map.
    /// </summary>
    internal static Shape PrepareControl(Shape source, ConstructionSiteState state,
        out Dictionary<string, ConstructionTextureBinding> bindings)
    {
        var shape = source.Clone();
        bindings = new Dictionary<string, ConstructionTextureBinding>(StringComparer.Ordinal);
        return shape;
    }

    /// <summary>
    /// Rebinds every textured face of the element, and recursively of its children, all with the
    /// same material, variant and group. Faces with no texture or no binding keep their current
    /// entry.
    /// </summary>
    private static void Visit(ShapeElement element, ConstructionMaterial material, string variant,
        string group,
        Dictionary<string, ConstructionTextureBinding> bindings)
    {
        if (element.FacesResolved != null)
        {
            // Writes go into a new array rather than the one the element held before.
            element.FacesResolved = element.FacesResolved.ToArray();
            for (var f = 0; f < element.FacesResolved.Length; f++)
            {
                var face = element.FacesResolved[f];
                if (face?.Texture == null) continue;
                var binding = Binding(material, variant, face.Texture);
                if (binding is null) continue;
                // Masonry walls, floors, roofs and rock, plus stone or masonry slabs, get one
                // binding per face index, so each side can use its own side texture.
                var masonryBlock =
                    ((material is ConstructionMaterial.WallBlock or ConstructionMaterial.FloorBlock
                      or ConstructionMaterial.LogOrStone or ConstructionMaterial.RoofBlock) &&
                     ConstructionMaterials.IsMasonry(variant)) ||
                    (material == ConstructionMaterial.Slab &&
                     (ConstructionMaterials.IsStoneSlab(variant) || ConstructionMaterials.IsMasonry(variant)));
                // Glass keeps the face that Binding gave it. Other masonry takes its face from the
                // index: 0 north, 1 east, 2 south, 3 west, 4 up, anything else down.
                if (masonryBlock && !variant.StartsWith("glass-", StringComparison.Ordinal))
                    binding = binding with
                    {
                        Face = f switch
                        {
                            0 => "north",
                            1 => "east",
                            2 => "south",
                            3 => "west",
                            4 => "up",
                            _ => "down"
                        }
                    };
                // For example, group walls, texture #stone and masonry face 2 give
                // construction-walls-stone-2. The same inputs always give the same binding, so
                // overwriting a key written for another element changes nothing.
                var key = "construction-" + group + "-" + face.Texture.TrimStart('#');
                if (masonryBlock) key += "-" + f;
                bindings[key] = binding;
                // The new face keeps the other settings, with copies of the arrays, and only
                // points its texture at the new key.
                element.FacesResolved[f] = new()
                {
                    Texture = "#" + key, Uv = face.Uv?.ToArray(), Rotation = face.Rotation, Glow = face.Glow,
                    Enabled = face.Enabled, ReflectiveMode = face.ReflectiveMode,
                    WindMode = face.WindMode?.ToArray(), WindData = face.WindData?.ToArray()
                };
            }
        }

        if (element.Children != null)
            foreach (var child in element.Children)
                Visit(child, material, variant, group, bindings);
    }
}
