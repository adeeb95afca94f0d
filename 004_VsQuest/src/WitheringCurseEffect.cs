/*
 * Curses every eligible agent near the casting player, then on a 500 ms tick drains each cursed
 * agent, slows it and heals the caster from the drain. A local Cursed table keyed by entity id is
 * shared by the initial sweep, the tick listener and the local Add function. Curses expire per
 * agent; when a cursed agent dies the curse jumps to the nearest uncursed agent while a shared
 * spread budget lasts. The listener stops and removes the slow from all remaining entries once the
 * caster dies or no cursed agents remain.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Common;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsQuest
{
    public class WitheringCurseEffect : ActiveAbilityEffectBase
    {
        public override string Type => "WitheringCurse";

        public override void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            if (ctx?.Source is not EntityPlayer player) return;
            var sapi = ctx.Sapi;
            if (sapi == null) return;

            float radius = GetParam<float>(ctx, effect, "radius", 5f);
            float damage = GetParam<float>(ctx, effect, "damage", 1.2f);
            float healPercent = GetParam<float>(ctx, effect, "healPercent", 0.5f);
            float durationSec = GetParam<float>(ctx, effect, "durationSec", 5f);
            float slowMult = GetParam<float>(ctx, effect, "slowMult", 0.85f);
            float spreadRadius = GetParam<float>(ctx, effect, "spreadRadius", 7f);
            // Total number of jumps for the whole cast, not per victim; a negative setting counts
            // as none.
            int spreadBudget = Math.Max(0, (int)GetParam<float>(ctx, effect, "maxSpreads", 3f));
            float pi = GetParam<float>(ctx, effect, "particleIntensity", 1f);

            int color = ParseColor(ctx.ParticleColor ?? effect?.GetArg<string>("particleColor", ""));
            if (color == -1) color = Constants.Colors.DefaultParticle;

            var cursed = new Dictionary<long, Cursed>();
            long durationMs = (long)(durationSec * 1000f);
            long now = sapi.World.ElapsedMilliseconds;
            foreach (var e in sapi.World.GetEntitiesAround(player.Pos.XYZ, radius, radius))
                if (e is EntityAgent ea) Add(ea, now);

            // With no valid target in range the cast does nothing further: no ring, sound or
            // listener.
            if (cursed.Count == 0) return;
            ParticleUtils.SpawnAuraRing(sapi, player.Pos.XYZ.AddCopy(0f, 1f, 0f), radius, color, (int)(24 * pi), 0.35f);
            sapi.World.PlaySoundAt(new AssetLocation("sounds/player/death1"), player, null, 1f, 48f, 0.35f);

            long tickId = 0;
            tickId = sapi.Event.RegisterGameTickListener(_ =>
            {
                long n = sapi.World.ElapsedMilliseconds;
                if (!player.Alive || cursed.Count == 0)
                {
                    sapi.Event.UnregisterGameTickListener(tickId);
                    foreach (var kvp in cursed)
                        kvp.Value.Agent?.Stats?.Remove("walkspeed", "vsquest:witheringslow");
                    return;
                }
                float healed = 0f;
                var dead = new List<Cursed>();
                var expired = new List<long>();
                foreach (var kvp in cursed)
                {
                    var c = kvp.Value;
                    if (c.Agent == null || !c.Agent.Alive) { dead.Add(c); continue; }
                    if (n >= c.EndMs) { c.Agent.Stats?.Remove("walkspeed", "vsquest:witheringslow"); expired.Add(kvp.Key); continue; }
                    // Damage is per tick and not scaled by time, so 1.2 lands every half second.
                    AbilityDamage.Hit(c.Agent, DamageHelper.CreatePlayer(player, EnumDamageType.PiercingAttack, true), damage);
                    // Healing is figured from the configured damage, not from what the hit
                    // actually removed: three targets at 1.2 with healPercent 0.5 heal 1.8.
                    healed += damage * healPercent;
                    StaffFx.Slow(c.Agent, "vsquest:witheringslow", slowMult, 1f);
                    StaffFx.Puff(sapi, c.Agent.Pos.XYZ, 0.3, 1.2, color, Math.Max(1, (int)(3 * pi)), 0.25f, -0.02f, 0.03f);
                    // An agent killed by this tick's hit is also handled as dead, so its curse can
                    // spread at once.
                    if (!c.Agent.Alive) dead.Add(c);
                }
                // Removals wait until after the loop because the table is being enumerated.
                foreach (long id in expired) cursed.Remove(id);
                foreach (var c in dead)
                {
                    cursed.Remove(c.Agent.EntityId);
                    if (spreadBudget <= 0) continue;
                    EntityAgent nearest = null;
                    // Starting best at spreadRadius keeps only agents strictly closer than that
                    // distance.
                    double best = spreadRadius;
                    foreach (var e in sapi.World.GetEntitiesAround(c.Agent.Pos.XYZ, spreadRadius, spreadRadius))
                    {
                        if (e is not EntityAgent other) continue;
                        if (!other.Alive || other == player || IsNpc(other)) continue;
                        // Agents already cursed are skipped, so a jump always reaches a new
                        // victim.
                        if (cursed.ContainsKey(other.EntityId)) continue;
                        double d = other.Pos.DistanceTo(c.Agent.Pos.XYZ);
                        if (d < best) { best = d; nearest = other; }
                    }
                    if (nearest != null) { spreadBudget--; Add(nearest, n); ParticleUtils.SpawnAuraRing(sapi, nearest.Pos.XYZ.AddCopy(0f, 1f, 0f), 1.5f, color, (int)(10 * pi), 0.3f); }
                }
                if (healed > 0f)
                {
                    var behavior = player.GetBehavior<EntityBehaviorHealth>();
                    if (behavior != null) behavior.Health = Math.Min(behavior.MaxHealth, behavior.Health + healed);
                }
            }, 500);

            void Add(EntityAgent agent, long nowMs)
            {
                if (agent == null || !agent.Alive || agent == player || IsNpc(agent)) return;
                // Re-adding a cursed agent only renews its end time; the impact particles play
                // just for new victims.
                if (cursed.TryGetValue(agent.EntityId, out var existing)) { existing.EndMs = nowMs + durationMs; return; }
                cursed[agent.EntityId] = new Cursed { Agent = agent, EndMs = nowMs + durationMs };
                ParticleUtils.SpawnImpact(sapi, agent, color, (int)(8 * pi), 0.3f);
            }
        }

        /// <summary>
        /// Per-victim curse record; EndMs is the world time in milliseconds when the curse lapses.
        /// </summary>
        private sealed class Cursed
        {
            public EntityAgent Agent;
            public long EndMs;
        }
    }
}
