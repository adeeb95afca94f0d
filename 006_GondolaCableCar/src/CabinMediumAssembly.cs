/*
 * Assigns every element of a medium-family cabin shape (medium, derelict, steampunk, luxury) to a
 * construction stage name plus two flags, handing that choice to CabinAssemblyShape.Prepare as a
 * per-element callback. Prepare picks the rules by the site's plan revision: name-based Part for
 * early plans, a z-centre front/rear split for derelict walls from revision 2, explicit element
 * locations through PartV3 from revision 3, a steampunk frame merge from revision 4 and PartV5
 * overrides for steampunk and luxury from revision 5. All lookups share one key form: top-level
 * group name, a NUL character, element name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal static class CabinMediumAssembly
{
    // Dimensions are immutable model metadata. ConditionalWeakTable is the
    // associated (explicit Shape-handle) side table, not a new site schema.
    private static readonly ConditionalWeakTable<Shape, Dictionary<string, double>> Centres = new();
    /// <summary>
    /// Only these four model codes have stage rules here; Roots throws ArgumentException for any
    /// other, and Prepare checks this first.
    /// </summary>
    internal static bool Supported(string model) => model is "medium" or "derelict" or "steampunk" or "luxury";
    /// <summary>
    /// Twelve top-level groups shared by all four models; Roots appends one model-specific group to
    /// a copy, so this array is returned unchanged only for "medium".
    /// </summary>
    private static readonly string[] CommonRoots = { "Floor assembly", "Cabin shell assembly", "Left sliding door assembly", "Right sliding door assembly", "Roof assembly", "Passenger interior assembly", "Control assembly", "Suspension assembly", "Compatibility sockets", "Cabin glazing assembly", "Left sliding door glass assembly", "Right sliding door glass assembly" };

    /// <summary>
    /// Builds, once per Shape instance, a map from group-and-element key to the element's mean z
    /// coordinate; Centres holds it weakly, so later calls for the same shape reuse the map and it
    /// goes away with the shape.
    /// </summary>
    private static Dictionary<string, double> CentreIndex(Shape source) =>
        Centres.GetValue(source, static shape =>
        {
            Dictionary<string, double> result =
                new(StringComparer.Ordinal);
            // Each top-level element is its own group root, so its name prefixes the keys of all
            // its descendants.
            foreach (ShapeElement element in shape.Elements)
                Collect(element, element.Name, result);
            return result;
        });

    /// <summary>
    /// Top-level groups the assembly expects for a model; an unknown model throws instead of
    /// yielding an empty list.
    /// </summary>
    internal static string[] Roots(string model) => model switch
    {
        "medium" => CommonRoots,
        "derelict" => CommonRoots.Append("Decayed timber repairs").ToArray(),
        "steampunk" => CommonRoots.Append("Steam machinery").ToArray(),
        "luxury" => CommonRoots.Append("Royal relief assembly").ToArray(),
        _ => throw new ArgumentException("Unassigned Medium cabin model.")
    };

    /// <summary>
    /// Name-based stage rule used before plan revision 3 and as the fallback of PartV3: the group
    /// root chooses the branch and substrings of the element name refine it. wallHalf, passed only
    /// for derelict plans, overrides the side worked out from the name.
    /// </summary>
    internal static CabinAssemblyPart Part(string model, string root,
        string name, string texture, string? wallHalf = null)
    {
        bool steam = model == "steampunk";
        bool luxury = model == "luxury";
        bool derelict = model == "derelict";
        // Side is read from the name in fixed order, so "Right front post" gives "right"; a name
        // with none of the words falls to "left".
        string Side()
        {
            if (name.Contains("Right", StringComparison.OrdinalIgnoreCase))
                return "right";
            if (name.Contains("Rear", StringComparison.OrdinalIgnoreCase))
                return "rear";
            if (name.Contains("Front", StringComparison.OrdinalIgnoreCase))
                return "front";
            return "left";
        }
        // Non-derelict walls use the side directly, for example "wall-rear". Derelict walls use
        // wallHalf when given, else collapse four sides to two: right and rear become
        // "wall-right", front and left "wall-left".
        string Wall() => "wall-" + (!derelict ? Side() :
            wallHalf ?? (Side() is "right" or "rear" ? "right" : "left"));
        // Steampunk splits the frame: names with "upper" or "track" go to "frame-upper", other
        // steampunk frame elements to "frame-lower"; other models use one "frame" stage.
        string Frame() => steam && (name.Contains("upper",
            StringComparison.OrdinalIgnoreCase) ||
            name.Contains("track",
                StringComparison.OrdinalIgnoreCase)) ?
            "frame-upper" : steam ? "frame-lower" : "frame";
        // Steampunk and luxury count as woodwork, which sets the first flag for most groups and
        // puts both sliding doors in one "doors" stage.
        bool woodwork = steam || luxury;
        // Timber textures set the first flag on floor, shell, door and repair parts even for
        // models without woodwork.
        bool timberNarrative = texture is "wood" or "darkwood" or
            "decay" or "rot";
        // Shell elements whose names contain any of these words go to a frame stage instead of a
        // wall; the match is a case-insensitive substring, so "Doorstop" also matches.
        bool integralFrame = name.Contains("post",
                StringComparison.OrdinalIgnoreCase) ||
            name.Contains("frame",
                StringComparison.OrdinalIgnoreCase) ||
            name.Contains("track",
                StringComparison.OrdinalIgnoreCase) ||
            name.Contains("sill",
                StringComparison.OrdinalIgnoreCase) ||
            name.Contains("stop",
                StringComparison.OrdinalIgnoreCase) ||
            name.Contains("rivet",
                StringComparison.OrdinalIgnoreCase);
        // Without woodwork, doors stage by group name: "Right sliding door assembly" gives
        // "door-right", the left group "door-left".
        string door = woodwork ? "doors" :
            "door-" + (root.StartsWith("Right",
                StringComparison.Ordinal) ? "right" : "left");
        // Sockets, passenger interior and derelict glazing get an empty stage name. Glass is
        // "glass-right" for a Right group prefix or a right or rear name, otherwise "glass-left";
        // any group not listed throws.
        return root switch
        {
            "Compatibility sockets" or "Passenger interior assembly" =>
                new(string.Empty, false, false),
            "Floor assembly" => new("floor", woodwork ||
                texture == "interior" || timberNarrative, false),
            "Cabin shell assembly" => integralFrame ? new(Frame(),
                    woodwork || timberNarrative ||
                    name.Contains("corner post",
                        StringComparison.OrdinalIgnoreCase), false) :
                new(Wall(), woodwork || timberNarrative, false),
            "Roof assembly" => new("roof", woodwork || !(
                texture is "transparent" or "darkmetal"), false),
            "Right sliding door assembly" or "Left sliding door assembly" =>
                new(derelict ? Wall() : door, woodwork || timberNarrative, false),
            "Cabin glazing assembly" or "Left sliding door glass assembly" or
            "Right sliding door glass assembly" => derelict ? new(string.Empty, false, false) :
                new("glass-" + (root.StartsWith("Right",
                        StringComparison.Ordinal) || Side() is "right" or "rear" ? "right" : "left"),
                    texture == "glass", true),
            "Suspension assembly" => new("grip", woodwork && !(
                texture is "transparent" or "darkmetal"), false),
            "Control assembly" => new("grip", woodwork && !(
                texture is "none" or "transparent" or "darkmetal"), false),
            "Decayed timber repairs" => name.Contains("floor",
                    StringComparison.OrdinalIgnoreCase) ?
                new("floor", timberNarrative, false) : name.Contains("roof",
                    StringComparison.OrdinalIgnoreCase) ?
                new("roof", timberNarrative, false) : new(Wall(), timberNarrative, false),
            "Royal relief assembly" => new(Wall(), texture is
                "gold" or "giltpanel", false),
            "Steam machinery" => name.StartsWith(
                    "Suspension reduction wheel",
                    StringComparison.Ordinal) ? new("gear", false, false) :
                new("frame-upper", false, false),
            _ => throw new ArgumentException("Unassigned Medium cabin group: " + root)
        };
    }

    /// <summary>
    /// Runs the shared assembly preparation for the site's cabin profile and returns its shape,
    /// with stage bindings through bindings. Centres and locations are built once here and captured
    /// by the callback, so each element costs only dictionary lookups.
    /// </summary>
    internal static Shape Prepare(Shape source, ConstructionSiteState site,
        bool montage, bool assembly, out Dictionary<string, CabinTextureBinding> bindings)
    {
        // The site's profile code must be a key of ByCode, and the model it names must be one of
        // the four supported ones.
        string model = CabinConstructionProfiles.ByCode[site.ProfileCode].Model;
        if (!Supported(model)) throw new ArgumentException("Wrong Medium cabin profile.");
        // Only derelict cabins from plan revision 2 split walls by depth; otherwise centres stays
        // null and no index is built.
        var centres = model == "derelict" && site.PlanRevision >= 2 ?
            CentreIndex(source) : null;
        // From revision 3 an explicit placement map replaces the name guesses for side and height.
        var locations = site.PlanRevision >= 3 ?
            CabinElementPlacement.For(source) : null;
        // The second lambda gives sliding door groups the same offset of 20 that Collect adds to
        // their z centres.
        var result = CabinAssemblyShape.Prepare(source, site,
            montage, assembly, Roots(model), (root, name, texture) =>
            {
                CabinAssemblyPart part;
                // A derelict element is "front" when its z centre is at most 8, else "rear"; one
                // missing from the index defaults to 8, hence front. For example z 2 to 10 gives
                // centre 6, front; a sliding door element from 0 to 4 gets 2 plus 20, 22, rear.
                if (locations == null)
                    part = Part(model, root, name, texture, centres == null ? null :
                        centres.GetValueOrDefault(root + "\0" + name, 8) <= 8 ?
                        "front" : "rear");
                else
                {
                    // Elements absent from the placement map get a default front location instead
                    // of failing.
                    CabinElementLocation exact = locations.GetValueOrDefault(
                        root + "\0" + name,
                        new CabinElementLocation("front", "front", 0));
                    // The front/rear half is still computed and passed, but PartV3 uses it only
                    // for derelict models.
                    part = PartV3(model, root, name, texture, exact,
                        centres != null && centres.GetValueOrDefault(
                            root + "\0" + name, 8) <= 8 ? "front" : "rear");
                }
                // From revision 4 steampunk has no lower frame stage: parts placed in
                // "frame-lower" move to "frame-upper".
                if (model == "steampunk" && site.PlanRevision >= 4 &&
                    part.Stage == "frame-lower")
                { part.Stage = "frame-upper"; }
                // Runs after the revision 4 merge, so PartV5 receives the merged stage as prior
                // and may keep or replace it.
                if (site.PlanRevision >= 5 && (model is "steampunk" or "luxury"))
                    part = PartV5(model, root, name, texture, part);
                return part;
            }, static root =>
            root.StartsWith("Left sliding door", StringComparison.Ordinal) ||
            root.StartsWith("Right sliding door", StringComparison.Ordinal) ? 20 : 0,
            out bindings, null, 4);
        return result;
    }

    /// <summary>
    /// Walks an element tree depth-first, recording each element with three-value From and To under
    /// its group root; a repeated name overwrites the earlier entry, and elements without
    /// coordinates still have their children visited.
    /// </summary>
    private static void Collect(ShapeElement element, string root,
        Dictionary<string, double> result)
    {
        // The centre is the mean of the two z values, shifted by 20 for sliding door groups.
        if (element.From is { Length: 3 } && element.To is { Length: 3 })
            result[root + "\0" + element.Name] =
                (element.From[2] + element.To[2]) / 2 +
                (root.StartsWith("Left sliding door", StringComparison.Ordinal) ||
                root.StartsWith("Right sliding door", StringComparison.Ordinal) ?
                20 : 0);
        // A null child list counts as no children, which ends the recursion at leaves.
        foreach (var child in element.Children ?? System.Array.Empty<ShapeElement>())
            Collect(child, root, result);
    }

    /// <summary>
    /// Name prefixes that PartV5 sends to the "gears" stage within the steampunk machinery group.
    /// </summary>
    internal static bool GearPart(string name) =>
        name.StartsWith("Suspension reduction wheel", StringComparison.Ordinal)
        || name.StartsWith("Left reduction ", StringComparison.Ordinal)
        || name.StartsWith("Right reduction ", StringComparison.Ordinal)
        || name.StartsWith("Left relocated pump drive ", StringComparison.Ordinal)
        || name.StartsWith("Right relocated pump drive ", StringComparison.Ordinal);

    // Plan revision 5: luxury tassels and royal-blue cloth, separate door
    // stages, controls, and steampunk gears and instruments.
    internal static CabinAssemblyPart PartV5(string model, string root,
        string name, string texture, CabinAssemblyPart prior)
    {
        // Checks run in order and the first match wins; tassels in the relief group become cloth
        // whatever their texture.
        if (model == "luxury" && root == "Royal relief assembly" &&
            name.Contains("tassel", StringComparison.OrdinalIgnoreCase))
            return new("cloth", true, false);
        // Royal blue on relief or door groups also joins the cloth stage with the first flag set.
        if (model == "luxury" && texture == "royalblue" &&
            root is "Royal relief assembly" or "Left sliding door assembly" or
            "Right sliding door assembly")
            return new("cloth", true, false);
        // Doors of both models get separate left and right stages while keeping the flags the
        // earlier rules gave.
        if (root is "Left sliding door assembly" or
            "Right sliding door assembly")
        { var p = prior; p.Stage = root.StartsWith("Left", StringComparison.Ordinal) ?
            "door-left" : "door-right"; return p; }
        // Controls set the first flag by texture alone, unlike Part, where only woodwork models
        // can set it.
        if (root == "Control assembly")
            return new("grip", !(texture is "none" or "transparent" or "darkmetal"), false);
        if (model == "steampunk" && root == "Steam machinery")
        {
            // Gear checks come before the hanger and instrument checks, so a gear name containing
            // "hanger" still goes to "gears".
            if (GearPart(name)) return new("gears", false, false);
            if (name.Contains("hanger", StringComparison.OrdinalIgnoreCase))
                return new("grip", false, false);
            if (name.StartsWith("Instrument ", StringComparison.Ordinal) ||
                name.StartsWith("Console ", StringComparison.Ordinal) ||
                name.StartsWith("Interior gauge", StringComparison.Ordinal) ||
                name.StartsWith("Interior scale", StringComparison.Ordinal))
                return new("grip", !(texture is "none" or "transparent" or
                    "darkmetal" or "dial"), false);
        }
        // Anything unmatched keeps the stage and flags from the earlier revision rules.
        return prior;
    }

    // Plan revision 3 uses an explicit location for every authored
    // medium element.
    internal static CabinAssemblyPart PartV3(string model, string root,
        string name, string texture, CabinElementLocation location,
        string derelictHalf)
    {
        // Same texture and frame-word rules as Part, except that "rail" also marks a frame element
        // here.
        bool woodwork = model is "steampunk" or "luxury";
        bool timberNarrative = texture is "wood" or "darkwood" or
            "decay" or "rot";
        bool integralFrame = name.Contains("post",
                StringComparison.OrdinalIgnoreCase) ||
            name.Contains("frame", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("rail", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("track", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("sill", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("stop", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("rivet", StringComparison.OrdinalIgnoreCase);
        // The wall side comes from the element's placement, or for derelict models from the
        // front/rear half computed from z centres.
        string wall = "wall-" + (model == "derelict" ? derelictHalf : location.Side);
        if (root == "Cabin shell assembly")
        {
            if (!integralFrame) return new(wall, woodwork || timberNarrative, false);
            // Steampunk inverts Part's split here: corner posts go to "frame-lower" and every
            // other frame element to "frame-upper".
            return new(model == "steampunk" ? (name.Contains("corner post",
                StringComparison.OrdinalIgnoreCase) ? "frame-lower" :
                "frame-upper") : "frame",
                woodwork || timberNarrative ||
                name.Contains("corner post", StringComparison.OrdinalIgnoreCase), false);
        }
        // Door glass takes its side from the group name; cabin glazing takes it from the placement
        // side.
        if (root is "Cabin glazing assembly" or
            "Left sliding door glass assembly" or
            "Right sliding door glass assembly")
            return model == "derelict" ? new(string.Empty, false, false) :
                new("glass-" + (root.StartsWith("Left", StringComparison.Ordinal) ? "left" :
                    root.StartsWith("Right", StringComparison.Ordinal) ? "right" : location.Side),
                    texture == "glass", true);
        // Derelict door groups become cabin fabric: lower panels join the wall half, everything
        // else the frame.
        if (model == "derelict" && root is "Left sliding door assembly" or
            "Right sliding door assembly")
            return new(name.Contains("lower panel", StringComparison.OrdinalIgnoreCase)
                ? wall : "frame", timberNarrative, false);
        // Repairs naming floor or roof fall through to Part, which sends them to "floor" and
        // "roof".
        if (root == "Decayed timber repairs" &&
            !name.Contains("floor", StringComparison.OrdinalIgnoreCase) &&
            !name.Contains("roof", StringComparison.OrdinalIgnoreCase))
            return new(integralFrame ? "frame" : wall, timberNarrative, false);
        // A bottom of 36 or more counts as roof height, here and in the machinery rule below.
        if (root == "Royal relief assembly")
            return new(location.Bottom >= 36 ? "roof" : "frame",
                texture is "gold" or "giltpanel", false);
        // Reduction wheels fall through to Part's "gear" stage; other machinery is staged by
        // height.
        if (root == "Steam machinery" && !name.StartsWith(
            "Suspension reduction wheel", StringComparison.Ordinal))
            return new(location.Bottom >= 36 ? "roof" : "frame-upper", false, false);
        // All remaining cases use Part's name rules, with the derelict half passed only for
        // derelict models.
        return Part(model, root, name, texture, model == "derelict" ? derelictHalf : null);
    }
}
