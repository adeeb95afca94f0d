/*
 * Casts a sand funnel that moves forward along the caster's flat facing and ends in a damaging
 * burst. Apply reads tuning values, fixes a start point and a lifetime, then registers a 100 ms
 * server tick listener. That listener keeps the moving position, the time of the last damage and
 * its own id. Each tick it moves the funnel unless a solid block is ahead, draws spiral puffs, and
 * pulls, lifts and slows nearby living non-NPC agents. When the lifetime ends or the caster dies,
 * the listener unregisters itself, and Burst runs only if the caster is still alive.
 */
using System;
using ArcanumLib.Common;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Constants;

namespace VsQuest
{
    public class SandTornadoEffect : ActiveAbilityEffectBase
    {
        public override string Type => "SandTornado";

        public override void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            if (!(ctx?.Source is EntityPlayer player)) return;
            var sapi = ctx.Sapi; if (sapi == null) return;

            float range = GetParam(ctx, effect, "maxRange", 8f);
            // Speed is floored at 0.5, so the lifetime computed below never divides by zero or by
            // a tiny speed.
            float travelSpeed = Math.Max(0.5f, GetParam(ctx, effect, "travelSpeed", 3f));
            float radius = GetParam(ctx, effect, "radius", 3.5f);
            float damage = GetParam(ctx, effect, "damage", 2f);
            float burstMult = GetParam(ctx, effect, "burstMult", 3f);
            float pull = GetParam(ctx, effect, "pullStrength", 0.05f);
            float lift = GetParam(ctx, effect, "liftStrength", 0.07f);
            float slowMult = GetParam(ctx, effect, "slowMult", 0.7f);
            float burstKnockback = GetParam(ctx, effect, "burstKnockback", 0.9f);
            float pi = GetParam(ctx, effect, "particleIntensity", 1f);

            // A color set on the context takes precedence over the effect's particleColor
            // argument.
            int color = ParseColor(ctx.ParticleColor ?? effect?.GetArg<string>("particleColor", ""));
            if (color == -1) color = Colors.DefaultSandAnchor;

            var viewV = player.Pos.GetViewVector();
            // The vertical part of the view is dropped so the funnel travels flat; looking
            // straight up or down leaves almost nothing, so +Z is used instead.
            Vec3d dir = new Vec3d(viewV.X, 0, viewV.Z);
            if (dir.Length() < 0.01) dir = new Vec3d(0, 0, 1);
            dir.Normalize();
            Vec3d pos = player.Pos.XYZ.AddCopy(dir.X * 2.5, 0.1, dir.Z * 2.5);

            // With the defaults, 8 / 3 s gives 2666 ms after truncation.
            long durationMs = (long)(range / travelSpeed * 1000f);
            long startMs = sapi.World.ElapsedMilliseconds;
            long lastDamageMs = startMs;

            string sound = effect?.GetArg<string>("sound", "");
            string hitSound = effect?.GetArg<string>("hitSound", "");
            if (!string.IsNullOrWhiteSpace(sound)) sapi.World.PlaySoundAt(new AssetLocation(sound), pos.X, pos.Y, pos.Z, null, 1.2f, 48f, 0.35f);

