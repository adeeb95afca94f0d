using System;
using ArcanumLib.Particles;
using VsQuest.Services;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    // Small shared effects for staff abilities, built with the ArcanumLib particle builder.
    internal static class StaffFx
    {
        // Temporarily slow an agent (walkspeed stat), self-removing after a duration.
        // slowMult <= 0 means root (complete stop).
        public static void Slow(EntityAgent agent, string statKey, float slowMult, float durationSec)
        {
            // slowMult is the multiplier of walk speed: <=0 = complete stop, <1 = slow.
            // Values of 1 or more and non-positive durations do nothing.
            if (agent == null || slowMult >= 1f || durationSec <= 0f) return;
            // The stat is added as slowMult - 1, so 0.4 gives -0.6 (60% slower) and 0 gives -1 (a
            // full stop).
            agent.Stats.Set("walkspeed", statKey, slowMult - 1f, true);
            // Keyed per stat key and agent.
            QuestDeferred.Coalesce(
                $"{statKey}-{agent.EntityId}",
                () => agent?.Stats?.Remove("walkspeed", statKey),
                (int)(durationSec * 1000f));
        }

        // A compact puff of particles around a point (debuff etc.).
        public static void Puff(ICoreServerAPI sapi, Vec3d center, double spread, double height, int color, int count, float size, float gravity = 0f, float rise = 0.08f)
        {
            // Count is clamped to at least 1, so zero or negative counts still give a single
            // particle.
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(Math.Max(1, count), Math.Max(1, count))
                .Color(color)
                .Position(center.AddCopy(-spread, 0, -spread), center.AddCopy(spread, height, spread))
                .Velocity(new Vec3f(-0.05f, 0.02f, -0.05f), new Vec3f(0.05f, rise, 0.05f))
                .Life(0.7f)
                .Gravity(gravity)
                .Size(size, size * 0.5f)
                .Quad().Build());
        }
    }
}
