/*
 * Keeps point lights for lamp furniture in a large gondola cabin in step with the cabin on the
 * client. Advance rebuilds the light list whenever the cabin's layout object changes, then calls
 * Move to place each light through its fixture's model matrix. Every 200 ms it registers with the
 * renderer only the nearest lights in range, and it emits particles from some of them. Any
 * exception turns the effect off for good after the registered lights are cleared, and Dispose
 * clears them too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
namespace GondolaCableCar;

internal sealed class LargeCabinLampLights : IDisposable
{
    private ICoreClientAPI api;
    internal const int MaximumLights = 8;
    private IReadOnlyList<LargeHouseModulePlacement> layout;
    private readonly List<Light> lights = new();
    /// <summary>
    /// Subset of lights chosen for rendering, nearest first; it is also the pool that particles are
    /// emitted from.
    /// </summary>
    private readonly List<Light> nearest = new();
    private long nextSelect, nextParticles;
    /// <summary>
    /// Round-robin counter for particle emission, taken modulo the current nearest count.
    /// </summary>
    private int emitter;
    /// <summary>
    /// Scratch matrix that Move reuses for every light instead of allocating.
    /// </summary>
    private readonly Matrixf matrix = new(), result = new();
    /// <summary>
    /// Point in fixture model space, a little above half a block, that becomes the light's world
    /// position.
    /// </summary>
    private readonly Vec4f centre = new(.5f, .55f, .5f, 1), transformed = new();
    private bool disposed, failed;
    public LargeCabinLampLights(ICoreClientAPI api) => this.api = api;
    internal static Vec3f Color(byte[] hsv, float[] levels, byte[] hues, byte[] saturations)
    {
        // Input that is malformed or out of range yields a zero colour, meaning no light.
        if (hsv.Length != 3 || hsv[0] >= hues.Length || hsv[1] >= saturations.Length || hsv[2] >= levels.Length) return new();
        var rgb = new Vec3f();
        ColorUtil.ToRGBVec3f(ColorUtil.HsvToRgba(hues[hsv[0]], saturations[hsv[1]], (int)(levels[hsv[2]] * 255)), ref rgb);
        // Components are read in Z, Y, X order and each is multiplied by the raw brightness index,
        // so a level of 7 scales the converted colour sevenfold.
        return new(rgb.Z * hsv[2], rgb.Y * hsv[2], rgb.X * hsv[2]);
    }
    internal void Advance(EntityLargeGondolaCabin cabin)
    {
        if (disposed || failed) return;
        try { AdvanceSafe(cabin); }
        catch (Exception exception)
        {
            // The failed flag stays set, so this instance never runs the effects again.
            failed = true;
            Clear();
            api.Logger.Warning(
                "[GondolaCableCar] Large cabin lamp effects disabled for {0}: {1}",
                cabin.EntityId,
                exception);
        }
    }

    private void AdvanceSafe(EntityLargeGondolaCabin cabin)
    {
        var client = api.World as ClientMain;
        var player = api.World.Player?.Entity;
        if (disposed || client is null || player is null) return;

        var current = cabin.PublicHouseLayout;
        // The layout is compared by reference: a new layout object triggers a full rebuild, while
        // edits inside the same list go unnoticed.
        if (!ReferenceEquals(layout, current))
        {
            Clear();
            layout = current;
            foreach (var placement in current)
            {
                var stack = LargeLampFurniture.DisplayStack(api, placement);
                if (stack is null) continue;
                var hsv = stack.Collectible.GetLightHsv(null, null, stack);
                // Fixtures that give no usable light, or a brightness of zero, get no light.
                if (
                    hsv is null
                    || hsv.Length != 3
                    || hsv[2] == 0
                )
                {
                    continue;
                }

                lights.Add(new(
                    placement,
                    Color(
                        hsv,
                        api.World.BlockLightLevels,
                        client.WorldMap.hueLevels,
                        client.WorldMap.satLevels),
                    stack.Block));
            }
        }
        Move(cabin);
        var now = api.World.ElapsedMilliseconds;
        if (now >= nextSelect)
        {
            nextSelect = now + 200;
            nearest.Clear();
            // Only lights in the player's dimension that are closer than 24 blocks (squared
            // distance under 576) qualify, at most MaximumLights of them, nearest first.
            if (player.Pos.Dimension == cabin.Pos.Dimension) nearest.AddRange(lights
                .Where(light => light.Pos.SquareDistanceTo(player.Pos.XYZ) < 24 * 24)
                .OrderBy(light => light.Pos.SquareDistanceTo(player.Pos.XYZ))
                .Take(MaximumLights));
            foreach (var light in lights)
            {
                var on = nearest.Contains(light);
                // Only changes in membership touch the renderer, so each light is added or removed
                // once per transition.
                if (on != light.Registered)
                {
                    if (on) api.Render.AddPointLight(light);
                    else api.Render.RemovePointLight(light);
                    light.Registered = on;
                }
            }
        }
        if (now < nextParticles || nearest.Count == 0) return;
        nextParticles = now + 200;
        // Up to four emissions run per pass; with three nearest lights, three run and emitter
        // advances by three.
        for (var count = Math.Min(4, nearest.Count); count-- > 0;)
        {
            var light = nearest[emitter++ % nearest.Count];
            // Only torch holder codes emit, but a skipped light still uses up one of the passes.
            if (!LargeTorchHolderFurniture.ValidCode(light.Placement.BlockCode)) continue;
            // Particle properties are built once per light and reused, with basePos moved to the
            // light each time.
            light.Particles ??= LargeWorkplaceEffects.OwnedParticles(light.Block);
            foreach (var particle in light.Particles)
            {
                particle.basePos.Set(light.Pos);
                api.World.SpawnParticles(particle);
            }
        }
    }

    internal void Move(EntityLargeGondolaCabin cabin)
    {
        foreach (var light in lights)
        {
            var placement = light.Placement;
            // Hanging fixtures take their matrix from the cabin's lantern motion for that cell,
            // while other fixtures use the wall fixture floor height.
            if (LargeHouseLightMounts.Hanging(placement.Cell))
            {
                LargeHangingLanternMotion.Matrix(
                    matrix,
                    0,
                    0,
                    0,
                    cabin.Pos.Yaw,
                    placement,
                    LargeHangingLanternMotion.For(cabin, placement.Cell),
                    cabin);
                // The matrix is built at the origin, so the transformed centre is an offset that
                // is added to the cabin position.
                Mat4f.MulWithVec4(matrix.Values, centre, transformed);
                light.Pos.Set(
                    cabin.Pos.X + transformed.X,
                    cabin.Pos.InternalY + transformed.Y,
                    cabin.Pos.Z + transformed.Z);
                continue;
            }
            LargeLampFurniture.Matrix(
                matrix,
                0,
                0,
                0,
                cabin.Pos.Yaw,
                placement,
                (float)LargeHouseWallFixtures.Floor(placement.Cell),
                cabin);
            Mat4f.MulWithVec4(matrix.Values, centre, transformed);
            light.Pos.Set(
                cabin.Pos.X + transformed.X,
                cabin.Pos.InternalY + transformed.Y,
                cabin.Pos.Z + transformed.Z);
        }
    }

    private void Clear()
    {
        foreach (var light in lights)
            if (light.Registered) api.Render.RemovePointLight(light);
        lights.Clear();
        nearest.Clear();
        // Nulling layout forces the next Advance to rebuild, and zeroed timers make selection and
        // particles run at once.
        layout = null;
        nextSelect = nextParticles = 0;
        emitter = 0;
    }
    public void Dispose()
    {
        // Repeated calls do nothing.
        if (disposed) return;
        disposed = true;
        Clear();
    }
    /// <summary>
    /// Pos is a single object that Move changes in place, so a registered light follows the cabin
    /// without being registered again.
    /// </summary>
    private sealed class Light : IPointLight
    {
        internal LargeHouseModulePlacement Placement;
        internal Block Block;
        internal bool Registered;
        internal AdvancedParticleProperties[] Particles;
        public Light(LargeHouseModulePlacement placement, Vec3f color, Block block)
        {
            Placement = placement;
            Block = block;
            Color = color;
            Pos = new();
        }
        public Vec3f Color { get; }
        public Vec3d Pos { get; }
    }
}
