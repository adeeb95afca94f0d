/*
 * Handles lamp fixtures in gondola house modules: lantern and torch-holder block codes and
 * appearance tokens are checked, hit boxes and model matrices are adjusted for certain wall
 * mounts, and display stacks, meshes and the brightest light are rebuilt from a placement. A
 * separate inertia model keeps a short history of speed changes for each route and turns it into a
 * clamped lean angle. A disposable handle gives back live workplace ownership to its furnishing.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using Vintagestory.GameContent;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using System;
using System.Collections.Generic;

namespace GondolaCableCar;

internal static class LargeLampFurniture
{
    internal const string StateKey = "lampAppearance";

    internal static bool Fitted(LargeHouseModulePlacement p) => p.Kind == LargeHouseModuleKind.Lamp && p.BlockCode == "game:lantern-large-north" && LargeHouseLightMounts.IsMount(p.Cell) && p.Cell.X < 505;

    static bool ClearBalconyWall(LargeHouseModulePlacement p) => LargeTorchHolderFurniture.ValidCode(p.BlockCode) && LargeHouseLightMounts.IsMount(p.Cell) && p.Cell.X is 506 or 507 or 513 or 514;

    /// <summary>
    /// Balcony-wall holders are pushed .002 back in Z, and that case is checked first. Fitted large
    /// lanterns are scaled by .875 about x=.5, y=0 and z=1, then lifted .125 so y=1 stays at the
    /// top. A full 0..1 box becomes x .0625..0.9375, y .125..1, z .125..1.
    /// </summary>
    internal static Cuboidf Box(Cuboidf b, LargeHouseModulePlacement p) => ClearBalconyWall(p) ? new Cuboidf(b.X1, b.Y1, b.Z1 - .002f, b.X2, b.Y2, b.Z2 - .002f) : Fitted(p) ? new Cuboidf(.5f + (b.X1 - .5f) * .875f, .125f + b.Y1 * .875f, 1 + (b.Z1 - 1) * .875f, .5f + (b.X2 - .5f) * .875f, .125f + b.Y2 * .875f, 1 + (b.Z2 - 1) * .875f) : b;
    internal static float[] Matrix(Matrixf matrix, float dx, float dy, float dz, float yaw, LargeHouseModulePlacement p, float floor, EntityLargeGondolaCabin cabin = null)
    {
        // The base cabin transform is applied first, so the offsets below act in the module's
        // local block space.
        LargeCabinWorkplaceRenderer.ModelMatrix(matrix, dx, dy, dz, yaw, p, floor, cabin);
        if (ClearBalconyWall(p)) matrix.Translate(0, 0, -.002f);
        // This is the same mapping Box uses, so the rendered model lines up with the shrunken hit
        // box.
        if (Fitted(p)) matrix.Translate(.5f, .125f, 1).Scale(.875f, .875f, .875f).Translate(-.5f, 0, -1);
        return matrix.Values;
    }

    internal static LargeHouseModule RestoreKnownMount(LargeHouseModule module)
    {
        // Only lower lamp modules on deck 5 at z 500 and x 506 or 507 with rotation 0 or 1 are
        // rewritten; every other module comes back unchanged.
        if (module is not { Kind: LargeHouseModuleKind.Lamp, Upper: false, Rotation: 0 or 1, Cell.Deck: 5, Cell.Z: 500, Cell.X: 506 or 507 })
        {
            return module;
        }
        if (module.State.GetTreeAttribute("workplace") is not TreeAttribute source)
        {
            return module;
        }
        string block = source.GetString("block"), code;
        // Rotation 1 keeps a valid north-facing code. Rotation 0 turns up-facing lanterns into
        // their north variants. Anything else yields null and leaves the module as it was.
        if (module.Rotation == 1 && ValidCode(block) && block?.EndsWith("-north", StringComparison.Ordinal) == true)
        {
            code = block;
        }
        else if (module.Rotation == 0)
        {
            code = block switch { "game:lantern-small-up" => "game:lantern-small-north", "game:lantern-large-up" => "game:lantern-large-north", _ => null };
        }
        else
        {
            code = null;
        }
        if (code == null)
        {
            return module;
        }
        // The state is cloned so the caller's module tree is not changed. The result is a copy
        // with the rotation taken from the wall fixture for that cell.
        var attrs = (TreeAttribute)module.State.Clone();
        attrs.GetTreeAttribute("workplace").SetString("block", code);
        return module with { Rotation = LargeHouseWallFixtures.Rotation(module.Cell), State = attrs, };
    }
    internal static bool ValidCode(string code) => code is "game:lantern-small-north" or "game:lantern-large-north" or "game:lantern-small-up" or "game:lantern-large-up" or "game:lantern-small-down" or "game:lantern-large-down" || LargeTorchHolderFurniture.ValidCode(code);
    /// <summary>
    /// A null stack gives false through the null-conditional. Only game-domain lanterns with size
    /// small or large count.
    /// </summary>
    internal static bool IsLantern(ItemStack stack) => stack?.Block is BlockLantern && stack.Block.Code.Domain == "game" && stack.Block.Variant?["size"] is "small" or "large";
    internal static bool IsLamp(ItemStack stack) => IsLantern(stack) || LargeTorchHolderFurniture.IsHolder(stack);
    /// <summary>
    /// The code is built from the size and the cell's mount position. The cast gives null if that
    /// block is missing or is not a lantern.
    /// </summary>
    internal static Block Canonical(ICoreAPI api, ItemStack stack, LargeHouseCell cell = default) => IsLantern(stack) ? api.World.GetBlock(new AssetLocation("game:lantern-" + stack.Block.Variant["size"] + "-" + LargeHouseLightMounts.Position(cell))) as BlockLantern : LargeTorchHolderFurniture.Canonical(api, stack);
    internal static bool ValidAppearance(string material, string lining, string glass) => Token(material) && Token(lining) && Token(glass);
    /// <summary>
    /// A token is 1 to 32 characters of lowercase letters, digits or hyphens. Null or empty is
    /// rejected.
    /// </summary>
    static bool Token(string value) => value != null && value.Length is > 0 and <= 32 && value.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');
    /// <summary>
    /// Missing stack attributes fall back to copper, plain and quartz.
    /// </summary>
    internal static TreeAttribute Appearance(ItemStack stack) { var value = new TreeAttribute(); value.SetString("material", stack.Attributes.GetString("material", "copper")); value.SetString("lining", stack.Attributes.GetString("lining", "plain")); value.SetString("glass", stack.Attributes.GetString("glass", "quartz")); return value; }
    internal static ItemStack DisplayStack(ICoreAPI api, LargeHouseModulePlacement placed)
    {
        // Returns null for non-lamp modules, unknown codes or bad appearance tokens, so Light and
        // Mesh skip those placements.
        if (placed.Kind != LargeHouseModuleKind.Lamp || !ValidCode(placed.BlockCode) || !ValidAppearance(placed.Material, placed.Lining, placed.Glass)) return null;
        var block = api.World.GetBlock(new AssetLocation(placed.BlockCode)); if (block == null || block is not BlockLantern && !LargeTorchHolderFurniture.IsHolder(new ItemStack(block, 1))) return null;
        var stack = new ItemStack(block, 1); stack.Attributes.SetString("material", placed.Material); stack.Attributes.SetString("lining", placed.Lining); stack.Attributes.SetString("glass", placed.Glass); return stack;
    }
    internal static byte[] Light(ICoreAPI api, IReadOnlyList<LargeHouseModulePlacement> layout)
    {
        // Keeps the HSV triple with the highest value byte (index 2); on a tie the first lamp
        // wins. The result is null if no lamp gives a three-byte light.
        byte[] strongest = null;
        foreach (var placed in layout.Where(p => p.Kind == LargeHouseModuleKind.Lamp))
        {
            var lamp = DisplayStack(api, placed);
            var light = lamp?.Collectible.GetLightHsv(null, null, lamp);
            // The array is cloned so the result does not share the block's own light array.
            if (light is { Length: 3 } && (strongest == null || light[2] > strongest[2])) strongest = (byte[])light.Clone();
        }
        return strongest;
    }
    internal static MeshData Mesh(ICoreClientAPI api, LargeHouseModulePlacement placed, bool? glass = null)
    {
        var block = DisplayStack(api, placed)?.Block; if (block==null)return null;
        // This is an exact type test, so subclasses go on to the lantern path. Torch holders have
        // no glass pass: true gives null, while false or null gives a copy of the default mesh.
        if (block.GetType()==typeof(BlockTorchHolder)) return glass==true ? null : api.TesselatorManager.GetDefaultBlockMesh(block)?.Clone();
        if (block is not BlockLantern lantern || lantern.Shape?.Base == null) return null;
        var source = Shape.TryGet(api, lantern.Shape.Base.CopyWithPathPrefixAndAppendixOnce("shapes/", ".json")); if (source == null) return null;
        // With a value, only the opaque or only the glass pass is kept; with null the whole shape
        // is cloned. An empty shape gives null.
        Shape shape = glass.HasValue ? LargeCabinModelMeshes.PassShape(source, glass.Value) : source.Clone(); if (shape.Elements.Length==0)return null;
        return lantern.GenMesh(api, placed.Material, placed.Lining, placed.Glass, shape, api.Tesselator);
    }
}
internal sealed class LargeLampRenderMesh : IDisposable
{
    internal MultiTextureMeshRef Opaque { get; private set; }
    internal MultiTextureMeshRef Glass { get; private set; }
    internal LargeLampRenderMesh(ICoreClientAPI api, LargeHouseModulePlacement module)
    {
        // If the second upload throws, Dispose frees the first mesh before the exception is
        // rethrown. A pass with no vertices leaves its property null.
        try
        {
            var opaque = LargeLampFurniture.Mesh(api, module, false); if (opaque != null && opaque.VerticesCount > 0) Opaque = api.Render.UploadMultiTextureMesh(opaque);
            var glass = LargeLampFurniture.Mesh(api, module, true); if (glass != null && glass.VerticesCount > 0) Glass = api.Render.UploadMultiTextureMesh(glass);
        }
        catch { Dispose(); throw; }
    }
    public void Dispose() { Opaque?.Dispose(); Glass?.Dispose(); Opaque = null; Glass = null; }
}
/// <summary>
/// Lean is the sum of damped sine responses to past signed-speed changes, clamped to plus or minus
/// maximum.
/// </summary>
internal sealed class LargeLanternInertia(double frequency = 3.7, double damping = 1.25, double length = .7, double lifetime = 8, double maximum = .21)
{
    readonly Dictionary<string, History> histories = new(StringComparer.Ordinal);
    internal int Count => histories.Count;

    internal void Apply(LargeSingleMotionState state)
    {
        // When a cabin no longer exists, its route history is dropped.
        if (!state.Exists) { histories.Remove(state.RouteId); return; }
        // A different cabin on the same route starts from a fresh history.
        if (histories.TryGetValue(state.RouteId, out var old) && old.Cabin != state.CabinId) { histories.Remove(state.RouteId); old = null; }
        var elapsed = state.SampleSeconds - state.PreviousSampleSeconds;
        // Skips gaps of .01 s or less or over 1 s, and samples that are not newer than the last
        // one recorded.
        if (elapsed is <= .01 or > 1 || old != null && state.SampleSeconds <= old.At) return;
        var signed = state.Speed * state.Direction;
        var change = signed - state.PreviousSignedSpeed;
        // With no change and no history nothing is stored. An existing history still advances its
        // time below.
        if (Math.Abs(change) < 1e-7 && old == null) return;
        var item = old ?? new(state.CabinId);
        histories[state.RouteId] = item;
        item.At = state.SampleSeconds;
        item.Changes.RemoveAll(c => state.SampleSeconds - c.At > lifetime);
        if (Math.Abs(change) > 1e-7) item.Changes.Add((state.SampleSeconds, change));
        // With the default lifetime the cap is ceil(8*8)=64 entries, and the oldest are removed
        // first.
        var cap = (int)Math.Ceiling(lifetime * 8); if (item.Changes.Count > cap) item.Changes.RemoveRange(0, item.Changes.Count - cap);
    }
    /// <summary>
    /// Uses fixed default constants, not an instance's constructor values.
    /// </summary>
    internal static double Response(double change, double age) => Response(change, age, 3.7, 1.25, .7, 8);
    internal static double Response(double change, double age, double frequency, double damping, double length, double lifetime)
    {
        if (!double.IsFinite(change) || !double.IsFinite(age) || age < 0 || age > lifetime) return 0;
        // The formula is -change/(length*frequency)*e^(-damping*age)*sin(frequency*age). For
        // change 1 at a quarter period (age ≈ .4245), this gives -0.386*0.588*1 ≈ -0.227. Age 0,
        // negative or non-finite input, or age past lifetime gives 0.
        return -change / (length * frequency) * Math.Exp(-damping * age) * Math.Sin(frequency * age);
    }
    internal double Lean(string route, double seconds)
    {
        if (!histories.TryGetValue(route, out var item)) return 0;
        double angle = 0;
        foreach (var change in item.Changes) angle += Response(change.Item2, seconds - change.Item1, frequency, damping, length, lifetime);
        // With the defaults, -0.227 is clamped to -0.21.
        return Math.Clamp(angle, -maximum, maximum);
    }
    internal void Clear() => histories.Clear();
    /// <summary>
    /// At starts at -1, so the first sample always counts as newer.
    /// </summary>
    sealed class History(Guid cabin) { internal readonly Guid Cabin = cabin; internal double At = -1; internal readonly List<(double At, double)> Changes = new(); }
}
internal sealed class LargeLiveWorkplace(LargeHouseFurnishing furnishing, Guid module, Guid token, LargeNativeWorkplace owner) : IDisposable
{
    /// <summary>
    /// Reading Owner after release throws.
    /// </summary>
    internal LargeNativeWorkplace Owner => released ? throw new ObjectDisposedException(nameof(LargeLiveWorkplace)) : owner; internal bool Released => released; bool released;
    /// <summary>
    /// Calling this again after a release does nothing. If the furnishing refuses the release, it
    /// throws and released stays false, so a later call tries again.
    /// </summary>
    public void Dispose() { if (released) return; if (!furnishing.TryReleaseLive(module, token)) throw new InvalidOperationException("Workplace ownership changed unexpectedly."); released = true; }
}
