/*
 * Creates a damaging zone at the casting player's position that grows to its full radius and then
 * lasts until its lifetime ends. Apply reads every tuning value once, plays the opening particles
 * and sound, then registers a game tick listener whose closure owns the zone's state: the start
 * time, the last centre and radius, and the table of agents it has slowed. Each tick damages,
 * optionally slows and pulls the non-NPC agents inside, may heal the caster, and draws the field.
 * When the lifetime ends or the caster dies the listener unregisters itself, lifts every slow and,
 * if configured, calls DetonateZone with the last centre and radius.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Common;
using ArcanumLib.Data;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest
{
    public class VoidZoneEffect : ActiveAbilityEffectBase
    {
        public override string Type => "VoidZone";

        public override void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            if (ctx?.Source is not EntityPlayer player) return;
            var sapi = ctx.Sapi; if (sapi == null) return;
            float maxRadius = GetParam<float>(ctx, effect, "maxRadius", 6f);
            float growSec = GetParam<float>(ctx, effect, "growDurationSec", 3f);
            float dpsInZone = GetParam<float>(ctx, effect, "dpsInZone", 4f);
            // The tick interval is floored at 50 ms, so a zero or negative setting still gives a
            // working listener.
            int tickMs = Math.Max(50, (int)GetParam<float>(ctx, effect, "tickIntervalMs", 500f));
            float lifetimeSec = GetParam<float>(ctx, effect, "lifetimeSec", 8f);
            float pi = GetParam<float>(ctx, effect, "particleIntensity", 1f);

            float pullStrength = GetParam<float>(ctx, effect, "pullStrength", 0f);
            float healCasterPct = GetParam<float>(ctx, effect, "healCasterPct", 0f);
            // Boolean switches are read as floats and count as on above 0.5.
            bool attachToCaster = GetParam<float>(ctx, effect, "attachToCaster", 0f) > 0.5f;
            float slowMult = Math.Max(0f, GetParam<float>(ctx, effect, "slowMult", 0f));
            bool explodeOnEnd = GetParam<float>(ctx, effect, "explodeOnEnd", 0f) > 0.5f;
            float explodeDamage = GetParam<float>(ctx, effect, "explodeDamage", 0f);
            // The explosion radius is a multiple of the zone's last radius and is never less than
            // half of it.
            float explodeRadiusMult = Math.Max(0.5f, GetParam<float>(ctx, effect, "explodeRadiusMult", 1f));

            string colorStr = ctx.ParticleColor ?? effect?.GetArg<string>("particleColor", "");
            int color = ParseColor(colorStr);
            if (color == -1) color = Constants.Colors.DefaultParticle;
            Vec3d pos = player.Pos.XYZ.Clone();

            if (color == -1) RuneParticles.Shadow(sapi, pos.AddCopy(0, 0.1, 0), maxRadius * 0.5f, RuneParticles.Count(20, pi));
            else SpawnZoneParticles(sapi, pos.AddCopy(0, 0.1, 0), maxRadius * 0.5f, color, RuneParticles.Count(20, pi), 0.6f);

            string defaultSound = "sounds/effect/rift";
            string sound = effect?.GetArg<string>("sound", defaultSound) ?? defaultSound;
            if (!string.IsNullOrWhiteSpace(sound))
                sapi.World.PlaySoundAt(new AssetLocation(sound), player, null, 1.2f, 48f, 0.35f);

            // Lifetime and growth are both measured from this reading of the world's elapsed
            // milliseconds.
            long startMs = player.World.ElapsedMilliseconds;
            long lifetimeMs = (long)(lifetimeSec * 1000f);
            long growMs = (long)(growSec * 1000f);

            // Agents currently carrying the zone's walkspeed modifier, keyed by entity id, so the
            // modifier can be lifted when they leave or the zone ends.
            var slowed = new Dictionary<long, EntityAgent>();
            Vec3d lastTickPos = pos;
            float lastRadius = 0f;

            // Declared before registering so the closure can unregister its own listener by id.
            long tickListenerId = 0;
            tickListenerId = sapi.Event.RegisterGameTickListener(dt =>
            {
                long now = player.World.ElapsedMilliseconds;
                if (now - startMs >= lifetimeMs || !player.Alive)
                {
                    sapi.Event.UnregisterGameTickListener(tickListenerId);
                    ClearZoneSlow(slowed);
                    // The blast only happens when the lifetime ran out with the caster alive; a
                    // caster death ends the zone without one.
                    if (explodeOnEnd && player.Alive && (now - startMs >= lifetimeMs) && explodeDamage > 0f)
                        DetonateZone(sapi, player, lastTickPos, lastRadius * explodeRadiusMult, explodeDamage, color, pi);
                    return;
                }

                // With attachToCaster the zone follows the caster's current position each tick;
                // otherwise it stays at the cast point.
                Vec3d center = attachToCaster ? player.Pos.XYZ : pos;
                lastTickPos = center;
                // The radius grows linearly until growMs: with maxRadius 6 and growDurationSec 3
                // it is 3 at 1.5 seconds and holds at 6 from 3 seconds on.
                float progress = Math.Min(1f, (float)(now - startMs) / growMs);
                float currentRadius = maxRadius * progress;
                lastRadius = currentRadius;
                // Damage is scaled by the tick's delta time, so dpsInZone 4 with a 0.5 s tick
                // deals 2 per agent per tick.
                float tickDamage = dpsInZone * dt;
                int hits = 0;
                // Only allocated when slowing is on; it records who was inside on this tick so
                // agents that left can be released below.
                HashSet<long> slowTouched = slowMult > 0f ? new HashSet<long>() : null;

                foreach (var e in player.World.GetEntitiesAround(center, currentRadius, currentRadius))
                {
                    if (e == player) continue;
                    if (e is EntityAgent agent && agent.Alive)
                    {
                        if (IsNpc(agent)) continue;
                        // The area query is refined by true distance, so only agents within the
                        // current radius are affected.
                        float d = (float)agent.Pos.DistanceTo(center);
                        if (d <= currentRadius)
                        {
                            AbilityDamage.Hit(agent, DamageHelper.CreatePlayer(player, EnumDamageType.PiercingAttack, true), tickDamage);
                            hits++;

                            if (slowTouched != null)
                            {
                                // Stores slowMult - 1 as the named walkspeed modifier, e.g.
                                // slowMult 0.6 gives -0.4; setting it again each tick just
                                // overwrites the same entry.
                                agent.Stats.Set("walkspeed", "vsquest:voidzone-slow", slowMult - 1f, false);
                                slowTouched.Add(agent.EntityId);
                                slowed[agent.EntityId] = agent;
                            }

                            if (pullStrength != 0f)
                            {
                                // Horizontal vector toward the centre scaled by pullStrength; a
                                // negative strength pushes agents outward, and agents almost at
                                // the centre are skipped rather than normalizing a near-zero
                                // vector.
                                Vec3d dir = center - agent.Pos.XYZ;
                                dir.Y = 0;
                                if (dir.Length() > 0.01)
                                {
                                    dir.Normalize();
                                    double kx = dir.X * pullStrength;
                                    double kz = dir.Z * pullStrength;
                                    agent.SetAndMarkDirty("kbdirX", kx);
                                    agent.SetAndMarkDirty("kbdirY", 0.0);
                                    agent.SetAndMarkDirty("kbdirZ", kz);
                                    agent.SetAndMarkDirty("onHurt", 0.01f);
                                    agent.SetAndMarkDirty("onHurtCounter", agent.WatchedAttributes.GetInt("onHurtCounter") + 1);
                                }
                            }
                        }
                    }
                }

                // Agents slowed on an earlier tick but not touched on this one have left the zone,
                // so their modifier is reset to 0 and they are dropped from the table.
                if (slowTouched != null && slowed.Count > 0)
                {
                    var releaseIds = new List<long>();
                    foreach (var kvp in slowed)
                        if (!slowTouched.Contains(kvp.Key)) releaseIds.Add(kvp.Key);
                    foreach (var lostId in releaseIds)
                    {
                        if (slowed.TryGetValue(lostId, out var lostAgent) && lostAgent != null)
                            lostAgent.Stats.Set("walkspeed", "vsquest:voidzone-slow", 0f, false);
                        slowed.Remove(lostId);
                    }
                }

                if (hits > 0)
                {
                    string tickSound = effect?.GetArg<string>("tickSound", "");
                    if (!string.IsNullOrWhiteSpace(tickSound))
                        sapi.World.PlaySoundAt(new AssetLocation(tickSound), center.X, center.Y, center.Z, null, 0.8f, 48f, 0.35f);
                }

                if (healCasterPct > 0f && hits > 0)
                {
                    var behavior = player.GetBehavior<EntityBehaviorHealth>();
                    if (behavior != null)
                    {
                        // The heal scales with this tick's damage: tickDamage 2, three hits and
                        // healCasterPct 0.25 restore 1.5, capped at the caster's max health.
                        float healing = tickDamage * hits * healCasterPct;
                        behavior.Health = Math.Min(behavior.MaxHealth, behavior.Health + healing);
                    }
                }

                int vfxCount = RuneParticles.Field(tickMs, pi);
                SpawnZoneParticles(sapi, center.AddCopy(0, 0.1, 0), currentRadius, color, vfxCount, 0.5f);
            }, tickMs);
        }

        private static void SpawnZoneParticles(ICoreServerAPI sapi, Vec3d center, float radius, int color, int count, float size, bool outward = false)
        {
            if (sapi == null || count <= 0) return;
            // Particles are spread through a square box of half-width radius around the centre,
            // 0.4 high, with the count varying from count to count + 4.
            var builder = new ParticleEffectBuilder()
                .Count(count, count + 4)
                .Color(color)
                .Position(center.AddCopy(-radius, 0, -radius), center.AddCopy(radius, 0.4, radius));
            // The outward variant is the explosion burst, with outward velocity, slight gravity
            // and a shorter life; the default drifts slowly upward without gravity.
            if (outward) builder.VelocityOutward(0.6f).Gravity(0.2f);
            else builder.Velocity(new Vec3f(0f, 0.1f, 0f), new Vec3f(0f, 0.3f, 0f)).Gravity(0f);
            sapi.World.SpawnParticles(builder.Life(outward ? 0.6f : 0.8f).Size(size, size * 0.8f).Quad().Build());
        }

        private static void ClearZoneSlow(Dictionary<long, EntityAgent> slowed)
        {
            // Resets the shared modifier name to 0 on every tracked agent and empties the table.
            foreach (var a in slowed.Values) if (a != null) a.Stats.Set("walkspeed", "vsquest:voidzone-slow", 0f, false);
            slowed.Clear();
        }

        private static void DetonateZone(ICoreServerAPI sapi, EntityPlayer source, Vec3d pos, float radius, float damage, int color, float pi)
        {
            if (pos == null) return;
            RuneParticles.Shadow(sapi, pos, radius, RuneParticles.Count(32, pi, 0.5f));
            SpawnZoneParticles(sapi, pos.AddCopy(0, 0.1, 0), radius, color, RuneParticles.Count(32, pi, 0.5f), 0.5f, true);
            sapi.World.PlaySoundAt(new AssetLocation("sounds/effect/mediumexplosion"), pos.X, pos.Y, pos.Z, null, 1.5f, 56f, 0.35f);
            foreach (var e in sapi.World.GetEntitiesAround(pos, radius, radius))
            {
                if (e == source) continue;
                if (e is EntityAgent agent && agent.Alive)
                {
                    if (AbilityConditionHelper.IsNpc(agent)) continue;
                    float d = (float)agent.Pos.DistanceTo(pos);
                    if (d > radius) continue;
                    // Damage falls off linearly to half at the edge: damage 10, radius 6 and
                    // distance 3 give 10 × (1 − 0.25) = 7.5.
                    float amt = damage * (1f - (d / radius) * 0.5f);
                    AbilityDamage.Hit(agent, DamageHelper.CreatePlayer(source, EnumDamageType.PiercingAttack, true), amt);
                }
            }
        }
    }
}
