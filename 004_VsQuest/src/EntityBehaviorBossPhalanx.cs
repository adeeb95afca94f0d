/*
 * A boss ability that strikes a player's position after a windup, showing spears that converge on
 * the spot and then damaging and knocking back players near it. ActivateAbility records the target
 * position, starts the cooldown and warning, and chains two tracked callbacks: after windupMs the
 * spear visuals play, and after a further spearTravelTimeMs the impact lands and EndPhalanx runs.
 * phalanxActive is the shared flag that OnAbilityTick reports to the base class. EndPhalanx and
 * StopAbility clear it and remove the "bossphalanx" status entry from players within 64 blocks.
 * Stage values are read from JSON by PhalanxStage.FromJson.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Common;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest
{
    public class EntityBehaviorBossPhalanx : BossAbilityBase
    {
        /// <summary>
        /// Returned as CooldownKey, so it is the cooldown key this ability gives the base class.
        /// </summary>
        private const string LastPhalanxKey = "brinevan:bossphalanx:lastMs";
        private bool phalanxActive = false;
        /// <summary>
        /// The impact is centred on this snapshot, so a player who moves away after activation can
        /// leave the strike zone.
        /// </summary>
        private Vec3d targetCenter;

        protected override string CooldownKey => LastPhalanxKey;
        /// <summary>
        /// Filled by InitializeStages; GetStage indexes straight into it, so indices must be below
        /// stages.Count.
        /// </summary>
        private List<PhalanxStage> stages = new List<PhalanxStage>();

        public EntityBehaviorBossPhalanx(Entity entity) : base(entity)
        {
        }

        public override string PropertyName() => "bossphalanx";

        protected override void InitializeStages(JsonObject attributes)
        {
            stages = ParseStages<PhalanxStage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;
        protected override object GetStage(int index) => stages[index];
        /// <summary>
        /// These casts rely on the base class passing back only objects obtained from GetStage.
        /// </summary>
        protected override float GetStageHealthThreshold(object stage) => ((PhalanxStage)stage).whenHealthRelBelow;
        protected override float GetStageCooldown(object stage) => ((PhalanxStage)stage).cooldownSeconds;
        protected override float GetMaxTargetRange(object stage) => ((PhalanxStage)stage).maxTargetRange;

        protected override bool OnAbilityTick(float dt)
        {
            // True from activation until EndPhalanx or StopAbility clears the flag.
            return phalanxActive;
        }

        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            // Returns before MarkCooldownStart, so a rejected activation does not use up the
            // cooldown.
            if (!(stageObj is PhalanxStage stage) || Sapi == null || target == null) return;

            MarkCooldownStart();
            phalanxActive = true;
            SetAbilityActive(true);
            // Cloned so targetCenter is a separate vector and keeps the activation-time position.
            targetCenter = target.Pos.XYZ.Clone();

            TryPlayAnimation("cast");
            TryPlaySound(stage.windupSound, stage.soundRange, 0, stage.soundVolume);

            // Aura ring + Pillar visual cues at target pos
            QuestParticleUtils.SpawnThemedAuraRing(Sapi, entity, targetCenter, stage.radius, 28, 0.5f);
            ParticleUtils.SpawnPillar(Sapi, targetCenter, 6f, stage.radius * 0.2f, SpearColor(), 18);

            RegisterBossAbilityWarning(stage);

            // With the default values the spears appear at 1400 ms and the impact lands 700 ms
            // later, at 2100 ms, which matches the 2.1 s warning duration.
            RegisterCallbackTracked(_ =>
            {
                // If the boss dies during the windup, no spears or damage follow, but the flag and
                // player status entries are still cleared.
                if (entity == null || !entity.Alive)
                {
                    EndPhalanx();
                    return;
                }

                ExecuteSpearConvergence(stage);

                RegisterCallbackTracked(__ =>
                {
                    if (entity != null && entity.Alive)
                    {
                        ExecuteImpact(stage);
                    }
                    // Runs whether or not the impact ran, so a boss that dies mid-flight still
                    // leaves no active state behind.
                    EndPhalanx();
                }, (int)stage.spearTravelTimeMs);
            }, (int)stage.windupMs);
        }

        private void ExecuteSpearConvergence(PhalanxStage stage)
        {
            if (Sapi == null || targetCenter == null) return;

            TryPlaySound(stage.impactSound, stage.soundRange, 0, stage.soundVolume);
            // Only visual and audio cues here; damage is dealt in ExecuteImpact after the travel
            // time.
            TriggerScreenShake(2.2f, 40, 0);

            // Spawn radially arranged spears that converge inward to the target center
            int spearCount = Math.Max(4, (int)stage.spearCount);
            int spearColor = SpearColor();

            // spearCount is raised to at least 4. The spears are spaced evenly around the circle:
            // with 8 spears the angle steps by π/4, that is 45°.
            for (int i = 0; i < spearCount; i++)
            {
                double angle = 2.0 * Math.PI * i / spearCount;
                double cos = Math.Cos(angle);
                double sin = Math.Sin(angle);

                // Each spear starts radius blocks out and 14 above the centre and ends 1.2 above
                // it. With radius 16 and angle 0, start is centre + (16, 14, 0).
                Vec3d start = targetCenter.AddCopy(cos * stage.radius, 14.0, sin * stage.radius);
                Vec3d end = targetCenter.AddCopy(0, 1.2, 0);

                // Sweep beam line
                ParticleUtils.SpawnLine(Sapi, start, end, spearColor, 18, 0.28f);

                // Trailing trace at outer point
                Vec3d outer = targetCenter.AddCopy(cos * stage.radius * 0.85, 10.0, sin * stage.radius * 0.85);
                // A small puff at 85% of the radius, 10 blocks up, drifting inward (the negated
                // cos and sin) and downward to suggest the spear's motion.
                Sapi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(3, 5)
                    .Color(spearColor)
                    .Position(outer.AddCopy(-0.1, -0.1, -0.1), outer.AddCopy(0.1, 0.1, 0.1))
                    .Velocity(new Vintagestory.API.MathTools.Vec3f((float)(-cos * 0.05f), -0.4f, (float)(-sin * 0.05f)), new Vintagestory.API.MathTools.Vec3f((float)(-cos * 0.2f), -0.8f, (float)(-sin * 0.2f)))
                    .Life(0.6f)
                    .Gravity(0)
                    .Size(0.25f, 0.15f)
                    .Quad()
                    .Build());
            }
        }

        private void ExecuteImpact(PhalanxStage stage)
        {
            if (Sapi == null || targetCenter == null) return;

            // The base class scales the stage's damage before it is applied to any player.
            float finalDamage = ApplyDamageMultiplier(stage.damage);
            // The area query only gathers candidates; the exact radius test is the
            // squared-distance check below.
            foreach (var plr in BossBehaviorUtils.GetOnlinePlayersAround(Sapi, targetCenter, stage.impactRadius, stage.impactRadius))
            {
                if (plr == null) continue;
                var pe = plr.Entity;
                // Players in another dimension are skipped even if their coordinates fall within
                // range.
                if (pe == null || !pe.Alive || pe.Pos.Dimension != entity.Pos.Dimension) continue;

                double dist = pe.Pos.SquareDistanceTo(targetCenter);
                // The comparison uses squared distances to avoid a square root per player. For
                // example, an impactRadius of 4 admits players at a squared distance of 16 or
                // less.
                if (dist <= stage.impactRadius * stage.impactRadius)
                {
                    double d = Math.Sqrt(dist);
                    double dx = pe.Pos.X - targetCenter.X;
                    double dz = pe.Pos.Z - targetCenter.Z;

                    // Deal piercing damage
                    pe.ReceiveDamage(DamageHelper.Create(entity, EnumDamageType.PiercingAttack, true), finalDamage);

                    // Strong knockback radially away from the center
                    if (d > 0.1)
                    {
                        // Divides the horizontal offset by the distance. A player 3 blocks east at
                        // the same height gives ir = 1 and jr = 0, and with strength 1.2 kVec is
                        // (1.2, 0.42, 0). The d > 0.1 guard avoids dividing by nearly zero, so a
                        // player at the centre gets no push.
                        double ir = dx / d;
                        double jr = dz / d;
                        var kVec = new Vec3d(ir * stage.knockbackStrength, 0.35f * stage.knockbackStrength, jr * stage.knockbackStrength);
                        BossBehaviorUtils.ApplyPlayerKnockback(pe, kVec, 0.7);
                    }

                    // Impact burst at player
                    ParticleUtils.SpawnImpact(Sapi, pe, SpearColor(), 8, 0.35f);
                }
            }

            // Dramatic landing crater burst
            QuestParticleUtils.SpawnThemedExplosion(Sapi, entity, targetCenter, stage.impactRadius, 2);
            // The shockwave ring reaches 1.5 times the damage radius, so its visual extends beyond
            // the area that was hit.
            ParticleUtils.SpawnShockwave(Sapi, targetCenter, stage.impactRadius * 1.5f, SpearColor(), 30, 0.5f);
        }

        private void EndPhalanx()
        {
            phalanxActive = false;
            SetAbilityActive(false);
            if (Sapi != null)
            {
                // Status entries are removed from players within 64 blocks of the boss, matching
                // the warning's 4096 (64²) pressure check.
                var players = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, 64.0f, 64.0f);
                foreach (var plr in players)
                {
                    if (plr == null) continue;
                    StatusEffectHelper.Remove(Sapi, plr.PlayerUID, "bossphalanx");
                }
            }
        }

        private void RegisterBossAbilityWarning(PhalanxStage stage)
        {
            float duration = (stage.windupMs + stage.spearTravelTimeMs) / 1000f;
            // The warning lasts for the windup plus the travel time, converted from milliseconds
            // to seconds.
            RegisterBossAbilityWarning(
                duration,
                fullRangeSq: 64.0f,
                debuffNameKey: stage.debuffNameKey,
                icon: "phalanx",
                labelFallback: "Phalanx",
                icon2: "⚔",
                accentColor: "#D4A44A",
                entryKey: "bossphalanx",
                fullPressureShouldApply: pe => pe.Pos.SquareDistanceTo(entity.Pos.XYZ) <= 4096
            );
        }

        /// <summary>
        /// Clears the flag and status entries in the same way as EndPhalanx, but does not call
        /// SetAbilityActive.
        /// </summary>
        protected override void StopAbility()
        {
            phalanxActive = false;
            if (Sapi != null)
            {
                var players = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, 64.0f, 64.0f);
                foreach (var plr in players)
                {
                    if (plr == null) continue;
                    StatusEffectHelper.Remove(Sapi, plr.PlayerUID, "bossphalanx");
                }
            }
        }

        /// <summary>
        /// Bosses with the "sand" theme (matched case-insensitively) get HolyGold; all other bosses
        /// use their themed color.
        /// </summary>
        private int SpearColor()
        {
            string colorType = QuestParticleUtils.GetBossColorTheme(entity);
            if ("sand".Equals(colorType, StringComparison.OrdinalIgnoreCase)) return ParticleUtils.Colors.HolyGold;
            return QuestParticleUtils.GetThemedColor(entity);
        }

        private class PhalanxStage : BossAbilityStage
        {
            public float radius;
            public float damage;
            public float windupMs;
            public float spearCount;
            public float spearTravelTimeMs;
            public float impactRadius;
            public float knockbackStrength;
            public string windupSound;
            public string impactSound;

            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                radius = json["radius"].AsFloat(16.0f);
                // BossDamageTuning takes the damage from damageLevel or damage, falling back to
                // 16.
                damage = BossDamageTuning.Float(json["damageLevel"], json["damage"], 16.0f);
                windupMs = json["windupMs"].AsFloat(1400.0f);
                spearCount = json["spearCount"].AsFloat(8.0f);
                spearTravelTimeMs = json["spearTravelTimeMs"].AsFloat(700.0f);
                impactRadius = json["impactRadius"].AsFloat(4.0f);
                knockbackStrength = json["knockbackStrength"].AsFloat(1.2f);
                windupSound = json["windupSound"].AsString("game:sounds/effect/translocate-active");
                impactSound = json["impactSound"].AsString("game:sounds/effect/largeexplosion");
                // soundRange is an inherited stage field, given its own default of 40 here.
                soundRange = json["soundRange"].AsFloat(40.0f);
            }
        }
    }
}
