/*
 * Launches a ring of sand shards from a player caster, each moved by its own 50 ms server tick
 * listener that draws its trail and checks for hits until it detonates, times out or the caster
 * dies. Apply reads all tuning values, plays the cast burst and sound, then calls LaunchProjectile
 * once per shard. A shard may first orbit the caster with an optional aura, then may steer toward
 * the nearest non-NPC agent. Detonate deals area damage and can add damage over time, a snare, a
 * caster heal and a lingering zone, with deferred slow removal going through QuestDeferred.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Services;
using VsQuest.Combat;
using ArcanumLib.Particles;
using ArcanumLib.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Stateless apart from the static expiry map; all per-shard data lives in the closures that
    /// LaunchProjectile creates.
    /// </summary>
    public class ShardSwarmEffect : ActiveAbilityEffectBase
    {
        /// <summary>
        /// Maps an agent's EntityId to the world time in ms at which its sand damage-over-time
        /// ends. It is static, so every cast and every shard shares it: a new application
        /// overwrites the expiry rather than adding a second timer, and the tick chain removes the
        /// entry once it expires or the agent dies.
        /// </summary>
        private static readonly Dictionary<long, long> _sandDotUntil = new Dictionary<long, long>();
        public override string Type => "ShardSwarm";

        public override void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            var entity = ctx?.Source as EntityPlayer;
            if (entity == null) return;

            var sapi = ctx.Sapi;
            if (sapi == null) return;

            // The count is truncated to an int and clamped to 1..12, so 0.5 becomes 1 and 20
            // becomes 12.
            int count = Math.Clamp((int)GetParam<float>(ctx, effect, "projectileCount", 4f), 1, 12);
            float damage = GetParam<float>(ctx, effect, "damage", 6f);
            float speed = GetParam<float>(ctx, effect, "projectileSpeed", 0.6f);
            float lifetime = GetParam<float>(ctx, effect, "lifetimeSec", 4f);
            float pi = GetParam<float>(ctx, effect, "particleIntensity", 1f);
            float homing = GetParam<float>(ctx, effect, "homingStrength", 0.04f);

            // Backward-compatible new params (all optional, default 0 = disabled)
            float orbit = GetParam<float>(ctx, effect, "orbitDurationSec", 0f);
            float healPct = GetParam<float>(ctx, effect, "healCasterPct", 0f);
            float dotDmg = GetParam<float>(ctx, effect, "dotDamage", 0f);
            float dotDur = GetParam<float>(ctx, effect, "dotDurationSec", 0f);
            // slowMult is a walkspeed multiplier where 1 means no slow; values below 1 only take
            // effect together with a positive slowDurationSec.
            float slow = GetParam<float>(ctx, effect, "slowMult", 1f);
            float slowDur = GetParam<float>(ctx, effect, "slowDurationSec", 0f);
            float miniR = GetParam<float>(ctx, effect, "miniZoneRadius", 0f);
            float miniDps = GetParam<float>(ctx, effect, "miniZoneDps", 0f);
            float miniDur = GetParam<float>(ctx, effect, "miniZoneDurationSec", 0f);
            // Negative values are floored to 0. A value of 0 selects the single-hit mode in the
            // tick loop, while N above 0 lets a shard strike N distinct agents before detonating.
            int pierceCount = Math.Max(0, (int)GetParam<float>(ctx, effect, "pierceCount", 0f));
            float orbitAuraDps = GetParam<float>(ctx, effect, "orbitAuraDps", 0f);
            float orbitAuraRadius = GetParam<float>(ctx, effect, "orbitAuraRadius", 3.5f);
            float orbitAuraSlowMult = GetParam<float>(ctx, effect, "orbitAuraSlowMult", 1f);
            float orbitAuraSlowDuration = GetParam<float>(ctx, effect, "orbitAuraSlowDuration", 0f);
            // Forwarded to DamageHelper.CreatePlayer for direct shard hits and detonations; the
            // aura, damage-over-time and zone damage use the overload without a tier.
            int damageTier = (int)GetParam<float>(ctx, effect, "damageTier", 0f);

            // A colour on the context wins over the effect's particleColor argument, and a -1
            // result from ParseColor falls back to the default sand colour constant.
            int color = ParseColor(ctx.ParticleColor ?? effect?.GetArg<string>("particleColor", ""));
            if (color == -1) color = VsQuest.Constants.Colors.DefaultSandAnchor;

            // Both the burst and every shard start one block above the caster's feet.
            Vec3d origin = entity.Pos.XYZ.AddCopy(0, 1.0, 0);

            // Small origin burst — kept small, per-shard trails provide the dense anchor look
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(RuneParticles.Count(20, pi, 1f), RuneParticles.Count(20, pi, 1f) + 4)
                .Color(color)
                .Position(origin.AddCopy(-1.2, -1.2, -1.2), origin.AddCopy(1.2, 1.2, 1.2))
                .Velocity(new Vec3f(0, 0.02f, 0), new Vec3f(0, 0.08f, 0))
                .Life(0.6f).Gravity(0f).Size(0.6f, 0.36f).Quad()
                .Build());

            // Cast sound
            string castSound = effect?.GetArg<string>("sound", "");
            if (!string.IsNullOrWhiteSpace(castSound)) BossEffectPlayer.PlaySound(sapi, entity, castSound, 48f, 0.35f);

            for (int i = 0; i < count; i++)
            {
                // Angles step by 2π/count from 0, so four shards leave along +X, +Z, -X and -Z.
                float angle = (float)(i * ((Math.PI * 2) / count));
                var projDir = new Vec3d(Math.Cos(angle), 0, Math.Sin(angle));

                string hitSound = effect?.GetArg<string>("hitSound", "");
                LaunchProjectile(sapi, entity, origin, projDir, speed, damage, lifetime, color, pi, homing,
                    orbit, healPct, dotDmg, dotDur, slow, slowDur, miniR, miniDps, miniDur, hitSound,
                    pierceCount, orbitAuraDps, orbitAuraRadius, orbitAuraSlowMult, orbitAuraSlowDuration, damageTier);
            }
        }

        /// <summary>
        /// Creates one shard as local variables captured by a 50 ms tick listener; the listener is
        /// the only owner of that state and unregisters itself when the shard detonates, its
        /// lifetime elapses or the caster is no longer alive.
        /// </summary>
        private static void LaunchProjectile(
            ICoreServerAPI sapi, EntityPlayer entity,
            Vec3d startPos, Vec3d dir, float speed, float damage, float lifetimeSec,
            int color, float pi, float homingStrength,
            float orbitDurationSec, float healCasterPct,
            float dotDamage, float dotDurationSec, float slowMult, float slowDurationSec,
            float miniZoneRadius, float miniZoneDps, float miniZoneDurationSec,
            string hitSound,
            int pierceCount,
            float orbitAuraDps, float orbitAuraRadius, float orbitAuraSlowMult, float orbitAuraSlowDuration,
            int damageTier)
        {
            double posX = startPos.X, posY = startPos.Y, posZ = startPos.Z;
            // Only the horizontal heading is stored; height changes solely through the homing
            // vertical correction, so a shard without a target flies level.
            double dirX = dir.X, dirZ = dir.Z;
            long startMs = sapi.World.ElapsedMilliseconds;
            // Seconds become milliseconds for comparison with ElapsedMilliseconds; an orbit
            // duration of 0 gives orbitMs 0, which skips the orbit phase entirely.
            long lifetimeMs = (long)(lifetimeSec * 1000);
            long orbitMs = (long)(orbitDurationSec * 1000);
            // Set before unregistering so that a tick that still runs returns immediately instead
            // of moving or detonating again.
            bool detonated = false;
            // Pierce: track hit entities per shard to avoid double-hits
            var hitEntityIds = new HashSet<long>();
            int piercesRemaining = pierceCount; // Decremented per hit; shard detonates when 0
            // Per-shard map from agent id to the deferred key of its pending aura slow removal,
            // handed to ApplyOrbitAuraSlow on every aura tick.
            var activeSlowCallbacks = new Dictionary<long, string>();

            // The lambda reads tickId only when it runs, by which time RegisterGameTickListener
            // has returned and the id has been assigned.
            long tickId = 0;
            tickId = sapi.Event.RegisterGameTickListener((dt) =>
            {
                // If the caster dies the shard is dropped silently: no detonation, damage or heal
                // happens.
                if (detonated || !entity.Alive)
                {
                    sapi.Event.UnregisterGameTickListener(tickId);
                    return;
                }

                long elapsed = sapi.World.ElapsedMilliseconds - startMs;
                // Reaching the lifetime detonates the shard where it is, so a shard that never
                // touches anything still deals its area damage; the 4 s default is about 80 ticks
                // of 50 ms.
                if (elapsed >= lifetimeMs)
                {
                    Detonate(sapi, new Vec3d(posX, posY, posZ), damage, color, entity, pi, healCasterPct,
                        dotDamage, dotDurationSec, slowMult, slowDurationSec,
                        miniZoneRadius, miniZoneDps, miniZoneDurationSec, hitSound, damageTier);
                    detonated = true;
                    sapi.Event.UnregisterGameTickListener(tickId);
                    return;
                }

                // Scan entities once per tick, shared by orbit/homing and collision logic
                var nearby = sapi.World.GetEntitiesAround(new Vec3d(posX, posY, posZ), 15, 15);

                // Orbit phase: curve trajectory toward entity orbit
                if (orbitMs > 0 && elapsed < orbitMs)
                {
                    // The target angle advances 0.003 rad per elapsed ms (3 rad per second) plus
                    // the atan2 of the current heading, which the lines below overwrite every
                    // orbit tick, so the target point is recomputed from the latest heading each
                    // time.
                    double angle = elapsed * 0.003 + Math.Atan2(dirZ, dirX);
                    // The orbit ring is 3 blocks around the caster's current horizontal position;
                    // the caster's height is ignored.
                    double orbitRadius = 3.0;
                    double targetX = entity.Pos.X + Math.Cos(angle) * orbitRadius;
                    double targetZ = entity.Pos.Z + Math.Sin(angle) * orbitRadius;

                    dirX = targetX - posX;
                    dirZ = targetZ - posZ;
                    double mag = Math.Sqrt(dirX * dirX + dirZ * dirZ);
                    // When the shard is within 0.01 of the target the unnormalised vector is kept,
                    // avoiding a division by nearly zero.
                    if (mag > 0.01) { dirX /= mag; dirZ /= mag; }

                    // Orbit-zone aura around the caster
                    ApplyOrbitAura(sapi, entity, dt, color, pi, orbitAuraDps, orbitAuraRadius, orbitAuraSlowMult, orbitAuraSlowDuration, activeSlowCallbacks);
                }
                else
                {
                    // Homing phase
                    if (homingStrength > 0)
                    {
                        // Find nearest living non-NPC target
                        EntityAgent nearest = null;
                        // Starting the search at 15 limits homing to agents closer than the
                        // 15-block scan range.
                        double nearestDist = 15;
                        foreach (var e in nearby)
                        {
                            if (e == entity) continue;
                            if (!(e is EntityAgent agent) || !agent.Alive) continue;
                            if (AbilityConditionHelper.IsNpc(agent)) continue;
                            double d = agent.Pos.DistanceTo(new Vec3d(posX, posY, posZ));
                            if (d < nearestDist) { nearestDist = d; nearest = agent; }
                        }

                        if (nearest != null)
                        {
                            // Lerp horizontal direction toward target
                            double toX = nearest.Pos.X - posX;
                            double toZ = nearest.Pos.Z - posZ;
                            double toMag = Math.Sqrt(toX * toX + toZ * toZ);
                            if (toMag > 0.01)
                            {
                                toX /= toMag; toZ /= toMag;

                                // Blend current direction with target direction
                                dirX = dirX * (1 - homingStrength) + toX * homingStrength;
                                // Blending then renormalising turns the heading gradually: with
                                // strength 0.04, heading (1,0) and target direction (0,1) the
                                // blend is (0.96,0.04), normalised to about (0.999,0.042), roughly
                                // 2.4 degrees per tick.
                                dirZ = dirZ * (1 - homingStrength) + toZ * homingStrength;
                                double blendMag = Math.Sqrt(dirX * dirX + dirZ * dirZ);
                                if (blendMag > 0.01) { dirX /= blendMag; dirZ /= blendMag; }
                            }

                            // Vertical correction: curve toward target mid-height
                            double targetY = nearest.Pos.Y + nearest.CollisionBox.Y2 * 0.5;
                            double verticalDiff = targetY - posY;
                            // The vertical step is the height difference clamped to ±speed and
                            // scaled by min(1, 2.5×strength); with the defaults 0.6 and 0.04 the
                            // shard rises or falls at most 0.6×0.1 = 0.06 blocks per tick.
                            double verticalCorrection = Math.Min(1.0, homingStrength * 2.5);
                            posY += GameMath.Clamp(verticalDiff, -speed, speed) * verticalCorrection;
                        }
                    }
                }

                // Linear trajectory
                posX += dirX * speed;
                // Each tick advances the shard by speed blocks along the unit heading; at the 50
                // ms interval the 0.6 default covers roughly 12 blocks per second.
                posZ += dirZ * speed;

                // Trail — small dense particles, keeps shard volume visible without bloom
                var pos = new Vec3d(posX, posY, posZ);
                // The trail is spawned every tick at the new position before the collision check,
                // so the final tick still leaves particles at the impact point.
                sapi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(RuneParticles.Count(6, pi, 0.34f), RuneParticles.Count(6, pi, 0.34f))
                    .Color(color)
                    .Position(pos.AddCopy(-0.4, -0.4, -0.4), pos.AddCopy(0.4, 0.45, 0.4))
                    .Velocity(new Vec3f(0, 0.02f, 0), new Vec3f(0, 0.08f, 0))
                    .Life(0.6f).Gravity(0f).Size(0.3f, 0.18f).Quad()
                    .Build());

                // Collision detection — reuse scanned entities from this tick
                if (pierceCount > 0f)
                {
                    // Pierce mode: each qualifying agent within 1.2 blocks takes direct damage
                    // once and is recorded in hitEntityIds so later ticks pass over it. With
                    // pierceCount 2 the first victim is struck and passed, and the second distinct
                    // victim triggers Detonate at the shard position, whose area also takes in
                    // that victim.
                    foreach (var e in nearby)
                    {
                        if (e == entity) continue;
                        if (!(e is EntityAgent agent) || !agent.Alive) continue;
                        if (AbilityConditionHelper.IsNpc(agent)) continue;
                        if (hitEntityIds.Contains(e.EntityId)) continue;

                        // Hit radius ~1.2 blocks
                        if (agent.Pos.DistanceTo(pos) <= 1.2)
                        {
                            hitEntityIds.Add(e.EntityId);
                            AbilityDamage.Hit(agent, DamageHelper.CreatePlayer(entity, EnumDamageType.PiercingAttack, damageTier, true), damage);

                            piercesRemaining--;
                            // If no pierces remaining, retire the shard
                            if (piercesRemaining <= 0)
                            {
                                Detonate(sapi, pos, damage, color, entity, pi, healCasterPct,
                                    dotDamage, dotDurationSec, slowMult, slowDurationSec,
                                    miniZoneRadius, miniZoneDps, miniZoneDurationSec, hitSound, damageTier);
                                detonated = true;
                                sapi.Event.UnregisterGameTickListener(tickId);
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Single-hit: detonate on first qualifying entity in radius
                    foreach (var e in nearby)
                    {
                        // Single-hit mode deals no direct damage: the first agent found within 1.2
                        // blocks only triggers Detonate, whose area damage then strikes it and any
                        // other agents nearby.
                        if (e == entity) continue;
                        if (!(e is EntityAgent agent) || !agent.Alive) continue;
                        if (AbilityConditionHelper.IsNpc(agent)) continue;

                        if (agent.Pos.DistanceTo(pos) <= 1.2)
                        {
                            Detonate(sapi, pos, damage, color, entity, pi, healCasterPct,
                                dotDamage, dotDurationSec, slowMult, slowDurationSec,
                                miniZoneRadius, miniZoneDps, miniZoneDurationSec, hitSound, damageTier);
                            detonated = true;
                            sapi.Event.UnregisterGameTickListener(tickId);
                            break;
                        }
                    }
                }
            }, 50);
        }

        /// <summary>
        /// Resolves a shard's end: impact particles and optional sound, area damage with optional
        /// damage-over-time and snare per victim, then a one-off caster heal and optional lingering
        /// zone. Called from both the lifetime expiry path and the collision paths.
        /// </summary>
        private static void Detonate(
            ICoreServerAPI sapi, Vec3d pos, float damage, int color, Entity source, float pi,
            float healCasterPct, float dotDamage, float dotDurationSec, float slowMult, float slowDurationSec,
            float miniZoneRadius, float miniZoneDps, float miniZoneDurationSec, string hitSound,
            int damageTier = 0)
        {
            ParticleUtils.SpawnImpact(sapi, pos, color, RuneParticles.Count(6, pi, 1f), 0.4f);

            if (!string.IsNullOrWhiteSpace(hitSound)) sapi.World.PlaySoundAt(new AssetLocation(hitSound), pos.X, pos.Y, pos.Z, null, 0.8f, 32, 0.3f);

            // The query is given 2 for both horizontal and vertical range, and no further distance
            // check is made here, so every qualifying agent it returns is hit.
            var nearby = sapi.World.GetEntitiesAround(pos, 2, 2);
            foreach (var e in nearby)
            {
                if (e == source) continue;
                if (!(e is EntityAgent agent) || !agent.Alive) continue;
                if (AbilityConditionHelper.IsNpc(agent)) continue;

                AbilityDamage.Hit(agent, DamageHelper.CreatePlayer(source, EnumDamageType.PiercingAttack, damageTier, true), damage);

                if (dotDamage > 0f && dotDurationSec > 0f) ApplySandDot(sapi, agent, source, dotDamage, dotDurationSec);
                if (slowMult < 1f && slowDurationSec > 0f) ApplyShardSnare(sapi, agent, slowMult, slowDurationSec);
            }

            // Healing: restore % of proc damage to caster
            if (healCasterPct > 0f)
            {
                var healthBehavior = source.GetBehavior<EntityBehaviorHealth>();
                if (healthBehavior != null)
                {
                    // The heal is based on the shard's damage value, not on how many agents were
                    // struck, and happens even if none were: damage 6 with healCasterPct 0.25
                    // restores 1.5 health, capped at MaxHealth.
                    float healAmount = damage * healCasterPct;
                    healthBehavior.Health = Math.Min(healthBehavior.MaxHealth, healthBehavior.Health + healAmount);
                }
            }

            // Mini zone: spawn lingering zone at detonation point
            if (miniZoneRadius > 0f && miniZoneDps > 0f && miniZoneDurationSec > 0f)
            {
                // The zone needs a positive radius, dps and duration, and keeps ticking on its own
                // after the shard's listener has ended.
                SpawnMiniZone(sapi, pos, miniZoneRadius, miniZoneDps, miniZoneDurationSec, color, source, pi);
            }
        }

        // ── Orbit Aura: damage + slow agents around the caster while shard is in orbit phase ──
        private static void ApplyOrbitAura(
            ICoreServerAPI sapi, EntityPlayer entity,
            float dt, int color, float pi,
            float orbitAuraDps, float orbitAuraRadius, float orbitAuraSlowMult, float orbitAuraSlowDuration,
            Dictionary<long, string> activeSlowCallbacks)
        {
            bool doDamage = orbitAuraDps > 0f;
            // The aura runs only if it either damages or slows; otherwise it returns before
            // scanning or spawning particles.
            bool doSlow = orbitAuraSlowMult < 1f && orbitAuraSlowDuration > 0f;
            if (!doDamage && !doSlow) return;

            Vec3d casterPos = entity.Pos.XYZ;
            // Damage is scaled by the tick's dt, so orbitAuraDps is per second: 10 dps at a 0.05 s
            // tick gives 0.5 per call. Each orbiting shard calls this from its own listener, so
            // with four shards in orbit the aura applies four times per tick.
            float tickDamage = orbitAuraDps * dt;
            BossTargetingSystem.ForEachAgentAround(entity, orbitAuraRadius, agent =>
            {
                if (agent == entity) return;
                // The callback re-checks the exact distance from the caster position captured
                // before the scan.
                if (agent.Pos.DistanceTo(casterPos) > orbitAuraRadius) return;

                // Damage
                if (doDamage)
                {
                    AbilityDamage.Hit(agent, DamageHelper.CreatePlayer(entity, EnumDamageType.PiercingAttack, true), tickDamage);
                }

                // Slow (reset duration each tick)
                if (doSlow)
                {
                    ApplyOrbitAuraSlow(sapi, agent, orbitAuraSlowMult, orbitAuraSlowDuration, activeSlowCallbacks);
                }
            });
            // The aura particles fill a box of the aura radius around the caster's feet and are
            // spawned on each call whether or not anyone was hit.
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(RuneParticles.Field(1000, pi), RuneParticles.Field(1000, pi) + 4)
                .Color(color)
                .Position(casterPos.AddCopy(-orbitAuraRadius, 0.1, -orbitAuraRadius), casterPos.AddCopy(orbitAuraRadius, 0.5, orbitAuraRadius))
                .Velocity(new Vec3f(0, 0.1f, 0), new Vec3f(0, 0.3f, 0))
                .Life(0.8f).Gravity(0f).Size(0.4f, 0.32f).Quad()
                .Build());
        }

        // ── Sand DOT: recurring damage over time ──
        private static void ApplySandDot(ICoreServerAPI sapi, EntityAgent agent, Entity source, float dps, float durationSec)
        {
            if (agent == null || sapi == null || dps <= 0f || durationSec <= 0f) return;

            long endMs = sapi.World.ElapsedMilliseconds + (long)(durationSec * 1000f);
            // Re-applying always moves the expiry to now plus the new duration, even if that is
            // earlier than the current one; the amount is not stacked.
            _sandDotUntil[agent.EntityId] = endMs;
            string tickKey = $"sanddot-{agent.EntityId}";
            // If a tick chain for this agent is already pending, it keeps running with its
            // original dps and source and simply reads the updated expiry.
            if (QuestDeferred.IsPending(tickKey)) return;
            ScheduleSandDotTick(sapi, agent, source, dps, tickKey);
        }

        // Each pending tick re-schedules itself every second until the recorded
        // expiry passes or the agent dies.
        private static void ScheduleSandDotTick(ICoreServerAPI sapi, EntityAgent agent, Entity source, float dps, string key)
        {
            // The first damage tick comes one second after application, then one per second, each
            // dealing the full dps value; 2 dps for 3 s typically yields two ticks, since the
            // third finds the expiry reached.
            QuestDeferred.Schedule(key, () => {
                long agentId = agent?.EntityId ?? -1L;
                // An agent with no recorded expiry reads 0, so the chain stops and cleans up.
                if (agent == null || !agent.Alive || sapi.World.ElapsedMilliseconds >= _sandDotUntil.GetValueOrDefault(agentId, 0)) {
                    _sandDotUntil.Remove(agentId);
                    return;
                }
                AbilityDamage.Hit(agent, DamageHelper.CreatePlayer(source, EnumDamageType.PiercingAttack, true), dps);
                // Rescheduling under the same key continues the chain that ApplySandDot looks for
                // with IsPending.
                ScheduleSandDotTick(sapi, agent, source, dps, key);
            }, 1000);
        }

        // ── Shard Snare: no-refresh slow for origin detonation targets ──
        private static void ApplyShardSnare(ICoreServerAPI sapi, EntityAgent agent, float slowMult, float durationSec)
        {
            if (agent == null || slowMult >= 1f || durationSec <= 0f) return;

            // The stored value is slowMult - 1, so 0.6 becomes -0.4; it uses its own code,
            // separate from the aura slow, so the two neither overwrite nor remove each other.
            agent.Stats.Set("walkspeed", "vsquest:sandshardslow", slowMult - 1f, true);
            // The removal is queued through Coalesce on a per-agent key and runs durationSec
            // later.
            QuestDeferred.Coalesce($"shardswarm-snare-{agent.EntityId}", () => {
                agent?.Stats?.Remove("walkspeed", "vsquest:sandshardslow");
            }, (int)(durationSec * 1000f));
        }

        // ── Orbit Aura Slow: reset-duration slow for aura targets ──
        private static void ApplyOrbitAuraSlow(ICoreServerAPI sapi, EntityAgent agent, float slowMult, float durationSec, Dictionary<long, string> activeSlowCallbacks)
        {
            if (agent == null || slowMult >= 1f || durationSec <= 0f || activeSlowCallbacks == null) return;

            // Set again on every aura tick that reaches the agent, with the same slowMult - 1
            // offset as the snare.
            agent.Stats.Set("walkspeed", "vsquest:sandorbslow", slowMult - 1f, true);
            long durationMs = (long)(durationSec * 1000f);
            string newKey = $"shardswarm-slow-{agent.EntityId}";
            if (activeSlowCallbacks.TryGetValue(agent.EntityId, out var oldKey) && !string.IsNullOrEmpty(oldKey))
            {
                // Cancel the previous pending remove rather than leaving it to clobber the new slow
                QuestDeferred.Cancel(oldKey);
            }
            // Storing the key lets the next aura tick find and cancel this removal, so the slow
            // lasts durationSec past the last aura tick that reached the agent.
            activeSlowCallbacks[agent.EntityId] = newKey;
            QuestDeferred.Schedule(newKey, () => {
                agent?.Stats?.Remove("walkspeed", "vsquest:sandorbslow");
                long id = agent?.EntityId ?? -1L;
                // Once the removal has run, the entry is dropped so the next aura tick schedules
                // afresh.
                if (id >= 0) activeSlowCallbacks.Remove(id);
            }, (int)durationMs);
        }

        // ── Mini Zone: spawn a lingering ground zone at detonation point ──
        private static void SpawnMiniZone(ICoreServerAPI sapi, Vec3d pos, float radius, float dps, float durationSec, int color, Entity source, float pi)
        {
            // Ticks every 500 ms until durationSec has passed, independent of the caster's state.
            long startMs = sapi.World.ElapsedMilliseconds;
            long lifetimeMs = (long)(durationSec * 1000f);
            long tickId = 0;

            tickId = sapi.Event.RegisterGameTickListener((dt) =>
            {
                long elapsed = sapi.World.ElapsedMilliseconds - startMs;
                if (elapsed >= lifetimeMs)
                {
                    sapi.Event.UnregisterGameTickListener(tickId);
                    return;
                }

                // Damage tick
                float tickDamage = dps * dt;
                // Damage per tick is dps scaled by dt, so 4 dps at 0.5 s gives 2 per tick; agents
                // from the box query must also lie within radius of the zone centre.
                var nearby = sapi.World.GetEntitiesAround(pos, radius, radius);
                foreach (var e in nearby)
                {
                    if (e == source) continue;
                    if (!(e is EntityAgent agent) || !agent.Alive) continue;
                    if (AbilityConditionHelper.IsNpc(agent)) continue;

                    double dist = agent.Pos.DistanceTo(pos);
                    if (dist <= radius)
                    {
                        AbilityDamage.Hit(agent, DamageHelper.CreatePlayer(source, EnumDamageType.PiercingAttack, true), tickDamage);
                    }
                }

                // Ground particles
                sapi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(RuneParticles.Field(500, pi), RuneParticles.Field(500, pi) + 4)
                    .Color(color)
                    .Position(pos.AddCopy(-radius, 0.1, -radius), pos.AddCopy(radius, 0.4, radius))
                    .Velocity(new Vec3f(0, 0.1f, 0), new Vec3f(0, 0.3f, 0))
                    .Life(0.8f).Gravity(0f).Size(0.4f, 0.32f).Quad()
                    .Build());
            }, 500);
        }
    }
}
