/*
 * Reshapes the element tree of an item attached to a gondola slot so that it sits at that slot's
 * render anchor in the gondola shape. FitSlot chooses a treatment from the slot code and the item:
 * chest turns, seat turns, post offsets, fitted radios, packed pole and snowshoe pairs, tools hung
 * by their rack transform, snow gear on a hook, or a boxed lantern. The treatments wrap the
 * anchor's current children in pivot groups made by Group, swap the anchor's child array for the
 * top group and reset parents with LinkParents. Bounds and Accumulate measure visible corners
 * through the full transform chain, and Fit uses that to scale and place children into a target
 * box. The wrapping steps check the anchor's first child name first, so a second pass over a
 * fitted shape does not wrap it again.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal static partial class GondolaAttachmentGeometry
{
    /// <summary>
    /// Z of the snow hook in shape units; FitSnowOnHook sets the fitted gear's placement point and
    /// rotation origin there.
    /// </summary>
    internal const double SnowHookZ = 41.4;

    /// <summary>
    /// The left rack hook sits at Y 1.0; every other code, including "ski-rack-right", gets 8.25.
    /// </summary>
    internal static double SnowHookY(string slotCode) => slotCode == "ski-rack-left" ? 1.0 : 8.25;

    /// <summary>
    /// Maps a gear slot to its configured code by the slot's index in its own inventory; a missing
    /// inventory or config array, a negative id, an index past the array or a null entry all give
    /// null.
    /// </summary>
    internal static string? RenderSlotCode(ItemSlot gearSlot, WearableSlotConfig[]? slotConfigs)
    {
        if (gearSlot?.Inventory is null || slotConfigs is null) return null;
        var index = gearSlot.Inventory.GetSlotId(gearSlot);
        return index >= 0 && index < slotConfigs.Length ? slotConfigs[index]?.Code : null;
    }

    /// <summary>
    /// A null slot code means nothing is fitted; the stack passed on is whatever the slot holds
    /// now, possibly null.
    /// </summary>
    internal static void FitAttachedSlot(Shape shape, ItemSlot gearSlot, WearableSlotConfig[]? slotConfigs)
    {
        var slotCode = RenderSlotCode(gearSlot, slotConfigs);
        if (slotCode is not null) FitSlot(shape, slotCode, gearSlot.Itemstack);
    }

    /// <summary>
    /// The chest step does not return, so a chest falls through to the later branches, while viking
    /// lower slots, posts and radios return before the generic anchor table.
    /// </summary>
    internal static void FitSlot(Shape shape, string slotCode, ItemStack? stack = null)
    {
        if (stack?.Collectible.Code is { Domain: "game", Path: "chest" })
        {
            var spacedCode = slotCode.Replace('-', ' ');
            // "small-lower" gives "Small lower render anchor", a "viking-" code keeps its bay code
            // with the -lower or -upper suffix turned into a word, and anything else gets
            // "Universal" plus the spaced code, e.g. "rear-left-lower" to "Universal rear left
            // lower render anchor".
            var anchorName = slotCode.StartsWith("small-", StringComparison.Ordinal)
                ? slotCode == "small-lower" ? "Small lower render anchor" : "Small upper render anchor"
                : slotCode.StartsWith("viking-", StringComparison.Ordinal)
                    ? slotCode.Replace("-lower", " lower").Replace("-upper", " upper") + " render anchor"
                    : $"Universal {spacedCode} render anchor";
            var renderer = shape.GetElementByName(anchorName, StringComparison.Ordinal);
            // Front slots get no turn and stay unwrapped; other slots default to a half turn.
            var quarter = slotCode.StartsWith("front-", StringComparison.Ordinal) ? 0 : 180;
            var bayIndex = Array.FindIndex(GondolaVikingLayout.Codes,
                c => slotCode == $"{c}-lower" || slotCode == $"{c}-upper");
            // The first six viking bays override that with side turns that alternate by parity:
            // bay 0 gets 90, bay 1 gets -90.
            if (bayIndex >= 0 && bayIndex < 6) quarter = bayIndex % 2 == 0 ? 90 : -90;
            // The name check keeps repeated fitting to a single turn; the pivot at 8,0,8 is the
            // middle of a 16-unit footprint, so the chest turns in place.
            if (renderer?.Children is { Length: > 0 } && quarter != 0
                && renderer.Children[0].Name != $"{anchorName} inward chest")
            {
                var orient = Group($"{anchorName} inward chest", renderer.Children);
                orient.RotationOrigin = new[] { 8.0, 0, 8.0 };
                orient.RotationY = quarter;
                LinkParents(orient, renderer);
                renderer.Children = new[] { orient };
            }
        }
        // Viking lower slots always return from this branch, whatever the item.
        if (slotCode.StartsWith("viking-", StringComparison.Ordinal) && slotCode.EndsWith("-lower", StringComparison.Ordinal))
        {
            var bayIndex = Array.IndexOf(GondolaVikingLayout.Codes,
                slotCode[..^6]);
            if (bayIndex < 0) return;
            var renderer = shape.GetElementByName(
                $"{GondolaVikingLayout.Codes[bayIndex]} lower render anchor",
                StringComparison.Ordinal);
            if (renderer?.Children is not { Length: > 0 }) return;

            // Seats in the first six bays turn the opposite way to a chest in the same bay: bay 0
            // gets -90 where a chest gets 90.
            if (GondolaCabinModules.IsSeat(stack) && bayIndex < 6)
            {
                var name = $"{renderer.Name} inward seat";
                if (renderer.Children[0].Name != name)
                {
                    var orient = Group(name, renderer.Children);
                    orient.RotationOrigin = new[] { 8.0, 0, 8.0 };
                    orient.RotationY = bayIndex % 2 == 0 ? -90 : 90;
                    LinkParents(orient, renderer);
                    renderer.Children = new[] { orient };
                }
            }
            else if (GondolaRadioCompatibility.IsRadio(stack))
            {
                // Radios are only shrunk (maxScale 1) into a 14x16x14 box with a one-unit margin
                // inside the footprint, half-turned outside the first two bays, and the fitting
                // scale is then baked into coordinates.
                Fit(renderer, new[] { 1.0, 0, 1.0 }, new[] { 14.0, 16, 14.0 },
                    bayIndex < 2 ? 0 : 180, 0, false, maxScale: 1.0);
                BakeFittingScale(renderer);
            }
            else if (GondolaAnimalTransport.IsPost(stack)
                && renderer.Children[0].Name != $"{renderer.Name} centered post")
            {
                var center = Group($"{renderer.Name} centered post", renderer.Children);
                // The zero-size group shifts the post -6 on X without touching its geometry; To is
                // cloned, not shared, so a later edit to one array can't move the other.
                center.From = new[] { -6.0, 0, 0 };
                center.To = (double[])center.From.Clone();
                LinkParents(center, renderer);
                renderer.Children = new[] { center };
            }
            return;
        }
        // Outside viking lower slots, a post is only moved in "rear-left-lower", by -12 on X;
        // every other slot returns with the post as modelled.
        if (GondolaAnimalTransport.IsPost(stack))
        {
            if (slotCode == "rear-left-lower")
            {
                var anchor = shape.GetElementByName("Universal rear left lower render anchor",
                    StringComparison.Ordinal);
                if (anchor?.Children is { Length: > 0 }
                    && anchor.Children[0].Name != $"{anchor.Name} mirrored post")
                {
                    var mirrored = Group($"{anchor.Name} mirrored post", anchor.Children);
                    mirrored.From = new[] { -12.0, 0, 0 };
                    mirrored.To = (double[])mirrored.From.Clone();
                    LinkParents(mirrored, anchor);
                    anchor.Children = new[] { mirrored };
                }
            }
            return;
        }
        if (GondolaRadioCompatibility.IsRadio(stack))
        {
            // Non-viking radios fit only in a "<bay>-lower" slot, and the anchor name uses the bay
            // code with spaces.
            var bayIndex = Array.FindIndex(GondolaCabinModules.BayCodes,
                b => slotCode == $"{b}-lower");
            if (bayIndex < 0) return;
            var bay = GondolaCabinModules.BayCodes[bayIndex].Replace('-', ' ');
            var anchor = shape.GetElementByName(
                $"Universal {bay} lower render anchor", StringComparison.Ordinal);
            if (anchor?.From is not { Length: >= 3 }) return;
            var wall = bayIndex == 0 || bayIndex == 2;
            // Target corner: X is -13 for bays 0 and 2, 1 for bay 3 and 15 otherwise; Z is -20 for
            // the first two bays and 22 after.
            var command = new[] { wall ? -13.0 : bayIndex == 3 ? 1.0 : 15.0, 0, bayIndex < 2 ? -20.0 : 22.0 };
            // Subtracting the anchor's From gives coordinates relative to the anchor, which is
            // where Fit places its group; an anchor From of (-14,0,-21) turns bay 0's (-13,0,-20)
            // into (1,0,1).
            for (var i = 0; i < 3; i++) command[i] -= anchor.From[i];
            Fit(anchor, command, new[] { 14.0, 16, 14 }, bayIndex < 2 ? 0 : 180, 0,
                false, maxScale: 1.0);
            BakeFittingScale(anchor);
            return;
        }
        // The box and flags are read only by the final Fit, which only the lantern slot reaches;
        // unknown codes leave target null and return.
        string? target = null;
        var min = new double[3];
        var size = new double[3];
        var topAlign = false;
        var maxScale = 1.0;
        switch (slotCode)
        {
            case "gondola-ski-poles":
                target = "Ski poles render anchor";
                break;
            case "gondola-snowshoes":
                target = "Snowshoes render anchor";
                break;
            case "gondola-tool-left":
                target = "Left tool render anchor";
                break;
            case "gondola-tool-center":
                target = "Center tool render anchor";
                break;
            case "gondola-tool-right":
                target = "Right tool render anchor";
                break;
            case "gondola-tool-right-left":
                target = "Right side front tool render anchor";
                break;
            case "gondola-tool-right-center":
                target = "Right side center tool render anchor";
                break;
            case "gondola-tool-right-right":
                target = "Right side rear tool render anchor";
                break;
            case "ski-rack-left":
            case "ski-rack-right":
                target = slotCode == "ski-rack-left"
                    ? "Left snow gear render anchor" : "Right snow gear render anchor";
                break;
            case "Upper Mast Storage":
                // The lantern box is top-aligned, so its top sits at Y 33 (18 + 15), and the
                // lantern may grow up to 1.5 times.
                target = "Cabin lantern render anchor"; min = new[] { 4.25, 18.0, -23.0 }; size = new[] { 7.5, 15.0, 7.5 };
                topAlign = true; maxScale = 1.5;
                break;
        }
        if (target is null) return;
        var targetAnchor = shape.GetElementByName(target, StringComparison.Ordinal);
        if (targetAnchor?.Children is not { Length: > 0 }) return;

        if (slotCode is "gondola-ski-poles" or "gondola-snowshoes") PackWinterPair(targetAnchor, slotCode == "gondola-ski-poles");
        else if (slotCode.StartsWith("gondola-tool-", StringComparison.Ordinal))
        {
            var rightSide = slotCode.StartsWith("gondola-tool-right-", StringComparison.Ordinal);
            // Codes ending "-center" take Z -13, "-left" -18.5 and the rest -7.5; "-center" is
            // tested first, and "gondola-tool-right-left" counts as left.
            var centerZ = slotCode.EndsWith("-center", StringComparison.Ordinal) ? -13.0
                : slotCode.EndsWith("-left", StringComparison.Ordinal) ? -18.5
                : -7.5;
            HangToolLikeVanilla(targetAnchor, rightSide, centerZ, stack);
        }
        else if (slotCode.StartsWith("ski-rack-", StringComparison.Ordinal))
            FitSnowOnHook(targetAnchor, SnowHookY(slotCode));
        else Fit(targetAnchor, min, size, 0, 0, topAlign, maxScale);
    }

    /// <summary>
    /// Splits the anchor's children into left (side 0) and right (side 1) by IsRightSide, fits each
    /// half into its own box with small per-side offsets, then wraps both in one fitted group whose
    /// scales are baked.
    /// </summary>
    private static void PackWinterPair(ShapeElement anchor, bool poles)
    {
        if (anchor.Children is not { Length: > 0 } || anchor.Children[0].Name == $"{anchor.Name} fitted") return;
        var containers = anchor.Children;
        var packed = new ShapeElement[2];
        for (var side = 0; side < 2; side++)
        {
            var paired = containers.Where(e => IsRightSide(e) == (side == 1)).ToArray();
            var pair = Group($"{anchor.Name} pair {side}", paired);
            if (poles)
            {
                SetPoleFaceUvs(paired);
                // Poles get a thin 2.6x29x1.7 slot; the right pole sits 0.7 further on X and 1.15
                // further on Z.
                Fit(pair, new[] { 26.35 + side * 0.7, 0.0, 39.8 + side * 1.15 },
                    new[] { 2.6, 29.0, 1.7 }, 0, 0);
            }
            else
            {
                var upright = Group($"{pair.Name} upright", paired);
                // Lie the pair on the wall, then derive the position from the
                // completed orientation instead of using raw bounds.
                upright.RotationX = 90;
                pair.Children = new[] { upright };
                // Snowshoes are tipped 90 on X, then turned on Z with a two-degree splay each way
                // (88 left, 92 right), top-aligned in a 7x13.5x10 box.
                Fit(pair, new[] { -16.0 + side * 0.35, 0.5 - side * 0.35, 40.15 + side * 0.5 },
                    new[] { 7.0, 13.5, 10.0 }, 0, 90 + (side == 0 ? -2 : 2),
                    topAlign: true);
                var fitted = Bounds(pair);
                // Fit centres Z, so the pair is then pushed until its measured minimum Z lies at
                // 40.15 (40.65 for the right one); To follows so the group stays a point.
                pair.From[2] += 40.15 + side * 0.5 - fitted.min[2];
                pair.To[2] = pair.From[2];
            }
            packed[side] = pair;
        }
        // The "fitted" name is also the marker the early return checks, so a packed anchor is left
        // alone on the next call.
        var result = Group($"{anchor.Name} fitted", packed);
        BakeFittingScale(result);
        LinkParents(result, anchor);
        anchor.Children = new[] { result };
    }

    /// <summary>
    /// Walks the whole tree, and for a scaled node multiplies each descendant's From, To and
    /// RotationOrigin by ScaleX before resetting all three scales; it reads only ScaleX, so it
    /// relies on uniform scales such as Fit's. A node at 0.5 with a child from (4,0,2) to (12,8,6)
    /// ends at scale 1 with the child from (2,0,1) to (6,4,3).
    /// </summary>
    private static void BakeFittingScale(ShapeElement element)
    {
        // Preserve the measured appearance as geometry instead of a scale.
        if (element.ScaleX != 1 && element.Children is { })
        {
            foreach (var child in element.Children) ScaleCoordinates(child, element.ScaleX);
            element.ScaleX = element.ScaleY = element.ScaleZ = 1;
        }
        if (element.Children is not null)
            foreach (var child in element.Children) BakeFittingScale(child);
    }

    /// <summary>
    /// Gives every non-null face, at any depth, the full 0 to 16 UV square.
    /// </summary>
    internal static void SetPoleFaceUvs(ShapeElement[] elements)
    {
        foreach (var element in elements)
        {
            if (element.FacesResolved is not null)
                foreach (var face in element.FacesResolved)
                    if (face is not null) face.Uv = new float[] { 0, 0, 16, 16 };
            if (element.Children is not null) SetPoleFaceUvs(element.Children);
        }
    }

    private static void ScaleCoordinates(ShapeElement element, double scale)
    {
        for (var i = 0; i < 3; i++)
        {
            element.From[i] *= scale;
            element.To[i] *= scale;
            if (element.RotationOrigin is not null) element.RotationOrigin[i] *= scale;
        }
        if (element.Children is not null)
            foreach (var child in element.Children) ScaleCoordinates(child, scale);
    }

    /// <summary>
    /// Applies the item's rack transform, shrinks it to 0.6 about the block centre, lays it on its
    /// side with a 90 Z turn and mirrors it for the right wall, then positions it by measured
    /// bounds against the wall on X, at a top height on Y and at the slot's centre on Z.
    /// </summary>
    private static void HangToolLikeVanilla(ShapeElement anchor, bool rightSide,
        double centerZ, ItemStack? stack)
    {
        if (anchor.Children is not { Length: > 0 } || anchor.Children[0].Name == $"{anchor.Name} fitted") return;
        var transform = ToolRackTransform(stack);
        var hung = ApplyModelTransform($"{anchor.Name} vanilla", anchor.Children, transform);
        var matrixScale = Group($"{anchor.Name} rack scale", new[] { hung });
        matrixScale.ScaleX = matrixScale.ScaleY = matrixScale.ScaleZ = 0.6;
        matrixScale.RotationOrigin = new[] { 8.0, 8, 8.0 };
        var oriented = Group($"{anchor.Name} oriented", new[] { matrixScale });
        // The right side gets a half turn on Y; bug nets take the reverse pair.
        oriented.RotationY = rightSide ? 180 : 0;
        oriented.RotationZ = 90;
        var code = stack?.Collectible?.Code?.Path ?? string.Empty;
        // Chisels and soldering irons get an extra half turn on X, inverting them.
        var package = code.StartsWith("chisel-", StringComparison.Ordinal)
            || code.StartsWith("solderingiron", StringComparison.Ordinal);
        if (code.StartsWith("bugnet", StringComparison.Ordinal))
            oriented.RotationY = rightSide ? 0 : 180;
        if (package)
        {
            var bag = Group($"{anchor.Name} hanging", new[] { oriented });
            bag.RotationX = 180;
            oriented = bag;
        }
        var pre = Bounds(oriented);
        // With no visible face the bounds stay infinite and the tool is left unfitted.
        if (!pre.min.All(double.IsFinite) || !pre.max.All(double.IsFinite)) return;
        var bodyBounds = MainToolHandleBounds(oriented);
        // The Z centre comes from the tallest visible "handle" element when one exists, else from
        // the whole tool; shears always use the whole tool.
        var bodyCenter = !code.StartsWith("shears", StringComparison.Ordinal)
            && double.IsFinite(bodyBounds.min[2])
                ? (bodyBounds.min[2] + bodyBounds.max[2]) / 2
                : (pre.min[2] + pre.max[2]) / 2;
        // Puts the tool's top at Y 17 (14 for shears); a tool spanning -2 to 9 gets 8 and lands at
        // 6 to 17. Spears instead put their bottom at -4.
        var top = (code.StartsWith("shears", StringComparison.Ordinal) ? 14.0 : 17.0) - pre.max[1];
        if (code.StartsWith("spear-", StringComparison.Ordinal)) top = -4.0 - pre.min[1];
        if (code.StartsWith("bow-", StringComparison.Ordinal))
        {
            var grip = Bounds(oriented,
                part => part.Name?.Contains("BowGrip", StringComparison.OrdinalIgnoreCase) ?? false);
            var gripCenter = double.IsFinite(grip.min[1])
                ? (grip.min[1] + grip.max[1]) / 2
                : (pre.min[1] + pre.max[1]) / 2;
            // Bows put the grip centre at Y 5 unless that drops the bottom below -4: grip centre 3
            // and bottom -10 give max(2, 6) = 6.
            var bodyOverhang = System.Math.Max(5.0 - gripCenter, -4.0 - pre.min[1]);
            top = bodyOverhang;
        }
        var tool = Group($"{anchor.Name} fitted", new[] { oriented });
        // The right side puts the tool's lowest X at 33.2 and the left side its highest X at
        // -17.2; Z moves the body centre onto centerZ.
        tool.From = new[] { (rightSide ? 33.2 - pre.min[0] : -17.2 - pre.max[0]),
            top, centerZ - bodyCenter };
        tool.To = (double[])tool.From.Clone();
        LinkParents(tool, anchor);
        anchor.Children = new[] { tool };
    }

    /// <summary>
    /// A missing stack or attribute gives NoTransform, as does an exception whose type is in the
    /// Newtonsoft.Json namespace itself; other exceptions propagate.
    /// </summary>
    internal static ModelTransform ToolRackTransform(ItemStack? stack)
    {
        var attribute = stack?.Collectible?.Attributes?["toolrackTransform"];
        return attribute?.Exists == true ? ReadToolRackTransform(attribute) : ModelTransform.NoTransform;
    }

    private static ModelTransform ReadToolRackTransform(Vintagestory.API.Datastructures.JsonObject attribute)
    {
        try { return attribute.AsObject<ModelTransform>(null)?.EnsureDefaultValues() ?? ModelTransform.NoTransform; }
        catch (Exception exception) when (exception.GetType().Namespace == "Newtonsoft.Json")
        { return ModelTransform.NoTransform; }
    }

    /// <summary>
    /// Returns the world box of the enabled "handle" element with the largest Y extent; with none,
    /// the arrays stay at plus and minus infinity, which callers test with IsFinite.
    /// </summary>
    internal static (double[] min, double[] max) MainToolHandleBounds(ShapeElement root)
    {
        var min = new[] { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity };
        var max = new[] { double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
        FindMainHandle(root, Mat4f.Create(), ref min, ref max);
        return (min, max);
    }

    private static void FindMainHandle(ShapeElement element, float[] parent,
        ref double[] min, ref double[] max)
    {
        if (element.From is not { Length: >= 3 } || element.To is not { Length: >= 3 }) return;
        var absolute = Mat4f.Mul(Mat4f.Create(), parent, element.GetLocalTransformMatrix(0));
        // The name test is case-insensitive, and a handle needs at least one enabled face.
        if ((element.Name?.Contains("handle", StringComparison.OrdinalIgnoreCase) ?? false)
            && element.FacesResolved?.Any(face => face?.Enabled == true) == true)
        {
            var candidateMin = new[] {
                double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity };
            var candidateMax = new[] {
                double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
            // The filter admits only this element, so its own children don't enlarge the candidate
            // box; Accumulate derives the element's matrix from the parent's again.
            Accumulate(element, parent, candidateMin, candidateMax, candidate => ReferenceEquals(candidate, element));
            // Only a strictly taller candidate wins, so on a tie the first one met depth-first
            // stays; the first candidate always beats the infinite starting extent.
            if (candidateMax[1] - candidateMin[1] > max[1] - min[1])
            {
                min = candidateMin;
                max = candidateMax;
            }
        }
        if (element.Children is not null)
            foreach (var child in element.Children) FindMainHandle(child, absolute, ref min, ref max);
    }

    /// <summary>
    /// Tilts the gear 60 on X, fits it into a 34x4x9 box starting at Y 0.7, lifts it so the ski or
    /// deck surfaces start at 0.7, then untilts it about the hook point.
    /// </summary>
    private static void FitSnowOnHook(ShapeElement anchor, double hookY)
    {
        if (anchor.Children is not { Length: > 0 } || anchor.Children[0].Name == $"{anchor.Name} fitted") return;
        var tilted = Group($"{anchor.Name} hook frame", anchor.Children);
        tilted.RotationX = 60;
        var support = Group($"{anchor.Name} support fit", new[] { tilted });
        Fit(support, new[] { -9.0, 0.7, 0 }, new[] { 34.0, 4, 9.0 }, 0, 0);
        var measured = Bounds(support, IsSnowSupportSurface);
        // Keep the supporting surfaces fully above the hook.
        if (double.IsFinite(measured.min[1]) && support.Children?[0] is { } transform
            && transform.From is { Length: >= 3 } && transform.To is { Length: >= 3 })
        {
            // Moves Fit's placement group, or the tilt group if Fit bailed out; surfaces starting
            // at Y 0.2 get a lift of 0.5.
            var lift = 0.7 - measured.min[1];
            transform.From[1] += lift;
            transform.To[1] += lift;
        }
        var fitted = Group($"{anchor.Name} fitted", support.Children!);
        fitted.RotationX = -60;
        // RotationOrigin equals From, so the -60 untilt pivots about the hook point at (0, hookY,
        // 41.4).
        fitted.From = new[] { 0, hookY, SnowHookZ };
        fitted.To = (double[])fitted.From.Clone();
        fitted.RotationOrigin = (double[])fitted.From.Clone();
        LinkParents(fitted, anchor);
        anchor.Children = new[] { fitted };
    }

    /// <summary>
    /// Only these name endings count when measuring how the gear rests on the hook.
    /// </summary>
    internal static bool IsSnowSupportSurface(ShapeElement element)
        => element.Name?.EndsWith("Left ski", StringComparison.Ordinal) == true
        || element.Name?.EndsWith("Right ski", StringComparison.Ordinal) == true
        || element.Name?.EndsWith("Snowboard deck", StringComparison.Ordinal) == true;

    /// <summary>
    /// Turns the anchor's children by ry and rz, measures them, applies one uniform scale capped at
    /// maxScale and translates so the result lands in the box from min to min+size. Y is
    /// bottom-aligned unless topAlign; X is centred, right-aligned for positive alignX or
    /// left-aligned for negative; Z is centred.
    /// </summary>
    internal static void Fit(ShapeElement anchor, double[] min, double[] size,
        double ry, double rz, bool topAlign = false, double maxScale = 1,
        int alignX = 0)
    {
        if (anchor.Children is not { Length: > 0 } || anchor.Children[0].Name == $"{anchor.Name} fitted") return;
        var oriented = Group($"{anchor.Name} oriented", anchor.Children);
        oriented.RotationY = ry; oriented.RotationZ = rz;
        var (pre, post) = Bounds(oriented);
        var result = maxScale;
        for (var i = 0; i < 3; i++)
        {
            var currentSize = post[i] - pre[i];
            // Empty or invisible content gives infinite or NaN extents and leaves the anchor
            // untouched.
            if (!double.IsFinite(currentSize) || currentSize < 0) return;
            // Axes thinner than 1e-5 don't limit the scale; extents 7,4,28 into 14,16,14 give
            // min(1, 2, 4, 0.5) = 0.5.
            if (currentSize > 1e-5)
                result = System.Math.Min(result, size[i] / currentSize);
        }
        // A zero box side gives scale 0 and stops here.
        if (!double.IsFinite(result) || result <= 0) return;
        var scale = Group($"{anchor.Name} scaled", new[] { oriented });
        scale.ScaleX = scale.ScaleY = scale.ScaleZ = result;
        var fitted = Group($"{anchor.Name} fitted", new[] { scale });
        var origin = new double[3];
        for (var i = 0; i < 3; i++)
        {
            var slack = size[i] - (post[i] - pre[i]) * result;
            var localSlack = i == 1 ? topAlign ? slack : 0
                : i == 0 && alignX != 0 ? (alignX > 0 ? slack : 0) : slack / 2;
            // Continuing at 0.5: X slack 14 - 3.5 = 10.5 adds 5.25, Y slack adds nothing when
            // bottom-aligned, Z slack is 0; subtracting pre*result puts the scaled minimum at min
            // plus that slack.
            origin[i] = min[i] + localSlack - pre[i] * result;
        }
        fitted.From = origin; fitted.To = (double[])origin.Clone();
        LinkParents(fitted, anchor);
        anchor.Children = new[] { fitted };
    }

    /// <summary>
    /// Zeroed arrays and six empty faces give an invisible pivot node, which Bounds and Accumulate
    /// skip while still applying its transform.
    /// </summary>
    /// <summary>
    /// A group holding the children under an item's model transform: moved by the translation,
    /// turned about the origin and scaled, all in shape units (1/16 block).
    /// </summary>
    private static ShapeElement ApplyModelTransform(string name, ShapeElement[] children, ModelTransform? transform)
    {
        var group = Group(name, children);
        if (transform is null) return group;
        transform.EnsureDefaultValues();
        Vec3f t = transform.Translation, r = transform.Rotation, o = transform.Origin, s = transform.ScaleXYZ;
        // Translation 0.5 becomes 8 shape units; Origin is scaled the same way.
        group.From = new double[] { t.X * 16, t.Y * 16, t.Z * 16 };
        group.To = (double[])group.From.Clone();
        group.RotationOrigin = new double[] { o.X * 16, o.Y * 16, o.Z * 16 };
        group.RotationX = r.X; group.RotationY = r.Y; group.RotationZ = r.Z;
        group.ScaleX = s.X; group.ScaleY = s.Y; group.ScaleZ = s.Z;
        return group;
    }

    /// <summary>
    /// The children array is stored as given, not copied, and their ParentElement is left unset
    /// until LinkParents runs.
    /// </summary>
    private static ShapeElement Group(string name, ShapeElement[] children) => new()
    {
        Name = name, From = new double[3], To = new double[3],
        RotationOrigin = new double[3], Children = children,
        FacesResolved = new ShapeElementFace[6]
    };

    /// <summary>
    /// Resets ParentElement through the whole subtree, because nodes have just been moved under new
    /// groups.
    /// </summary>
    private static void LinkParents(ShapeElement element, ShapeElement parent)
    {
        element.ParentElement = parent;
        if (element.Children is not null) foreach (var child in element.Children) LinkParents(child, element);
    }

    /// <summary>
    /// Box in shape units of every element accepted by include that has an enabled face; rejected
    /// and faceless nodes still pass their transforms on to their children.
    /// </summary>
    internal static (double[] min, double[] max) Bounds(ShapeElement root,
        Func<ShapeElement, bool>? include = null)
    {
        var min = new[] { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity };
        var max = new[] { double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
        Accumulate(root, Mat4f.Create(), min, max, include);
        return (min, max);
    }

    private static void Accumulate(ShapeElement element, float[] parent, double[] min,
        double[] max, Func<ShapeElement, bool>? include)
    {
        // A node without full From and To stops the walk for its whole subtree.
        if (element.From is not { Length: >= 3 } || element.To is not { Length: >= 3 }) return;
        var absolute = Mat4f.Mul(Mat4f.Create(), parent, element.GetLocalTransformMatrix(0));
        if ((include?.Invoke(element) ?? true) && element.FacesResolved?.Any(face => face?.Enabled == true) == true)
            for (var corner = 0; corner < 8; corner++)
            {
                var point = new[] { 0f, 0, 0, 1f };
                for (var axis = 0; axis < 3; axis++)
                    point[axis] = (corner & (1 << axis)) == 0
                        ? 0f : (float)((element.To[axis] - element.From[axis]) / 16);
                var transformed = Mat4f.MulWithVec4(absolute, point);
                for (var axis = 0; axis < 3; axis++)
                {
                    min[axis] = System.Math.Min(min[axis], transformed[axis] * 16);
                    max[axis] = System.Math.Max(max[axis], transformed[axis] * 16);
                }
            }
        if (element.Children is not null)
            foreach (var child in element.Children) Accumulate(child, absolute, min, max, include);
    }

    /// <summary>
    /// Case-insensitive: a name containing "right", or ending " R" or "SnowshoeR", is right-hand;
    /// every other element counts as left.
    /// </summary>
    internal static bool IsRightSide(ShapeElement e)
        => e.Name?.Contains("Right", StringComparison.OrdinalIgnoreCase) == true
            || e.Name?.EndsWith(" R", StringComparison.OrdinalIgnoreCase) == true
            || e.Name?.EndsWith("SnowshoeR", StringComparison.OrdinalIgnoreCase) == true;
}
