using System;
using ArcanumLib;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Runes particle budgets at full potency (PI = 1.0), shared by event and field emitters.
    /// </summary>
    internal static class RuneParticles
    {
        /// <summary>One-shot effect at the caster (e.g. mana drained on cast).</summary>
        public const int Burst = 20;
        /// <summary>One-shot effect at a blast (e.g. a fireball impact).</summary>
        public const int Blast = 32;
        /// <summary>Per-victim effect when a projectile connects.</summary>
        public const int Hit = 6;
        /// <summary>Steady stream that travels with a projectile.</summary>
        public const int Trail = 6;
        /// <summary>Per-second density of a continuously sustained field (shadow cloud, channel ring...).</summary>
        public const int FieldPerSecond = 32;

        /// <summary>
        /// Particle count for a budget value, scaled by PI and an optional share factor.
        /// Always at least 1 so a positive budget never silently turns into no effect.
        /// </summary>
        public static int Count(int budget, float pi, float share = 1f)
            => Math.Max(1, (int)(budget * share * pi));

        /// <summary>
        /// Particle count for a sustained field over one tick period, scaled by PI.
        /// </summary>
        public static int Field(int tickMs, float pi)
            => Math.Max(2, (int)(FieldPerSecond * pi * tickMs / 1000f));

        /// <summary>
        /// Shadow cloud with <paramref name="count"/> particles. Callers scale the count;
        /// this only splits it between the main cloud and a smaller accent.
        /// </summary>
        public static void Shadow(ICoreServerAPI sapi, Vec3d center, float radius, int count, int color = 0)
        {
            // A null API or a count of zero or less spawns nothing.
            if (sapi == null || count <= 0) return;
            // A colour of 0 means the default palette; a custom colour is darkened to half for the
            // main cloud and a quarter for the rim.
            int col = color == 0 ? ParticleUtils.Colors.Shadow : ColorUtil.ColorMultiply3(color, 0.5f);
            int rim = color == 0 ? ParticleUtils.Colors.Void : ColorUtil.ColorMultiply3(color, 0.25f);

            // A third of the count goes to the accent, at least 1. With count 1 that leaves 0 to 4
            // particles for the main cloud.
            int dark = Math.Max(1, count / 3);
            var mainShadow = new ParticleEffectBuilder()
                .Count(count - dark, count - dark + 4)
                .Color(col)
                .Position(center.AddCopy(-radius * 0.6, -0.2, -radius * 0.6),
                          center.AddCopy(radius * 0.6, radius * 0.5, radius * 0.6))
                .Velocity(new Vec3f(-0.4f, -0.1f, -0.4f), new Vec3f(0.4f, 0.3f, 0.4f))
                .Life(1.5f).Gravity(-0.02f).Size(0.6f, 0.4f).Quad().Build();
            sapi.World.SpawnParticles(mainShadow);

            var darkAccent = new ParticleEffectBuilder()
                .Count(dark, dark + 2)
                .Color(rim)
                .Position(center.AddCopy(-0.3, 0, -0.3), center.AddCopy(0.3, 0.5, 0.3))
                .Velocity(new Vec3f(-0.1f, 0.1f, -0.1f), new Vec3f(0.1f, 0.5f, 0.1f))
                .Life(0.8f).Gravity(0f).Size(0.3f, 0.2f).Quad().Build();
            sapi.World.SpawnParticles(darkAccent);
        }

        /// <summary>Explosion-style burst in a single color.</summary>
        public static void Explosion(ICoreServerAPI sapi, Vec3d center, float radius, int color, int count)
        {
            // A null API or a count of zero or less spawns nothing.
            if (sapi == null || count <= 0) return;
            // Spawns count to count + 4 particles and uses the same spread and motion as the main
            // shadow cloud, but in a single colour with no accent.
            var builder = new ParticleEffectBuilder()
                .Count(count, count + 4)
                .Color(color)
                .Position(center.AddCopy(-radius * 0.6, -0.2, -radius * 0.6),
                          center.AddCopy(radius * 0.6, radius * 0.5, radius * 0.6))
                .Velocity(new Vec3f(-0.4f, -0.1f, -0.4f), new Vec3f(0.4f, 0.3f, 0.4f))
                .Life(1.5f).Gravity(-0.02f).Size(0.6f, 0.4f).Quad();
            sapi.World.SpawnParticles(builder.Build());
        }
    }
}
