/*
 * Grabs living non-NPC agents in a horizontal cone in front of the casting player, optionally
 * keeping only the nearest few, and plays cast effects. It then registers a game tick listener
 * that waits out the windup and keeps the victims slowed. On an interval it damages them and can
 * heal the caster. The listener unregisters itself and removes the slow from every grabbed target
 * when the grab time runs out, the caster dies or no target is left alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Common;
using ArcanumLib.Network;
using ArcanumLib.Particles;
using VsQuest;
using VsQuest.Combat;
using VsQuest.Network;
using VsQuest.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class GrabEffect : ActiveAbilityEffectBase
    {
        public override string Type => "Grab";

        public override void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            if (!(ctx?.Source is EntityPlayer player)) return;
            var sapi = ctx.Sapi;
            if (sapi == null) return;

            // Windup and grab times are read as floats and truncated to whole milliseconds.
            var windupMs = (int)GetParam<float>(ctx, effect, "windupMs", 150f);
            var grabMs = (int)GetParam<float>(ctx, effect, "grabMs", 2500f);

            var victimWalkSpeedMult = GetParam<float>(ctx, effect, "victimWalkSpeedMult", 0.08f);

            // Hits 2x per second (500ms interval)
            var damage = GetParam<float>(ctx, effect, "damage", 2f);
            // The listener interval is damageIntervalMs / 5 clamped to 25..100 ms: 500 gives 100
            // and 200 gives 40, so the slow and aura refresh several times per hit.
            var damageIntervalMs = (int)GetParam<float>(ctx, effect, "damageIntervalMs", 500f);
            // Listener backbone ticks more frequently for smooth walk-speed upkeep
            var listenerIntervalMs = Math.Clamp(damageIntervalMs / 5, 25, 100);

            // Range 6 default
            var maxRange = GetParam<float>(ctx, effect, "maxRange", 6f);
            var healCasterPct = GetParam<float>(ctx, effect, "healCasterPct", 0f);
            var pi = GetParam<float>(ctx, effect, "particleIntensity", 1f);

            // Wide cone check (dot product with player view direction)
            var coneDot = Math.Clamp(GetParam<float>(ctx, effect, "coneDot", 0.3f), 0f, 0.95f);
            // coneDot, clamped to 0..0.95 above, at its default 0.3 accepts targets within about
            // 72.5 degrees of the view on either side. A maxTargets of 0 or below means no limit.
            var maxTargets = Math.Max(0, (int)GetParam<float>(ctx, effect, "maxTargets", 0f));

            var damageTier = (int)GetParam<float>(ctx, effect, "damageTier", 0f);

            // The context color is used before the effect's particleColor argument, and an
            // unparseable value (-1) falls back to the default.
            var particleColor = ParseColor(ctx.ParticleColor ?? effect?.GetArg<string>("particleColor", ""));
            if (particleColor == -1) particleColor = VsQuest.Constants.Colors.DefaultParticle;

            var world = player.World;
            var viewDir = player.Pos.GetViewVector();
            // The cone is tested on the horizontal plane only, so the view's pitch does not narrow
            // it.
            viewDir.Y = 0;
            if (viewDir.Length() > 0.001) viewDir.Normalize();

            var targets = new List<EntityAgent>();
            // The query box uses maxRange both horizontally and vertically, and the distance check
            // below trims it to a sphere.
            foreach (var entity in world.GetEntitiesAround(
                         player.Pos.XYZ, maxRange, maxRange))
            {
                if (entity == player) continue;
                if (!(entity is EntityAgent agent)) continue;
                if (!agent.Alive) continue;
                // The caster, dead agents and NPCs are never grabbed.
                if (IsNpc(agent)) continue;

                // Distance check
                var dist = (float)agent.Pos.DistanceTo(player.Pos);
                if (dist > maxRange) continue;

                // Wide cone check
                var toTarget = new Vec3d(
                    agent.Pos.X - player.Pos.X,
                    0,
                    agent.Pos.Z - player.Pos.Z);
                // A target at the caster's own X and Z has no direction, skips the cone test and
                // is kept.
                if (toTarget.Length() > 0.001)
                {
                    toTarget.Normalize();
                    var dot = viewDir.X * toTarget.X + viewDir.Z * toTarget.Z;
                    if (dot < coneDot) continue;
                }

                targets.Add(agent);
            }

            // When there are more targets than the cap, they are sorted by distance and only the
            // nearest maxTargets remain.
            if (maxTargets > 0 && targets.Count > maxTargets)
            {
                targets.Sort((a, b) => ((float)a.Pos.DistanceTo(player.Pos))
                    .CompareTo((float)b.Pos.DistanceTo(player.Pos)));
                targets = targets.GetRange(0, maxTargets);
            }

            var sound = effect?.GetArg<string>("sound", "");
            if (!string.IsNullOrWhiteSpace(sound))
                sapi.World.PlaySoundAt(
                    new AssetLocation(sound),
                    player,
                    null,
                    1.2f,
                    32f,
                    0.35f);

            // Impact particles and the caster pulse play even when no target was found; only the
            // listener below requires targets.
            foreach (var victim in targets)
                ParticleUtils.SpawnImpact(sapi, victim, particleColor,
                    RuneParticles.Count(6, pi), 0.3f);

            // Pulse around caster regardless of target count
            RuneParticles.Explosion(sapi, player.Pos.XYZ.AddCopy(0, 0.8, 0),
                maxRange * 0.35f, particleColor, RuneParticles.Count(20, pi));

            if (targets.Count == 0) return;

            // Example: at 10000 ms with windup 150 and grab 2500, hits start at 10150 and the
            // effect ends at 12650. The first hit comes on the first tick at or after 10150.
            var now = world.ElapsedMilliseconds;
            var grabStartMs = now + windupMs;
            var endMs = now + windupMs + grabMs;
            var nextDamageMs = grabStartMs;

            var activeTargets = targets;
            // Hit spacing never drops below 250 ms, so a damageIntervalMs of 100 still hits every
            // 250 ms.
            var minDamageIntervalMs = Math.Max(250, damageIntervalMs);

            long tickId = 0;
            // tickId is declared before registration so the callback can unregister its own
            // listener once the grab ends.
            tickId = sapi.Event.RegisterGameTickListener(dt =>
            {
                var nowMs = world.ElapsedMilliseconds;
                var anyAlive = false;
                foreach (var t in activeTargets)
                    if (t.Alive) { anyAlive = true; break; }

                // Ending when all targets die or the caster dies also removes the slow from every
                // target, living or dead.
                if (nowMs >= endMs || !player.Alive || !anyAlive)
                {
                    sapi.Event.UnregisterGameTickListener(tickId);
                    foreach (var t in activeTargets)
                        t.Stats.Remove("walkspeed", "vsquest:rune-grab");
                    return;
                }

                // Wait for windup before damaging
                if (nowMs < grabStartMs) return;

                // Keep grabbed targets slowed and themed while within window
                foreach (var victim in activeTargets)
                {
                    if (!victim.Alive) continue;
                    // The slow is reapplied on every tick to each living victim: a multiplier of
                    // 0.08 sets a -0.92 walkspeed modifier under the same key, so repeats
                    // overwrite instead of stacking.
                    victim.Stats.Set("walkspeed", "vsquest:rune-grab", victimWalkSpeedMult - 1f, true);
                    ParticleUtils.SpawnEntityAura(sapi, victim, particleColor,
                        Math.Max(1, RuneParticles.Field(listenerIntervalMs, pi) / 2), 0.25f, 0.4f);
                }

                if (nowMs < nextDamageMs) return;

                var playedSound = false;
                // At most one tick sound plays per damage round, at the first living target hit.
                var tickSound = effect?.GetArg<string>("tickSound", "");
                foreach (var target in activeTargets)
                {
                    if (!target.Alive) continue;

                    ParticleUtils.SpawnImpact(
                        sapi, target, particleColor, RuneParticles.Count(6, pi), 0.25f);

                    AbilityDamage.Hit(target,
                        DamageHelper.CreatePlayer(player, EnumDamageType.PiercingAttack, damageTier, true),
                        damage);

                    if (!playedSound && !string.IsNullOrWhiteSpace(tickSound))
                    {
                        var soundPos = target.Pos.XYZ;
                        BossEffectPlayer.PlaySoundAt(sapi, soundPos, tickSound, 32f, 0.35f);
                        playedSound = true;
                    }

                    if (healCasterPct > 0f)
                    {
                        // Healing adds damage times healCasterPct for each living target, capped
                        // at max health: damage 2, pct 0.25 and three targets give +1.5.
                        var behavior = player.GetBehavior<EntityBehaviorHealth>();
                        if (behavior != null)
                            behavior.Health = Math.Min(
                                behavior.MaxHealth,
                                behavior.Health + damage * healCasterPct);
                    }
                }

                // The schedule advances by one interval; if that time is still in the past, it
                // restarts from now. For example, next 11000, interval 500 and a tick at 12000
                // give 12500, so missed hits are not replayed in a burst.
                nextDamageMs += minDamageIntervalMs;
                if (nextDamageMs < nowMs)
                    nextDamageMs = nowMs + minDamageIntervalMs;
            }, listenerIntervalMs);
        }
    }
}
