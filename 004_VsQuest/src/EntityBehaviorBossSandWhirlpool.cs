/*
 * Runs a boss ability that fixes a circular zone at the target's position, pulls players inside it
 * toward the centre and slows them each tick, then collapses it with damage and a timed slow. JSON
 * stages become WhirlpoolStage objects, and the overrides hand their health thresholds, cooldowns
 * and ranges to BossAbilityBase. ActivateAbility fills the shared state that OnAbilityTick and
 * StopAbility read: active stage, centre, timestamps, one-shot flags and the set of pulled player
 * ids. StopAbility removes the pull slow, damages and re-slows players still in range, schedules
 * removal of that slow and resets the state. While the ability is active the boss can take reduced
 * damage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using ArcanumLib.Particles;
using ArcanumLib.Common;
using VsQuest.Services;

namespace VsQuest
{
    /// <summary>
    /// Sand Whirlpool boss ability: AoE pull + slow zone that collapses.
    /// </summary>
    public class EntityBehaviorBossSandWhirlpool : BossAbilityBase
    {
        /// <summary>
        /// Tuning for one stage of the ability, read from the boss's JSON attributes with the
        /// defaults shown.
        /// </summary>
        private class WhirlpoolStage : BossAbilityStage
        {
            public float radius;
            public float durationMs;
            public float windupMs;
            public float pullForce;
            public float slowFactor;
            public float collapseDamage;
            public float slowDurationMs;
            public float damageReduction;
            public string windupSound;
            public string collapseSound;

            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                radius = json["radius"].AsFloat(6f);
                // The JSON gives duration in seconds but the field holds milliseconds, so the
                // default 5 becomes 5000 ms.
                durationMs = json["duration"].AsFloat(5f) * 1000f;
                windupMs = json["windupMs"].AsFloat(1000f);
                pullForce = json["pullForce"].AsFloat(0.25f);
                slowFactor = json["slowFactor"].AsFloat(0.35f);
                collapseDamage = BossDamageTuning.Float(json["collapseDamageLevel"], json["collapseDamage"], 20f);
                slowDurationMs = json["slowDurationMs"].AsFloat(3000f);
                // Clamped to 0..1 because OnEntityReceiveDamage multiplies incoming damage by (1 -
                // damageReduction); for example, 0.3 leaves the boss taking 70 %.
                damageReduction = GameMath.Clamp(json["damageReduction"].AsFloat(0f), 0f, 1f);
                windupSound = json["windupSound"].AsString("game:sounds/environment/wind*");
                // The base-class sound field is played once, when the windup ends.
                sound = json["sound"].AsString("game:sounds/environment/wind*");
                collapseSound = json["collapseSound"].AsString("game:sounds/effect/largeexplosion");
                soundRange = json["soundRange"].AsFloat(32f);
            }
        }

        private const string LastWhirlpoolKey = "brinevan:bosssandwhirlpool:lastMs";
        /// <summary>
        /// Two stat codes let the in-zone pull slow and the post-collapse slow be set and removed
        /// independently on the same walkspeed stat.
        /// </summary>
        private const string StatCode = "brinevan:bosssandwhirlpool";
        private const string PullStatCode = "brinevan:bosssandwhirlpool:pull";

        protected override string CooldownKey => LastWhirlpoolKey;

        private List<WhirlpoolStage> stages = new List<WhirlpoolStage>();
        private WhirlpoolStage activeStage;
        /// <summary>
        /// A copy of the target's position taken at cast time, so the zone stays put while players
        /// move.
        /// </summary>
        private Vec3d center;
        private long startMs;
        private long collapseAtMs;
        private long lastRingMs;
        private long windupEndMs;
        private bool pullSoundPlayed;
        private bool collapseFxDone;

        /// <summary>
        /// Ids of every player found inside the zone during this cast, including those who left
        /// later, so StopAbility can strip the pull slow from all of them.
        /// </summary>
        private HashSet<long> pulledPlayerIds = new HashSet<long>();

        public EntityBehaviorBossSandWhirlpool(Entity entity) : base(entity)
        {
        }

        public override string PropertyName() => "bosssandwhirlpool";

        protected override void InitializeStages(JsonObject attributes)
        {
            stages = ParseStages<WhirlpoolStage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;
        protected override object GetStage(int index) => stages[index];

        protected override float GetStageHealthThreshold(object stage) => ((WhirlpoolStage)stage).whenHealthRelBelow;
        protected override float GetStageCooldown(object stage) => ((WhirlpoolStage)stage).cooldownSeconds;
        protected override float GetMaxTargetRange(object stage) => ((WhirlpoolStage)stage).maxTargetRange;

        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            if (!(stageObj is WhirlpoolStage stage) || Sapi == null || target == null) return;

            MarkCooldownStart();

            activeStage = stage;
            // Cloned so later movement of the target cannot shift the zone centre.
            center = target.Pos.XYZ.Clone();
            long now = Sapi.World.ElapsedMilliseconds;
            startMs = now;
            // For example, with now = 10000, windup 1000 and duration 5000, the windup ends at
            // 11000 and the collapse comes at 16000.
            collapseAtMs = now + (long)stage.windupMs + (long)stage.durationMs;
            windupEndMs = now + (long)stage.windupMs;
            // Zero makes the first tick pass the 250 ms throttle and spawn visuals at once.
            lastRingMs = 0;
            pullSoundPlayed = false;
            collapseFxDone = false;
            pulledPlayerIds.Clear();

            TryPlaySound(stage.windupSound, stage.soundRange, 0, stage.soundVolume);
            TryPlayAnimation("cast");

            int color = QuestParticleUtils.GetThemedColor(entity);
            int colorSecondary = QuestParticleUtils.GetThemedColorSecondary(entity);
            ParticleUtils.SpawnPillar(Sapi, center, 6f, 1f, colorSecondary, 16);
            ParticleUtils.SpawnSpiral(Sapi, center, activeStage.radius * 0.8f, 3f, color, 18, 0.3f);
            ParticleUtils.SpawnAuraRing(Sapi, center, activeStage.radius * 0.9f, color, 18, 0.35f);
            ParticleUtils.SpawnRising(Sapi, center, activeStage.radius * 0.4f, 2.5f, colorSecondary, 10, 0.3f, 0.08f);

            // HUD: register whirlpool status on cast
            IServerPlayer plr = QuestOnlinePlayers.GetByUid(target.PlayerUID);
            // Only the targeted player gets the HUD status on cast; other players who walk in get
            // none until the collapse.
            if (plr != null)
            {
                string resolvedName = StatusEffectHelper.ResolveDebuffKey(stage.debuffNameKey, "sandwhirlpool", "Sand Whirlpool");
                string icon = string.IsNullOrWhiteSpace(stage.hudIcon) ? "⛀" : stage.hudIcon;
                string color2 = string.IsNullOrWhiteSpace(stage.hudColor) ? "#C2B280" : stage.hudColor;
                // The HUD duration in seconds covers windup plus active time, e.g. (5000 + 1000) /
                // 1000 = 6.
                StatusEffectHelper.RegisterBossAbility(Sapi, plr.PlayerUID, PropertyName(), resolvedName, icon, color2,
                    (stage.durationMs + stage.windupMs) / 1000f);
            }
        }

        protected override bool OnAbilityTick(float dt)
        {
            if (Sapi == null || activeStage == null) return false;
            long now = Sapi.World.ElapsedMilliseconds;
            if (now > collapseAtMs) return false;

            // Progress from 0 to 1 over windup plus duration; 3000 ms into a 6000 ms total gives t
            // = 0.5 and shrink = radius * 0.825. Only the visuals shrink, and the pull radius
            // stays at the full radius.
            float t = Math.Min(1f, (now - startMs) / (activeStage.windupMs + activeStage.durationMs));
            float shrink = activeStage.radius * (1f - 0.35f * t);

            int color = QuestParticleUtils.GetThemedColor(entity);
            int colorSecondary = QuestParticleUtils.GetThemedColorSecondary(entity);

            // Throttle core visuals to ~4 Hz.
            if (now - lastRingMs >= 250)
            {
                lastRingMs = now;
                ParticleUtils.SpawnSpiral(Sapi, center, shrink, 3.5f, color, 16, 0.35f);
                ParticleUtils.SpawnAuraRing(Sapi, center, activeStage.radius * (0.8f + 0.2f * t), colorSecondary, 16, 0.35f);
                ParticleUtils.SpawnPillar(Sapi, center, 4f + 2f * t, activeStage.radius * 0.18f, color, 12);
                ParticleUtils.SpawnRising(Sapi, center, activeStage.radius * 0.3f, 1.8f, colorSecondary, 8, 0.28f, 0.08f);

                // Pull-in ring expanding outward
                if (now >= windupEndMs)
                {
                    // The expanding shockwave appears only after the windup, marking when the pull
                    // sound and shake have fired.
                    QuestParticleUtils.SpawnThemedShockwave(Sapi, entity, center, activeStage.radius * 0.6f, 10, 0.22f);
                }
            }

            // One-shot guard: the pull sound and screen shake fire on the first tick at or after
            // windupEndMs.
            if (!pullSoundPlayed && now >= windupEndMs)
            {
                pullSoundPlayed = true;
                TryPlaySound(activeStage.sound, activeStage.soundRange, 0, activeStage.soundVolume);
                TriggerScreenShake(activeStage.screenShake, activeStage.screenShakeRange);
            }

            float pullRadius = activeStage.radius;
            // Pull and slow are applied from the very first tick, windup included; windupEndMs
            // gates only sound, shake and shockwave.
            var players = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, center, pullRadius, pullRadius)
                .Select(p => p.Entity)
                .Where(p => p != null && p.Alive && p.Pos?.Dimension == entity.Pos.Dimension)
                .ToList();

            bool anyInside = false;
            foreach (var plr in players)
            {
                double dist = plr.Pos.DistanceTo(center);
                if (dist > activeStage.radius) continue;
                anyInside = true;
                // Recorded so the pull slow can be removed at collapse even if this player leaves
                // the radius first.
                pulledPlayerIds.Add(plr.EntityId);

                // pull toward center
                Vec3d pull = center - plr.Pos.XYZ;
                // Zeroing Y keeps the pull horizontal, so it never lifts or drops the player.
                pull.Y = 0;
                double len = pull.Length();
                // Close to the centre the offset is not normalised, which avoids dividing by a
                // near-zero length; the tiny raw offset is passed on instead.
                if (len > 0.01)
                {
                    // A unit vector scaled by pullForce; a player 4 blocks east of centre with
                    // pullForce 0.25 gets (-0.25, 0, 0).
                    pull = pull.Mul(1.0 / len);
                    pull.Mul(activeStage.pullForce);
                }
                BossBehaviorUtils.ApplyPlayerKnockback(plr, pull, activeStage.pullForce);

                // slow while inside ability
                plr.Stats.Set("walkspeed", PullStatCode, activeStage.slowFactor - 1f, true);
                // The stat modifier is slowFactor - 1 (0.35 gives -0.65), and walkSpeed is re-read
                // from the blended stat so the change applies now.
                plr.walkSpeed = plr.Stats.GetBlended("walkspeed");
            }

            // Here now ≤ collapseAtMs, so the elapsed check holds until the exact collapse
            // instant; the tick keeps the ability running through the whole windup and duration.
            return anyInside || (now - startMs < (long)activeStage.windupMs + (long)activeStage.durationMs);
        }

        protected override void StopAbility()
        {
            // activeStage is nulled at the end of this method, so a second call returns here and
            // does not repeat damage or effects.
            if (Sapi == null || activeStage == null) return;

            // One-shot guard so the collapse sound, stronger shake (1.4×) and particles play once
            // per cast.
            if (!collapseFxDone)
            {
                collapseFxDone = true;
                TryPlaySound(activeStage.collapseSound, activeStage.soundRange, 0, activeStage.soundVolume);
                TriggerScreenShake(activeStage.screenShake * 1.4f, activeStage.screenShakeRange);

                int color = QuestParticleUtils.GetThemedColor(entity);
                int colorSecondary = QuestParticleUtils.GetThemedColorSecondary(entity);
                QuestParticleUtils.SpawnThemedExplosion(Sapi, entity, center, activeStage.radius, 4);
                ParticleUtils.SpawnShockwave(Sapi, center, activeStage.radius * 1.2f, color, 32, 0.45f);
                ParticleUtils.SpawnPillar(Sapi, center, 5f, activeStage.radius * 0.3f, colorSecondary, 24);
                ParticleUtils.SpawnSpiral(Sapi, center, activeStage.radius * 0.4f, 2.5f, color, 16, 0.35f);
                ParticleUtils.SpawnFalling(Sapi, center, activeStage.radius * 0.5f, 3f, colorSecondary, 20, 0.3f);
            }

            // Only players within the radius at collapse time are handled here; the pulled-id loop
            // below covers the rest.
            var players = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, center, activeStage.radius, activeStage.radius);
            foreach (var plr in players)
            {
                if (plr == null) continue;
                var entityPlr = plr.Entity;
                if (entityPlr == null || !entityPlr.Alive) continue;

                // clear knockback/buffs applied during pull phase
                BossBehaviorUtils.ClearPlayerKnockback(entityPlr);

                // remove pull stat
                entityPlr.Stats.Remove("walkspeed", PullStatCode);
                entityPlr.walkSpeed = entityPlr.Stats.GetBlended("walkspeed");

                // Clears the cast-time HUD entry registered under PropertyName().
                StatusEffectHelper.RemoveByAbility(Sapi, plr.PlayerUID, PropertyName());

                // damage players caught in the collapsing whirlpool
                if (entityPlr.Pos.DistanceTo(center) <= activeStage.radius)
                {
                    // Collapse damage is dealt only to players whose distance to the centre is at
                    // most the radius.
                    entityPlr.ReceiveDamage(ArcanumLib.Common.DamageHelper.Create(entity, EnumDamageType.BluntAttack, true), activeStage.collapseDamage);

                    // slow after collapse
                    entityPlr.Stats.Set("walkspeed", StatCode, activeStage.slowFactor - 1f, true);
                    // The post-collapse slow uses StatCode, so it remains after the pull slow was
                    // removed above.
                    entityPlr.walkSpeed = entityPlr.Stats.GetBlended("walkspeed");
                    IServerPlayer hudPlr = QuestOnlinePlayers.GetByUid(entityPlr.PlayerUID);
                    if (hudPlr != null)
                    {
                        string debuffName = !string.IsNullOrWhiteSpace(activeStage.hudIcon) ? activeStage.hudIcon : "⛀";
                        string debuffColor = !string.IsNullOrWhiteSpace(activeStage.hudColor) ? activeStage.hudColor : "#C2B280";
                        // Registered under its own key "bosssandwhirlpool:slow", so the scheduled
                        // callback removes only this entry and not the cast status.
                        StatusEffectHelper.Register(Sapi, hudPlr.PlayerUID, "bosssandwhirlpool:slow",
                            StatusEffectHelper.ResolveDebuffKey(activeStage.debuffNameKey, "quicksand", "Quicksand"), debuffName, debuffColor,
                            activeStage.slowDurationMs / 1000f);
                    }

                    // Local copy captured by the callback below.
                    var plrForSchedule = entityPlr;
                    // After slowDurationMs (default 3000) the callback removes the post-collapse
                    // modifier, refreshes walkSpeed and clears the slow HUD entry; the null checks
                    // cover a player entity that is gone by then.
                    RegisterCallbackTracked(new Action<float>(_ =>
                    {
                        plrForSchedule?.Stats?.Remove("walkspeed", StatCode);
                        if (plrForSchedule != null) plrForSchedule.walkSpeed = plrForSchedule.Stats.GetBlended("walkspeed");
                        if (Sapi != null) StatusEffectHelper.RemoveByAbility(Sapi, plrForSchedule?.PlayerUID, "bosssandwhirlpool:slow");
                    }), (int)activeStage.slowDurationMs);

                    ParticleUtils.SpawnImpact(Sapi, entityPlr, QuestParticleUtils.GetThemedColorSecondary(entity), 8, 0.3f);
                }
            }

            // players that escaped the zone still carry the pull slow
            foreach (long pulledId in pulledPlayerIds)
            {
                // Removes the pull slow from tracked players who were no longer in range at
                // collapse and so were skipped by the loop above.
                if (Sapi.World.GetEntityById(pulledId) is EntityPlayer pulled && pulled.Stats != null)
                {
                    pulled.Stats.Remove("walkspeed", PullStatCode);
                    pulled.walkSpeed = pulled.Stats.GetBlended("walkspeed");
                }
            }

            // Clearing the stage also switches off the damage reduction in OnEntityReceiveDamage.
            activeStage = null;
            pulledPlayerIds.Clear();
        }

        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            base.OnEntityReceiveDamage(damageSource, ref damage);
            // Reduction applies only while the ability is active and the stage asks for it; zero
            // or negative damage is left unchanged.
            if (!IsAbilityActive || activeStage == null || activeStage.damageReduction <= 0f) return;
            if (damage <= 0) return;
            damage *= 1f - activeStage.damageReduction;
        }
    }
}
