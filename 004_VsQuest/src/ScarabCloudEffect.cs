/*
 * Summons a few scarabs, each a point that moves on its own timer and hurts nearby creatures for a
 * set time. Apply reads the tunable arguments, plays the cast sound and places the scarabs in an
 * arc in front of the caster's view. Launch gives each scarab its own position vector and a 50 ms
 * tick listener. Each tick moves the scarab toward the nearest living agent or around the caster,
 * and every half second damages and slows agents near it. The listener removes itself when the
 * lifetime ends or the caster dies.
 */
using System;
using ArcanumLib.Common;
using ArcanumLib.Particles;
using ArcanumLib.Sounds;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Scarab Clutch: launches a few friendly mini-scarabs around the caster. Each one seeks the nearest living non-NPC creature
    /// within its hunt range and gnaws it with periodic damage while slowing it; without prey it circles the caster.
    /// The number of scarabs comes from {swarmCount}.
    /// </summary>
    public class ScarabCloudEffect : ActiveAbilityEffectBase
    {
        public override string Type => "ScarabCloud";

        public override void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            if (ctx?.Source is not EntityPlayer player) return;
            var sapi = ctx.Sapi;
            if (sapi == null) return;

            // The count is rounded, then held between 1 and 5: 2.6 becomes 3, 0 becomes 1 and 9
            // becomes 5.
            int swarmCount = Math.Clamp((int)Math.Round(GetParam<float>(ctx, effect, "swarmCount", 1f)), 1, 5);
            float damage = GetParam<float>(ctx, effect, "damage", 1.5f);
            float cloudRadius = GetParam<float>(ctx, effect, "cloudRadius", 2.2f);
            float chaseSpeed = GetParam<float>(ctx, effect, "chaseSpeed", 4f);
            float huntRange = GetParam<float>(ctx, effect, "huntRange", 14f);
            float lifetimeSec = GetParam<float>(ctx, effect, "lifetimeSec", 7f);
            float slowMult = GetParam<float>(ctx, effect, "slowMult", 0.75f);
            float pi = GetParam<float>(ctx, effect, "particleIntensity", 1f);
            int color = ParseColor(ctx.ParticleColor ?? effect?.GetArg<string>("particleColor", ""));
            // A ParseColor result of -1 is replaced by the default sand color.
            if (color == -1) color = Constants.Colors.DefaultSandAnchor;
            string castSound = effect?.GetArg<string>("sound", "");
            string hitSound = effect?.GetArg<string>("hitSound", "");
            if (!string.IsNullOrWhiteSpace(castSound)) BossEffectPlayer.PlaySound(sapi, player, castSound, 48f, 0.35f);

            var look = player.Pos.GetViewVector();
            // This is the caster's facing angle in the horizontal XZ plane.
            double baseYaw = Math.Atan2(look.Z, look.X);
            for (int i = 0; i < swarmCount; i++)
            {
                // Scarabs are spaced 0.9 radians apart and centered on the view direction. For 3
                // scarabs the offsets are -0.9, 0 and +0.9; a single scarab sits straight ahead.
                double yaw = baseYaw + (i - (swarmCount - 1) / 2.0) * 0.9;
                // Each scarab gets its own Vec3d, 2.5 blocks out and 0.6 up, which its tick
                // closure then moves in place.
                var pos = player.Pos.XYZ.AddCopy(Math.Cos(yaw) * 2.5, 0.6, Math.Sin(yaw) * 2.5);
                Launch(sapi, player, pos, damage, cloudRadius, chaseSpeed, huntRange, lifetimeSec, slowMult, pi, color, hitSound, i);
            }
        }

        private void Launch(ICoreServerAPI sapi, EntityPlayer player, Vec3d pos, float damage, float cloudRadius, float chaseSpeed,
            float huntRange, float lifetimeSec, float slowMult, float pi, int color, string hitSound, int index)
        {
            // These locals are captured by the closure, so they act as the scarab's state from one
            // tick to the next.
            long startMs = sapi.World.ElapsedMilliseconds;
            long lifetimeMs = (long)(lifetimeSec * 1000f);
            long lastGnawMs = startMs;
            long tickId = 0;
            // The closure reads tickId only when it runs, after this assignment, so it unregisters
            // the right listener.
            tickId = sapi.Event.RegisterGameTickListener(dt =>
            {
                long now = sapi.World.ElapsedMilliseconds;
                long age = now - startMs;
                if (age >= lifetimeMs || !player.Alive)
                {
                    sapi.Event.UnregisterGameTickListener(tickId);
                    StaffFx.Puff(sapi, pos, cloudRadius * 0.6, 1.0, color, (int)(14 * pi), 0.4f, 0.1f, 0.1f);
                    return;
                }

                // hunt the nearest living non-NPC creature within range of the scarab
                EntityAgent target = null;
                // Starting best at huntRange means only agents strictly closer than huntRange can
                // become the target.
                double best = huntRange;
                foreach (var e in sapi.World.GetEntitiesAround(pos, huntRange, huntRange))
                {
                    if (e == player) continue;
                    if (e is not EntityAgent agent || !agent.Alive || IsNpc(agent)) continue;
                    double d = agent.Pos.DistanceTo(pos);
                    if (d < best) { best = d; target = agent; }
                }
                Vec3d goal;
                double spd = chaseSpeed;
                if (target != null)
                {
                    // The scarab aims 0.9 blocks above the target's feet.
                    goal = target.Pos.XYZ.AddCopy(0, 0.9, 0);
                }
                else
                {
                    // orbit the player while waiting for prey
                    double ang = age * 0.003 + index * 2.1;
                    // The angle grows by 0.003 rad per ms, about 3 rad/s. The index times 2.1
                    // keeps the scarabs apart on the circle.
                    goal = player.Pos.XYZ.AddCopy(Math.Cos(ang) * 2.5, 1.0, Math.Sin(ang) * 2.5);
                    spd = chaseSpeed * 1.5;
                }

                var dir = goal - pos;
                double dist = dir.Length();
                // Within 0.3 blocks of the goal the scarab stays still.
                if (dist > 0.3)
                {
                    dir.Normalize();
                    // dt is in seconds here, so speed is in blocks per second; clamping to dist
                    // prevents overshoot.
                    double step = Math.Min(spd * dt, dist);
                    // For example, with spd 4 and dt 0.05 the scarab moves 0.2 blocks this tick.
                    pos.Add(dir.X * step, dir.Y * step, dir.Z * step);
                }
                // At least 2 particles are spawned, even when the intensity rounds lower.
                StaffFx.Puff(sapi, pos, cloudRadius * 0.45, 0.8, color, Math.Max(2, (int)(5 * pi)), 0.28f, 0f, 0.04f);

                // gnaw ~every 0.5s
                if (now - lastGnawMs < 500) return;
                // lastGnawMs starts at startMs, so the first gnaw comes about 500 ms after launch.
                lastGnawMs = now;
                foreach (var e in sapi.World.GetEntitiesAround(pos, cloudRadius, cloudRadius))
                {
                    if (e == player) continue;
                    if (e is not EntityAgent agent || !agent.Alive || IsNpc(agent)) continue;
                    // Every agent inside cloudRadius is hit on each gnaw, so scarabs that overlap
                    // add their damage together.
                    AbilityDamage.Hit(agent, DamageHelper.CreatePlayer(player, EnumDamageType.PiercingAttack, true), damage);
                    StaffFx.Slow(agent, "vsquest:scarabcloudslow", slowMult, 1f);
                    ParticleUtils.SpawnImpact(sapi, agent, color, (int)(3 * pi), 0.2f);
                    if (!string.IsNullOrWhiteSpace(hitSound)) sapi.World.PlaySoundAt(new AssetLocation(hitSound), agent.Pos.X, agent.Pos.Y, agent.Pos.Z, null, 0.4f, 24f, 0.15f);
                }
            }, 50);
        }
    }
}
