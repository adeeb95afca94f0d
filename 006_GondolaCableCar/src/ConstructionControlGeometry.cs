/*
 * Decides, from profile code and plan revision, which control stages a station has and builds
 * their shapes. Split controls divide into a "control-body" stage, made of the pedestal and plinth
 * elements, and a stage holding the remaining elements. Create loads a neutral shape, filters it
 * for the stage and wraps it in positioned root elements. Link then rebuilds the parent pointers
 * of the whole tree.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>Shapes and stage names of the control assembly integrated into stations.</summary>
internal static class ConstructionControlGeometry
{
    /// <summary>Offset of the slim console, rotated by the given quarter turns. Relocated
    /// plans use the shifted corner (+3,0,-2) instead of (+2,0,-3).</summary>
    internal static BlockPos SlimOffset(int turns, bool relocated)
        => GondolaUtil.RotateOffset(relocated ? new BlockPos(3, 0, -2) : new BlockPos(2, 0, -3), turns, 0);

    /// <summary>
    /// Only full-cost underground stations at plan revision 8 or later.
    /// </summary>
    internal static bool StandardSlim(ConstructionSiteState state)
        => state is { FullMaterialCost: true } and { PlanRevision: >= 8, ProfileCode: "station-underground" };

    /// <summary>
    /// &amp;&amp; binds tighter than ||. An underground station at revision 3 without full cost is
    /// therefore not split, while a station at revision 2 is.
    /// </summary>
    internal static bool IsSplit(ConstructionSiteState state)
        => StandardSlim(state) || state.PlanRevision >= 2
            && state.ProfileCode is "station" or "small-station";

    /// <summary>
    /// Split controls take power at the "control-axle" stage, the others at their single control
    /// stage.
    /// </summary>
    internal static string PowerStage(ConstructionSiteState state)
        => IsSplit(state) ? "control-axle" : Stage(state);

    internal static bool IsControlStage(ConstructionSiteState state, string stage)
        => stage == Stage(state) || (IsSplit(state) && stage == "control-body");

    /// <summary>
    /// Case-insensitive match. A null name is never body.
    /// </summary>
    internal static bool IsBody(ShapeElement element)
        => element.Name?.Contains("pedestal", StringComparison.OrdinalIgnoreCase) == true
            || element.Name?.Contains("plinth", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Builds the control's shape for a construction stage; split controls keep
    /// only the body elements for the body stage and the others otherwise.</summary>
    internal static Shape Create(ConstructionSiteState state, string stage, Func<string, Shape> load)
    {
        // Shape units are 16 per block. Offset (2,0,-3) becomes (32,0,-48); from revision 9 the
        // relocated (3,0,-2) becomes (48,0,-32).
        if (StandardSlim(state))
        {
            // The filtered element array is set on the clone, leaving the loaded shape's elements
            // as they were.
            Shape shape = load("ceilingstationcontrol-neutral").Clone();
            shape.Elements = shape.Elements.Where(e => IsBody(e) == (stage == "control-body")).ToArray();
            BlockPos origin = SlimOffset(0, state.PlanRevision >= 9);
            double[] position = { origin.X * 16, 0, origin.Z * 16 };
            var root = new ShapeElement { Name = "Slim standard console", From = position,
                To = (double[])position.Clone(), FacesResolved = new ShapeElementFace[6],
                Children = shape.Elements };
            Link(root, null);
            shape.Elements = new[] { root };
            return shape;
        }
        // Split controls reuse the profile builder with a loader that filters every loaded part
        // for the stage.
        return IsSplit(state) ? Create(state.ProfileCode, name =>
        {
            Shape part = load(name).Clone();
            part.Elements = part.Elements.Where(e => IsBody(e) == (stage == "control-body")).ToArray();
            return part;
        }) : Create(state.ProfileCode, load);
    }

    /// <summary>
    /// Small stations from plan revision 1 use "control" instead of "frame-control".
    /// </summary>
    internal static string Stage(ConstructionSiteState state) =>
        state.ProfileCode == "small-station" && state.PlanRevision >= 1 ? "control" :
        Stage(state.ProfileCode);

    /// <summary>
    /// Unknown profiles have no control stage and yield null.
    /// </summary>
    internal static string Stage(string profile) => profile switch
    {
        "station" or "station-underground" => "control",
        "small-station" => "frame-control",
        _ => null
    };

    internal static string TextureBlock(string profile) => profile switch
    {
        "station" => "stationcontrollever-north-neutral",
        "station-underground" => "stationcontrolleverunderground-east-neutral",
        "small-station" => "small-station-control-north-neutral",
        _ => throw new ArgumentException("Structure has no integrated control.")
    };

    internal static Shape Create(string profile, Func<string, Shape> load)
    {
        var codeName = profile switch
        {
            "station" => "stationcontrollever-neutral",
            "station-underground" => "stationcontrolleverunderground-neutral",
            "small-station" => "small-control-neutral",
            _ => throw new ArgumentException("Structure has no integrated control.")
        };
        var shape = load(codeName).Clone();
        // The completed models use different local bearings (north/east). Normalize
        // the whole placed object once before applying its merged global position.
        var pose = profile switch
        {
            "small-station" => new[] { 0d, 16, 0 },
            "station-underground" => new[] { 32d, 0, -48 },
            _ => new[] { 48d, 0, -48 }
        };
        // Underground controls turn 90 degrees about (8,0,8), the centre of the first block.
        var local = new ShapeElement
        {
            Name = "Control local orientation", From = new double[3], To = new double[3],
            RotationOrigin = new double[] { 8, 0, 8 },
            RotationY = profile == "station-underground" ? 90 : 0,
            FacesResolved = new ShapeElementFace[6], Children = shape.Elements
        };
        // A zero-size root whose From places the whole assembly.
        var root = new ShapeElement { Name = "Control assembly", From = pose, To = (double[])pose.Clone(),
            FacesResolved = new ShapeElementFace[6], Children = new[] { local } };
        Link(root, null);
        shape.Elements = new[] { root };
        return shape;
    }

    /// <summary>
    /// Sets ParentElement on every element below the new wrapper elements.
    /// </summary>
    private static void Link(ShapeElement element, ShapeElement parent)
    {
        element.ParentElement = parent;
        if (element.Children != null)
        {
            foreach (var child in element.Children)
            {
                Link(child, element);
            }
        }
    }
}

/// <summary>Material recorded for the split control's body stage.</summary>
internal static class ConstructionControlMaterial
{
    /// <summary>
    /// Empty string when the state is null or no body stage has been recorded.
    /// </summary>
    internal static string Body(ConstructionSiteState state)
        => state?.Built.FirstOrDefault(b => b.StageCode == "control-body")?.MaterialVariant ?? "";

    internal static bool Tessellate(ICoreAPI api, Block block, string variant, Vintagestory.API.Client.ITerrainMeshPool mesher,
        Vintagestory.API.Client.ITesselatorAPI tessellator) => false;
}
