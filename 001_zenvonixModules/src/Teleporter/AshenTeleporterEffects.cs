/*
 * Spawns server-side particles and plays sounds around a teleporter's center for four stages:
 * start, repeated charge ticks, departure and arrival. Each public method returns at once when the
 * server API is null, plays one sound from a named set (the charge tick plays none), and then
 * layers several private spawners. Most spawners loop count times and build a one-particle
 * property set through P on each pass, so every particle gets its own random angle, position and
 * velocity. SpawnBurst and SpawnPillar2 instead make a single multi-particle call over a box. All
 * randomness comes from the world's shared Rand.
 */
using ArcanumLib.Particles;
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace zenvonix.Modules.Teleporter;

/// <summary>
/// Particle + sound cues for the Ashen Teleporter lifecycle: charge (start) → charging ticks →
/// breakthrough/break → arrival.
/// </summary>
public static class AshenTeleporterEffects
{
    /// <summary>
    /// Builds the sound path from a set name and an event, so a set "x" with event "charge"
    /// resolves to zenvonix:sounds/teleporter/x-charge; each set needs all three events charge,
    /// depart and arrive.
    /// </summary>
    private static AssetLocation Sound(string set, string ev) => new("zenvonix", $"sounds/teleporter/{set}-{ev}");

    // ember palette driven from shared mecha colors
    private static int Ember => ParticleUtils.Colors.MechaOrange;
    private static int EmberBright => ParticleUtils.Colors.MechaSpark;
    private static int CoreHot => ParticleUtils.Colors.MechaCore;
    private static int Ash => ParticleUtils.Colors.AncientDust;
    private static int Steam => ParticleUtils.Colors.Smoke;
    private static int Rift => ParticleUtils.Colors.Arcane;
    private static int RiftBright => ParticleUtils.Colors.ArcaneBright;

    public static void PlayStartEffects(ICoreServerAPI? sapi, Vec3d center, string soundSet)
    {
        if (sapi == null) return;
        // Uses the charge sound with no player passed, randomized pitch, a range of 32 and a
        // volume of 0.7; depart and arrive use a range of 40.
        sapi.World.PlaySoundAt(Sound(soundSet, "charge"), center.X, center.Y, center.Z, null, true, 32f, 0.7f);
        SpawnBurst(sapi, center, 0.5, CoreHot, 10, 0.35f, 0.2f);
        SpawnSteamVent(sapi, center, 1.6f, 10);
        SpawnOrbit(sapi, center, 2.4f, 0.6f, Ember, 14, 0.45f, 0.9f);
        SpawnAshFall(sapi, center, 2.0f, 6);
    }

    public static void PlayChargeTick(ICoreServerAPI? sapi, Vec3d center, int tick)
    {
        if (sapi == null) return;
        // tick 1..7; intensity scales
        var t = Math.Min(1f, tick / 7f);
        var radius = 2.4f - t * 1.4f;
        var burstCount = 10 + tick * 2;
        // Even ticks use Ember and odd ticks use EmberBright, so the orbit colour flickers from
        // tick to tick while its speed and inward pull grow with t.
        SpawnOrbit(sapi, center, radius, 0.4f + t * 1.2f, (tick % 2 == 0) ? Ember : EmberBright, burstCount, 0.5f + t * 0.5f, 0.7f + t * 0.9f);
        // Streaks start 0.8 outside the current orbit radius, so they stay outside the ring as it
        // shrinks.
        SpawnInwardStreaks(sapi, center, radius + 0.8f, 4 + tick, t);
        SpawnAshFall(sapi, center, 2.2f, 4 + tick / 2);
        if (tick % 2 == 0) SpawnSteamVent(sapi, center, 1.8f, 4 + tick / 2);
        // From tick 5 onward, a small Rift-coloured burst is added at the core.
        if (tick >= 5) SpawnBurst(sapi, center, 0.7, Rift, 6, 0.3f, 0.15f);
    }

