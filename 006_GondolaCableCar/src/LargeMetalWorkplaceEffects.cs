/*
 * Spawns client-side smoke and spark particles for the burning bloomeries and forges that a cabin
 * displays. Advance is called repeatedly. It rebuilds a cached emitter list only when the cabin
 * returns different display lists, then visits up to four emitters in turn every 200 ms. Particle
 * templates are cloned from the game's static definitions on first use and then changed in place
 * before each spawn, so each spawn sets its positions again. Once an exception is caught, the
 * effects stay off for this instance.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>One client cloud around lit attached boundary-owned native standard workplaces.</summary>
internal sealed class LargeMetalWorkplaceEffects
{
    /// <summary>
    /// Cached emitters: Oxygen is filled in only for forges and Glow only for bloomeries, and the
    /// other is zero.
    /// </summary>
    private readonly List<(LargeHouseModulePlacement Placement, bool Bloomery, float Oxygen, int Glow)> emitters = new();
    private SimpleParticleProperties? bloomSmoke, bloomSparks, forgeSmoke, forgeSparks, coalSmoke, coalSparks;
    /// <summary>
    /// Last display lists seen, compared by reference, so a rebuild happens only when the cabin
    /// returns a different list instance.
    /// </summary>
    private IReadOnlyList<LargeBloomeryVisual>? priorBloomeries;
    private IReadOnlyList<LargeForgeVisual>? priorForges;
    private long next;
    /// <summary>
    /// Round-robin position into emitters; it keeps counting across rebuilds and is reduced modulo
    /// the current count.
    /// </summary>
    private int cursor;
    private bool failed;

    /// <summary>
    /// Reads a static particle definition by reflection and clones it for the world, so later edits
    /// leave the shared original alone. Only the forge's smallMetalSparks and smokeQuads have a
    /// fallback to the coal pile's definitions when their value isn't a SimpleParticleProperties;
    /// the smoke fallback gets a half-second life and a linear opacity fade of -16. Any other
    /// missing definition throws, and Advance then disables itself.
    /// </summary>
    internal static SimpleParticleProperties Copy(Type owner, string field, IWorldAccessor world)
    {
        if (HarmonyLib.AccessTools.Field(owner, field).GetValue(null) is SimpleParticleProperties defined) return defined.Clone(world);
        if (owner != typeof(BlockEntityForge) || (field != "smallMetalSparks" && field != "smokeQuads"))
            throw new InvalidOperationException("Missing native metal-workplace particle definition.");
        var fallback = Copy(typeof(BlockEntityCoalPile), field == "smokeQuads" ? "smokeParticles" : "smallMetalSparks", world);
        if (field == "smokeQuads")
        {
            fallback.LifeLength = .5f;
            fallback.OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -16);
        }
        return fallback;
    }

    internal void Advance(ICoreClientAPI api, EntityLargeGondolaCabin cabin)
    {
        // Nothing runs once failed, without a local player entity, or when the player is in
        // another dimension than the cabin.
        if (failed || api.World.Player?.Entity is not { } player || player.Pos.Dimension != cabin.Pos.Dimension) return;
        var bloomeries = cabin.DisplayedBloomeries;
        var forges = cabin.DisplayedForges;
        if (!ReferenceEquals(bloomeries, priorBloomeries) || !ReferenceEquals(forges, priorForges))
        {
            priorBloomeries = bloomeries;
            priorForges = forges;
            emitters.Clear();
            // Only burning bloomeries emit, carrying their glow; forges must also have fuel above
            // zero, and they carry their oxygen.
            foreach (var visual in bloomeries)
                if (visual.Burning) emitters.Add((visual.Placement, true, 0, visual.Glow));
            foreach (var visual in forges)
                if (visual.Burning && visual.Fuel > 0) emitters.Add((visual.Placement, false, visual.Oxygen, 0));
        }
        long now = api.World.ElapsedMilliseconds;
        if (emitters.Count == 0 || now < next) return;
        next = now + 200;
        try
        {
            // With six emitters and cursor 0, one pass visits 0 to 3 and the next visits 4, 5, 0,
            // 1.
            for (int count = 0; count < Math.Min(emitters.Count, 4); count++)
            {
                var (placement, bloomery, oxygen, glow) = emitters[cursor++ % emitters.Count];
                var point = cabin.WorkplacePosition(placement.Cell);
                point.Y -= .5;
                // Skips emitters farther than 24 blocks from the player (24 squared is 576); a
                // skipped emitter still uses one of the four visits.
                if (player.Pos.XYZ.SquareDistanceTo(point) > 576) continue;
                // Rotation counts quarter turns added to the cabin yaw; slant is the horizontal
                // unit direction that pushes sparks outward.
                double direction = placement.Rotation * Math.PI / 2 + cabin.Pos.Yaw;
                var slant = new Vec3d(Math.Sin(direction), 0, -Math.Cos(direction));
                if (bloomery)
                {
                    bloomSmoke ??= Copy(typeof(BlockEntityBloomery), "smoke", api.World);
                    bloomSparks ??= Copy(typeof(BlockEntityBloomery), "smallMetalSparks", api.World);
                    // Smoke on four of five visits, since Next(5) yields 0 to 4.
                    if (api.World.Rand.Next(5) > 0)
                    {
                        bloomSmoke.MinPos.Set(point.X - .125, point.Y + 1.625, point.Z - .125);
                        bloomSmoke.AddPos.Set(.25, 0, .25);
                        api.World.SpawnParticles(bloomSmoke);
                    }
                    // Sparks need glow above 80 and a one-in-three roll; glow is also written into
                    // the vertex flags.
                    if (glow > 80 && api.World.Rand.Next(3) == 0)
                    {
                        bloomSparks.MinPos.Set(point.X + slant.X * .375 - .125, point.Y, point.Z + slant.Z * .375 - .125);
                        bloomSparks.AddPos.Set(.25, .125, .25);
                        bloomSparks.VertexFlags = glow;
                        bloomSparks.MinVelocity.Set((float)(slant.X - .5), -.3f, (float)(slant.Z - .5));
                        bloomSparks.AddVelocity.Set(1, .6f, 1);
                        api.World.SpawnParticles(bloomSparks);
                    }
                    continue;
                }
                // Coal sparks and gray smoke appear on about 13 percent of forge visits, whatever
                // the oxygen.
                if (api.World.Rand.NextDouble() < .13)
                {
                    coalSmoke ??= Copy(typeof(BlockEntityCoalPile), "smokeParticles", api.World);
                    coalSparks ??= Copy(typeof(BlockEntityCoalPile), "smallMetalSparks", api.World);
                    coalSparks.MinPos.Set(point.X - .25, point.Y + .875, point.Z - .25);
                    coalSparks.AddPos.Set(.5, .1, .5);
                    api.World.SpawnParticles(coalSparks);
                    coalSmoke.MinPos.Set(point.X - .25, point.Y + .775, point.Z - .25);
                    coalSmoke.AddPos.Set(.5, 0, .5);
                    coalSmoke.MinQuantity = .25f;
                    coalSmoke.AddQuantity = 0;
                    coalSmoke.OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -15);
                    int gray = 30 + api.World.Rand.Next(30);
                    coalSmoke.Color = ColorUtil.ToRgba(150, gray, gray, gray);
                    api.World.SpawnParticles(coalSmoke);
                }
                if (oxygen > .15f)
                {
                    forgeSmoke ??= Copy(typeof(BlockEntityForge), "smokeQuads", api.World);
                    forgeSparks ??= Copy(typeof(BlockEntityForge), "smallMetalSparks", api.World);
                    forgeSparks.MinPos.Set(point.X - .25, point.Y + .875, point.Z - .25);
                    forgeSparks.AddPos.Set(.5, .1, .5);
                    // Spark count grows with the cube of oxygen and is capped at 20: oxygen 0.3
                    // gives 6.75, and oxygen 0.5 gives 31.25, which is capped to 20.
                    forgeSparks.MinQuantity = Math.Min(20, oxygen * oxygen * oxygen * 250);
                    forgeSparks.AddQuantity = 0;
                    forgeSparks.MinVelocity.Set((float)slant.X * .5f, 1, (float)slant.Z * .5f);
                    forgeSparks.AddVelocity.Set((float)slant.X * .5f, 3, (float)slant.Z * .5f);
                    api.World.SpawnParticles(forgeSparks);
                    forgeSmoke.MinPos.Set(point.X - .25, point.Y + .875, point.Z - .25);
                    forgeSmoke.AddPos.Set(.5, 0, .5);
                    forgeSmoke.MinQuantity = Math.Min(4, oxygen);
                    forgeSmoke.AddQuantity = 0;
                    forgeSmoke.MinVelocity.Set(-.125f, .25f, -.125f);
                    forgeSmoke.AddVelocity.Set(.25f, .5f, .25f);
                    api.World.SpawnParticles(forgeSmoke);
                }
            }
        }
        catch (Exception exception)
        {
            // Clears the emitters and sets failed, so every later call returns at once.
            failed = true;
            emitters.Clear();
            api.Logger.Warning("[GondolaCableCar] Large metal-workplace particles disabled for cabin {0}: {1}", cabin.EntityId, exception);
        }
    }
}