            // tickId is assigned before the callback first runs, so the closure can unregister its
            // own listener.
            long tickId = 0;
            tickId = sapi.Event.RegisterGameTickListener((dt) =>
            {
                long now = sapi.World.ElapsedMilliseconds;
                long elapsed = now - startMs;
                bool done = elapsed >= durationMs || !player.Alive;

                if (done)
                {
                    sapi.Event.UnregisterGameTickListener(tickId);
                    // With the defaults, the burst deals 2 × 3 = 6.
                    if (player.Alive) Burst(sapi, player, pos, radius, damage * burstMult, burstKnockback, color, pi, hitSound);
                    return;
                }

                // dt is in seconds here; at 3 blocks/s and a 100 ms tick the funnel
                // moves 0.3 blocks per tick.
                double step = travelSpeed * dt;
                double nx = pos.X + dir.X * step, nz = pos.Z + dir.Z * step;
                // This probes the cell at the next XZ, half a block above the base. A block with
                // any collision box holds the funnel in place for this tick, but its lifetime
                // keeps running.
                var block = sapi.World.BlockAccessor.GetBlock(new BlockPos((int)nx, (int)(pos.Y + 0.5), (int)nz, player.Pos.Dimension));
                bool blocked = block != null && block.BlockId != 0 && block.CollisionBoxes != null && block.CollisionBoxes.Length > 0;
                if (!blocked) { pos.X = nx; pos.Z = nz; }

                // Four rings, each 0.9 higher and 0.45 wider; ring 3 sits at height 2.7 with
                // radius 1.75. The angle advances 0.012 rad per elapsed ms, offset 1.7 per ring.
                for (int i = 0; i < 4; i++)
                {
                    double y = i * 0.9;
                    double r = 0.4 + i * 0.45;
                    double a = elapsed * 0.012 + i * 1.7;
                    var v = pos.AddCopy(Math.Cos(a) * r, y, Math.Sin(a) * r);
                    StaffFx.Puff(sapi, v, 0.25, 0.3, color, Math.Max(1, (int)(3f * pi)), 0.4f, 0f, 0.05f);
                }

                // Damage uses its own 500 ms clock, which is roughly every fifth 100 ms tick;
                // pull, lift and slow still apply every tick.
                bool hitTick = now - lastDamageMs >= 500;
                if (hitTick) lastDamageMs = now;

                foreach (var ent in sapi.World.GetEntitiesAround(pos, radius, radius, null))
                {
                    if (ReferenceEquals(ent, player)) continue;
                    if (!(ent is EntityAgent ea) || !ea.Alive || IsNpc(ea)) continue;
                    var toC = pos - ea.Pos.XYZ;
                    toC.Y = 0;
                    double dist = toC.Length();
                    // Within 0.4 of the axis there is no pull, which avoids normalizing a
                    // near-zero vector.
                    if (dist > 0.4)
                    {
                        toC.Normalize();
                        ea.Pos.Motion.Add(toC.X * pull, 0, toC.Z * pull);
                    }
                    // Lift stops once a target is 3.5 or more above the funnel base, capping how
                    // high it rises.
                    if (ea.Pos.Y - pos.Y < 3.5) ea.Pos.Motion.Add(0, lift, 0);
                    StaffFx.Slow(ea, "vsquest:sandtornadoslow", slowMult, 1f);
                    if (hitTick)
                    {
                        AbilityDamage.Hit(ea, DamageHelper.CreatePlayer(player, EnumDamageType.BluntAttack, true), damage);
                        ParticleUtils.SpawnImpact(sapi, ea, color, RuneParticles.Count(6 , pi), 0.25f);
                    }
                }
            }, 100);
        }

        /// <summary>
        /// Hits every living non-NPC agent except the caster within radius+0.5 horizontally and
        /// radius+2 vertically, then pushes them outward with a fixed 0.15 upward kick.
        /// </summary>
        private void Burst(ICoreServerAPI sapi, EntityPlayer player, Vec3d center, float radius, float damage, float knockback, int color, float pi, string hitSound)
        {
            ParticleUtils.SpawnShockwave(sapi, center.AddCopy(0, 0.2, 0), radius, color, RuneParticles.Count(32, pi), 0.45f);
            if (!string.IsNullOrWhiteSpace(hitSound)) sapi.World.PlaySoundAt(new AssetLocation(hitSound), center.X, center.Y, center.Z, null, 1f, 48f, 0.35f);
            foreach (var ent in sapi.World.GetEntitiesAround(center, radius + 0.5f, radius + 2f, null))
            {
                if (ReferenceEquals(ent, player)) continue;
                if (!(ent is EntityAgent ea) || !ea.Alive || IsNpc(ea)) continue;
                AbilityDamage.Hit(ea, DamageHelper.CreatePlayer(player, EnumDamageType.BluntAttack, true), damage);
                Vec3d away = ea.Pos.XYZ - center;
                away.Y = 0;
                // A target exactly at the center is pushed along +X, because a zero vector cannot
                // be normalized.
                if (away.Length() < 0.05) away = new Vec3d(1, 0, 0);
                away.Normalize();
                ea.Pos.Motion.Add(away.X * knockback, 0.15, away.Z * knockback);
            }
        }
    }
}