    public static void PlayBreakEffects(ICoreServerAPI? sapi, Vec3d center, string soundSet)
    {
        if (sapi == null) return;
        sapi.World.PlaySoundAt(Sound(soundSet, "depart"), center.X, center.Y, center.Z, null, true, 40f, 0.8f);
        // This burst is raised 0.6 above the center and uses a fast speed (0.9) with a small size,
        // so it reads as a flash above the pad.
        SpawnBurst(sapi, center.AddCopy(0, 0.6, 0), 0.4, ParticleUtils.Colors.Holy, 26, 0.9f, 0.1f);
        SpawnPillar2(sapi, center, 3.8f, 0.5f, Ember, 30);
        SpawnShockwaveEmbers(sapi, center, 2.6f, 26);
        SpawnSteamVent(sapi, center, 2.2f, 14);
        SpawnOrbit(sapi, center, 1.2f, 1.6f, RiftBright, 10, 1.2f, 1.6f);
        SpawnAshFall(sapi, center, 2.4f, 18);
    }

    public static void PlayArrivalEffects(ICoreServerAPI? sapi, Vec3d center, string soundSet)
    {
        if (sapi == null) return;
        sapi.World.PlaySoundAt(Sound(soundSet, "arrive"), center.X, center.Y, center.Z, null, true, 40f, 0.75f);
        SpawnInwardStreaks(sapi, center, 2.0f, 22, 0.8f);
        SpawnPillar2(sapi, center, 2.6f, 0.45f, EmberBright, 18);
        SpawnSteamVent(sapi, center, 1.4f, 8);
        SpawnAshFall(sapi, center, 2.2f, 14);
        SpawnLingeringMotes(sapi, center, 1.6f, 12);
    }

    // ===================== particle constructors =====================

