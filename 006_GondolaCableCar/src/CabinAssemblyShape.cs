/*
 * Turns a cabin model Shape into a copy that shows only the parts matching a construction site's
 * build state. Prepare checks the site and the model's top-level groups, then walks each element
 * tree. Along the way, partFor maps a root name, element name and face texture to a stage. Faces
 * are kept or dropped by stage, and painted faces get generated texture codes, which are collected
 * into the bindings map. Empty elements are removed. In assembly mode the result is raised by a
 * stand height, which AboveGround may measure from the source, and its animations are cleared.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal static class CabinAssemblyShape
{
    /// <summary>
    /// Holds one lift per source Shape while that Shape is alive; later calls for the same Shape
    /// reuse the first result whatever roots or partFor they pass.
    /// </summary>
    private static readonly ConditionalWeakTable<Shape, GroundLift> GroundLifts = new();

    /// <summary>
    /// Shared by Walk and Prepare so equipment elements never count as cabin parts; matching
    /// ignores case, so "Snowboard" and "SKI-rack" both match, while "ski" needs a trailing space
    /// or hyphen.
    /// </summary>
    internal static bool EquipmentOnly(string name)
    {
        return name.Contains("snow", StringComparison.OrdinalIgnoreCase)
            || name.Contains("ski ", StringComparison.OrdinalIgnoreCase)
            || name.Contains("ski-", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("Skis ", StringComparison.OrdinalIgnoreCase)
            || name.Contains("winter holder", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("Pole clip", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("Pole holder", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns how far, in voxels, the cabin must be raised so its lowest drawable corner reaches
    /// zero, never less than 4. Example: a lowest corner at -5.3 gives ceil(5.3 × 1024) / 1024 =
    /// 5428 / 1024 ≈ 5.3008, which rounds up to a 1/1024 step; a model with nothing below zero
    /// keeps 4.
    /// </summary>
    private static double AboveGround(
        Shape source,
        string[] roots,
        Func<string, string, string, CabinAssemblyPart> partFor)
    {
        return GroundLifts.GetValue(source, shape =>
        {
            double lowest = 0;
            foreach (ShapeElement element in shape.Elements)
            {
                if (roots.Contains(element.Name, StringComparer.Ordinal))
                {
                    Walk(element, element.Name, Array.Empty<float[]>(), partFor, ref lowest);
                }
            }
            return new GroundLift(Math.Max(4, Math.Ceiling(-lowest * 1024.0) / 1024.0));
        }).Voxels;
    }

    /// <summary>
    /// Depth-first search that lowers lowest to the smallest Y reached by any corner of a box with
    /// at least one enabled, non-transparent face mapped to a stage.
    /// </summary>
    private static void Walk(
        ShapeElement element,
        string root,
        IReadOnlyList<float[]> parents,
        Func<string, string, string, CabinAssemblyPart> partFor,
        ref double lowest)
    {
        string is_name = element.Name ?? string.Empty;
        if (EquipmentOnly(is_name)
            || is_name.Contains("selection", StringComparison.OrdinalIgnoreCase)
            || is_name.Contains("render anchor", StringComparison.OrdinalIgnoreCase)
            || is_name.EndsWith(" attachment", StringComparison.Ordinal))
        {
            // Returning here skips the whole subtree, so children of equipment, selection, anchor
            // or attachment elements are never measured.
            return;
        }
        // The element's own matrix comes first, then the inherited ones, nearest parent first, so
        // applying them in list order carries a point out to root space.
        List<float[]> matrices = new() { element.GetLocalTransformMatrix(0, null, null) };
        matrices.AddRange(parents);
        if (element.From is { Length: 3 } && element.To is { Length: 3 }
            && element.FacesResolved?.Any(f => f is { Enabled: true }
                && f.Texture?.TrimStart('#') != "transparent"
                && partFor(root, is_name, f.Texture?.TrimStart('#') ?? string.Empty).Stage.Length > 0) == true)
        {
            // The three low bits of i choose near or far on each axis, giving all eight corners; i
            // = 5 (binary 101) is full X and Z size at zero Y. Sizes are divided by 16 into block
            // units, and Y is multiplied back by 16.
            for (int i = 0; i < 8; ++i)
            {
                float[] point = {
                    (float)((i & 1) == 0 ? 0 : Math.Abs(element.To[0] - element.From[0]) / 16),
                    (float)((i & 2) == 0 ? 0 : Math.Abs(element.To[1] - element.From[1]) / 16),
                    (float)((i & 4) == 0 ? 0 : Math.Abs(element.To[2] - element.From[2]) / 16), 1f };
                foreach (float[] matrix in matrices)
                {
                    point = Mat4f.MulWithVec4(matrix, point);
                }
                lowest = Math.Min(lowest, point[1] * 16);
            }
        }
        if (element.Children != null)
        {
            foreach (ShapeElement child in element.Children)
            {
                Walk(child, root, matrices, partFor, ref lowest);
            }
        }
    }

    internal static Shape Prepare(
        Shape source,
        ConstructionSiteState site,
        bool montage,
        bool assembly,
        string[] roots,
        Func<string, string, string, CabinAssemblyPart> partFor,
        Func<string, double> openDoorOffset,
        out Dictionary<string, CabinTextureBinding> bindings,
        Action<ShapeElement> openedPose = null,
        double standHeight = 4)
    {
        if (!CabinConstructionProfiles.ByCode.TryGetValue(site.ProfileCode, out CabinConstructionProfile model)
            || !ConstructionSiteRegistry.ValidSite(site))
        {
            throw new ArgumentException("Cabin assembly requires an exact saved profile.");
        }
        // && binds tighter than ||, so a null element list fails in every mode, while only
        // assembly mode demands that the top-level names equal roots as a set.
        if (source.Elements == null || assembly && !source.Elements.Select(e => e.Name).ToHashSet(StringComparer.Ordinal).SetEquals(roots))
        {
            throw new ArgumentException("Cabin semantic groups changed; assembly mapping needs review: " + model.Model);
        }

        Shape shape = source.Clone();
        // A duplicate stage code in site.Built makes ToDictionary throw.
        Dictionary<string, ConstructionStageReceipt> selected = site.Built.ToDictionary(r => r.StageCode, StringComparer.Ordinal);
        Dictionary<string, ConstructionStage> stages = CabinConstructionProfiles.For(site).Construction.Stages
            .ToDictionary(s => s.Code, StringComparer.Ordinal);
        string next = site.NextStage()?.Code;
        Dictionary<string, CabinTextureBinding> map = new(StringComparer.Ordinal);

        // Filters one element in place and returns it, or returns null to drop it from its parent;
        // every descendant is mapped against its top-level group's name.
        ShapeElement Element(ShapeElement element, string root)
        {
            string semantic = element.Name ?? string.Empty;
            CabinAssemblyPart part = roots.Contains(root, StringComparer.Ordinal)
                ? partFor(root, semantic, "none")
                : new CabinAssemblyPart(string.Empty, false, false);
            if (assembly
                && (part.Stage.Length == 0 || EquipmentOnly(semantic) || semantic.Contains("selection", StringComparison.OrdinalIgnoreCase)
                    || semantic.Contains("render anchor", StringComparison.OrdinalIgnoreCase) || semantic.EndsWith(" attachment", StringComparison.Ordinal)))
            {
                return null;
            }

            bool drawable = false;
            if (element.FacesResolved != null)
            {
                // Skipped faces stay null at their own index, so face positions keep their
                // meaning.
                ShapeElementFace[] mine = new ShapeElementFace[element.FacesResolved.Length];
                for (int i = 0; i < mine.Length; ++i)
                {
                    ShapeElementFace source = element.FacesResolved[i];
                    if (source == null) continue;
                    string source_code = source.Texture?.TrimStart('#') ?? string.Empty;
                    if (assembly && source_code == "transparent") continue;
                    CabinAssemblyPart face = !EquipmentOnly(semantic) && roots.Contains(root, StringComparer.Ordinal)
                        ? partFor(root, semantic, source_code)
                        : new CabinAssemblyPart(string.Empty, false, false);
                    // An empty stage is allowed and marks a face with no stage, but a stage the
                    // profile does not define throws.
                    if (face.Stage.Length != 0 && !stages.ContainsKey(face.Stage))
                        throw new ArgumentException("Unknown cabin stage: " + face.Stage);
                    // In assembly mode, montage keeps only faces of the next stage, while the
                    // finished view keeps faces of built stages. Outside assembly every face is
                    // kept.
                    if (assembly && (montage ? face.Stage != next : !selected.ContainsKey(face.Stage))) continue;

                    ShapeElementFace copy = CabinSmallAssembly.CopyFace(source);
                    mine[i] = copy;
                    drawable |= copy.Enabled;
                    string material_stage = face.MaterialStage ?? face.Stage;
                    if (!montage && face.Paint && selected.TryGetValue(material_stage, out ConstructionStageReceipt receipt))
                    {
                        // Unique per stage, texture and face index, e.g. stage "floor", texture
                        // "oak", face 2 gives "cabin-build-floor-oak-2"; endgrain faces pass 4
                        // instead of i.
                        string code = "cabin-build-" + face.Stage + "-" + source_code + "-" + i;
                        map[code] = CabinSmallAssembly.Binding(
                            stages[material_stage].MainMaterial, receipt.MaterialVariant, source_code == "endgrain" ? 4 : i,
                            site.PlanRevision >= 4 && model.Size == CabinConstructionSize.Medium
                                || site.PlanRevision >= 8 && model.Size == CabinConstructionSize.Huge,
                            model.Size == CabinConstructionSize.Huge ? source_code == "endgrain" : (bool?)null);
                        copy.Texture = code;
                    }
                }
                element.FacesResolved = mine;
            }

            if (element.Children != null)
            {
                element.Children = element.Children.Select(e => Element(e, root)).Where(e => e != null).ToArray();
            }
            // In assembly mode an element survives only with an enabled face or a surviving child;
            // otherwise it is always kept.
            return drawable || element.Children?.Length > 0 || !assembly ? element : null;
        }

        shape.Elements = shape.Elements.Select(e => Element(e, e.Name)).Where(e => e != null).ToArray();
        if (assembly)
        {
            // Only the default of 4 is replaced. The measure reads the source rather than the
            // filtered shape and ignores build progress, so the lift is the same for every stage.
            if (standHeight == 4
                && site.PlanRevision >= 2)
            {
                standHeight = AboveGround(source, roots, partFor);
            }
            foreach (ShapeElement element in shape.Elements)
            {
                // The open pose is applied before the shift; each top-level group moves up by
                // standHeight and along Z by its door offset.
                openedPose?.Invoke(element);
                Translate(element, 0, standHeight, openDoorOffset(element.Name));
            }
            shape.Animations = Array.Empty<Animation>();
        }
        if (!montage && site.PlanRevision >= 3)
        {
            CabinMaterialTiling.Apply(shape, source, map);
        }
        bindings = map;
        return shape;
    }

    private static void Translate(ShapeElement element, double x, double y, double z)
    {
        // Groups pass the shift down to their leaves and move their own pivot with them. A group's
        // own box stays where it is.
        if (element.Children is { Length: > 0 })
        {
            if (element.RotationOrigin != null)
            {
                for (int i = 0; i < 3; ++i)
                {
                    element.RotationOrigin[i] += i == 0 ? x : i == 1 ? y : z;
                }
            }
            foreach (ShapeElement child in element.Children)
            {
                Translate(child, x, y, z);
            }
            return;
        }
        if (element.From != null && element.To != null)
        {
            for (int i = 0; i < 3; ++i)
            {
                double d = i == 0 ? x : i == 1 ? y : z;
                element.From[i] += d;
                element.To[i] += d;
            }
        }
        if (element.RotationOrigin != null)
        {
            for (int i = 0; i < 3; ++i)
            {
                element.RotationOrigin[i] += i == 0 ? x : i == 1 ? y : z;
            }
        }
    }

    /// <summary>
    /// A record wraps the double because ConditionalWeakTable only stores reference-type values.
    /// </summary>
    private sealed record GroundLift(double Voxels);
}