    private static SimpleParticleProperties P(int color, Vec3d min, Vec3d max, Vec3f minVel, Vec3f maxVel, float life, float gravity, float minSize, float maxSize, bool glow = false, bool fadeOut = true)
    {
        // Both quantity arguments are 1, so each SpawnParticles call with this result emits
        // exactly one particle. Callers vary the placement by calling P again for each particle.
        var p = new SimpleParticleProperties(1f, 1f, color, min, max, minVel, maxVel, life, gravity, minSize, maxSize, EnumParticleModel.Quad)
        {
            SelfPropelled = true,
            ShouldDieInLiquid = false,
            WithTerrainCollision = false
        };
        // Opacity evolves quadratically, so the particle fades as its life runs out.
        if (fadeOut) p.OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.QUADRATIC, 1f);
        // Setting LightEmission to -1 is how this code marks a particle as glowing.
        if (glow) p.LightEmission = -1;
        return p;
    }

    private static void SpawnOrbit(ICoreServerAPI sapi, Vec3d center, float radius, float ySpread, int color, int count, float tangentialSpeed, float inwardPull)
    {
        var rand = sapi.World.Rand;
        for (var i = 0; i < count; i++)
        {
            var a = rand.NextDouble() * Math.PI * 2;
            // The radius is jittered to between 85% and 115% of the given value, which makes a
            // ring with some thickness rather than a thin circle.
            var r = radius * (0.85 + rand.NextDouble() * 0.3);
            var pos = new Vec3d(center.X + Math.Cos(a) * r, center.Y + (rand.NextDouble() - 0.5) * ySpread * 2, center.Z + Math.Sin(a) * r);
            // tangential direction + slight inward pull (radial velocity toward center)
            var tx = (float)(-Math.Sin(a));
            var tz = (float)(Math.Cos(a));
            var rx = (float)(-Math.Cos(a));
            var rz = (float)(-Math.Sin(a));
            // The vertical speed falls between −0.045 and 0.105, so the spread is biased upward.
            // Gravity is 0 in the P call below, so only this drift moves the particle vertically.
            var vel = new Vec3f(tx * tangentialSpeed + rx * inwardPull, (float)(rand.NextDouble() - 0.3) * 0.15f, tz * tangentialSpeed + rz * inwardPull);
            sapi.World.SpawnParticles(P(color, pos, pos.AddCopy(0.06, 0.06, 0.06), vel, vel + new Vec3f(0.02f, 0.04f, 0.02f), 1.1f + (float)rand.NextDouble() * 0.5f, 0f, 0.16f, 0.26f, glow: true, fadeOut: true));
        }
    }

    private static void SpawnInwardStreaks(ICoreServerAPI sapi, Vec3d center, float radius, int count, float intensity)
    {
        var rand = sapi.World.Rand;
        for (var i = 0; i < count; i++)
        {
            var a = rand.NextDouble() * Math.PI * 2;
            // The start height runs from 0.56 below the center to 1.04 above it.
            var y = center.Y + (rand.NextDouble() - 0.35) * 1.6;
            var pos = new Vec3d(center.X + Math.Cos(a) * radius, y, center.Z + Math.Sin(a) * radius);
            var speed = 0.9f + (float)rand.NextDouble() * 0.8f + intensity * 0.6f;
            // The horizontal velocity points straight at the center. The vertical component is 0.4
            // times the gap to center.Y+0.6, so streaks converge on a point slightly above the
            // center.
            var vel = new Vec3f((float)(-Math.Cos(a)) * speed, (float)(center.Y + 0.6 - y) * 0.4f, (float)(-Math.Sin(a)) * speed);
            sapi.World.SpawnParticles(P(EmberBright, pos, pos.AddCopy(0.04, 0.04, 0.04), vel, vel + new Vec3f(0.03f, 0.03f, 0.03f), 0.5f + (float)rand.NextDouble() * 0.3f, 0f, 0.1f, 0.16f, glow: true));
        }
    }

    private static void SpawnSteamVent(ICoreServerAPI sapi, Vec3d center, float radius, int count)
    {
        var rand = sapi.World.Rand;
        for (var i = 0; i < count; i++)
        {
            var a = rand.NextDouble() * Math.PI * 2;
            // Spawn distance runs from 60% to 110% of the radius, and the velocity below pushes
            // particles outward along the same angle while rising at 0.25 to 0.5.
            var r = radius * (0.6 + rand.NextDouble() * 0.5);
            var pos = new Vec3d(center.X + Math.Cos(a) * r, center.Y - 0.4 + rand.NextDouble() * 0.5, center.Z + Math.Sin(a) * r);
            var vel = new Vec3f((float)Math.Cos(a) * 0.12f, 0.25f + (float)rand.NextDouble() * 0.25f, (float)Math.Sin(a) * 0.12f);
            // Steam particles are non-glowing and last 1.6 to 2.4 seconds. They use a small
            // negative gravity value and a larger size range of 0.5 to 1.0.
            var p = P(Steam, pos.AddCopy(-0.15, 0, -0.15), pos.AddCopy(0.15, 0.25, 0.15), vel, vel + new Vec3f(0.05f, 0.1f, 0.05f), 1.6f + (float)rand.NextDouble() * 0.8f, -0.04f, 0.5f, 1.0f, glow: false);
            // SizeEvolve uses a sinus curve, so the puff's size changes over its life instead of
            // staying fixed.
            p.SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.SINUS, 0.6f);
            sapi.World.SpawnParticles(p);
        }
    }

    private static void SpawnAshFall(ICoreServerAPI sapi, Vec3d center, float radius, int count)
    {
        var rand = sapi.World.Rand;
        for (var i = 0; i < count; i++)
        {
            // Ash starts in a square of side 2×radius, 1.2 to 2.8 above the center, and only moves
            // downward at 0.05 to 0.12.
            var pos = new Vec3d(center.X + (rand.NextDouble() - 0.5) * radius * 2, center.Y + 1.2 + rand.NextDouble() * 1.6, center.Z + (rand.NextDouble() - 0.5) * radius * 2);
            var p = P(Ash, pos, pos.AddCopy(0.1, 0.1, 0.1), new Vec3f(-0.02f, -0.12f, -0.02f), new Vec3f(0.02f, -0.05f, 0.02f), 2.4f + (float)rand.NextDouble() * 1.2f, 0f, 0.08f, 0.16f, glow: false);
            sapi.World.SpawnParticles(p);
        }
    }

    private static void SpawnBurst(ICoreServerAPI sapi, Vec3d center, double spread, int color, int count, float speed, float size)
    {
        // One call spawns between count and count+6 particles in a box that is half as tall as it
        // is wide. For example, count 10 with spread 0.5 gives 10 to 16 particles in a 1.0×0.5×1.0
        // box.
        sapi.World.SpawnParticles(new SimpleParticleProperties(
            count, count + 6, color,
            center.AddCopy(-spread, -spread * 0.5, -spread), center.AddCopy(spread, spread * 0.5, spread),
            new Vec3f(-speed, -speed * 0.5f, -speed), new Vec3f(speed, speed, speed),
            0.45f, 0, size, size * 0.5f, EnumParticleModel.Quad)
        {
            SelfPropelled = true,
            WithTerrainCollision = false,
            LightEmission = -1,
            OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.QUADRATIC, 1f)
        });
    }

    private static void SpawnPillar2(ICoreServerAPI sapi, Vec3d basePos, float height, float width, int color, int count)
    {
        // The spawn box covers only the lowest quarter of height; for example, 3.8 spawns up to
        // 0.95 above the base. The upward velocity of 0.6 to 1.4 carries the particles the rest of
        // the way.
        var p = new SimpleParticleProperties(
            count, count + 8, color,
            basePos.AddCopy(-width * 0.5, 0, -width * 0.5), basePos.AddCopy(width * 0.5, height * 0.25, width * 0.5),
            new Vec3f(-0.06f, 0.6f, -0.06f), new Vec3f(0.06f, 1.4f, 0.06f),
            1.1f, -0.02f, 0.2f, 0.36f, EnumParticleModel.Quad)
        {
            SelfPropelled = true,
            WithTerrainCollision = false,
            LightEmission = -1,
            OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.QUADRATIC, 1f)
        };
        sapi.World.SpawnParticles(p);
    }

    private static void SpawnShockwaveEmbers(ICoreServerAPI sapi, Vec3d center, float radius, int count)
    {
        var rand = sapi.World.Rand;
        for (var i = 0; i < count; i++)
        {
            // The angles are evenly spaced rather than random, so a count of 26 places embers
            // about 13.8° apart in a full ring. The positive gravity of 0.35 makes them arc back
            // down.
            var a = (Math.PI * 2 / count) * i;
            var speed = 0.9f + (float)rand.NextDouble() * 0.7f;
            var vel = new Vec3f((float)Math.Cos(a) * speed, 0.15f + (float)rand.NextDouble() * 0.25f, (float)Math.Sin(a) * speed);
            sapi.World.SpawnParticles(P(EmberBright, center.AddCopy(-0.15, 0, -0.15), center.AddCopy(0.15, 0.35, 0.15), vel, vel + new Vec3f(0.05f, 0.1f, 0.05f), 0.9f + (float)rand.NextDouble() * 0.4f, 0.35f, 0.14f, 0.24f, glow: true));
        }
    }

    private static void SpawnLingeringMotes(ICoreServerAPI sapi, Vec3d center, float radius, int count)
    {
        var rand = sapi.World.Rand;
        for (var i = 0; i < count; i++)
        {
            var pos = new Vec3d(center.X + (rand.NextDouble() - 0.5) * radius * 2, center.Y + rand.NextDouble() * 1.4, center.Z + (rand.NextDouble() - 0.5) * radius * 2);
            // Motes live 3.5 to 5 seconds, the longest of any particle here, and drift slowly
            // upward so they stay after the arrival flash.
            var p = P(Ember, pos, pos.AddCopy(0.1, 0.1, 0.1), new Vec3f(-0.03f, 0.04f, -0.03f), new Vec3f(0.03f, 0.1f, 0.03f), 3.5f + (float)rand.NextDouble() * 1.5f, -0.01f, 0.1f, 0.2f, glow: true);
            sapi.World.SpawnParticles(p);
        }
    }
}
