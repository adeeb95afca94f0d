/*
 * A boss ability that marks where a chosen player stands, waits, then drops a beam of light onto
 * that spot and damages every player inside a radius. Activation copies the target's position into
 * targetCenter and chains two tracked callbacks. After windupMs the beam visuals play. After a
 * further beamTravelTimeMs the impact applies damage, knockback and intoxication, then EndJudgment
 * clears the flags and the warning status. The per-tick hook does no work and only reports
 * judgmentActive, so the timing rests on the callbacks alone.
 */
using ArcanumLib.Common;
using ArcanumLib.Data;
using ArcanumLib.Particles;
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class EntityBehaviorBossSolarJudgment : BossAbilityBase
    {
        /// <summary>
        /// Returned as CooldownKey, so the base class tracks this ability's cooldown under its own
        /// key.
        /// </summary>
        private const string LastJudgmentKey = "brinevan:bosssolarjudgment:lastMs";

        private List<JudgmentStage> stages = new List<JudgmentStage>();
        /// <summary>
        /// Set on activation and cleared by EndJudgment or StopAbility.
        /// </summary>
        private bool judgmentActive;
        /// <summary>
        /// Copy of the target's position at activation, so the beam and the impact land there even
        /// after the player moves away.
        /// </summary>
        private Vec3d targetCenter;

        protected override string CooldownKey => LastJudgmentKey;

        public EntityBehaviorBossSolarJudgment(Entity entity) : base(entity) {}

        public override string PropertyName() => "bosssolarjudgment";

        protected override void InitializeStages(JsonObject attributes)
        {
            stages = ParseStages<JudgmentStage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;
        protected override object GetStage(int index) => stages[index];
        protected override float GetStageHealthThreshold(object stage) => ((JudgmentStage)stage).whenHealthRelBelow;
        protected override float GetStageCooldown(object stage) => ((JudgmentStage)stage).cooldownSeconds;
        protected override float GetMaxTargetRange(object stage) => ((JudgmentStage)stage).maxTargetRange;

        /// <summary>
        /// The tick does no work, because the callbacks drive the ability; it only reports whether
        /// a judgment is still running.
        /// </summary>
        protected override bool OnAbilityTick(float dt)
        {
            return judgmentActive;
        }

        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            // Returns before the cooldown starts when the stage type, the server API or the target
            // is missing.
            if (!(stageObj is JudgmentStage stage) || Sapi == null || target == null) return;

            MarkCooldownStart();

            judgmentActive = true;
            SetAbilityActive(true);
            // Clone takes a separate copy, so later movement of the player does not shift the
            // strike point.
            targetCenter = target.Pos.XYZ.Clone();

            TryPlayAnimation("cast");
            TryPlaySound(stage.windupSound, stage.soundRange, 0, stage.soundVolume);

            // The pillar's width is a quarter of the radius, for example 1.25 for the default
            // radius of 5.
            ParticleUtils.SpawnPillar(Sapi, targetCenter, 8f, stage.judgmentRadius * 0.25f, ParticleUtils.Colors.HolyGold, 14);

            QuestParticleUtils.SpawnThemedAuraRing(Sapi, entity, targetCenter, stage.judgmentRadius, 20, 0.5f);

            RegisterBossAbilityWarning(stage);

            // With the default stage the beam comes at 1800 ms and the impact at 1800 + 400 = 2200
            // ms. If the boss died or was removed during the windup, the judgment ends with no
            // beam.
            RegisterCallbackTracked(dt => {
                if (entity == null || !entity.Alive)
                {
                    EndJudgment();
                    return;
                }

                ExecuteSolarBeam(stage);

                // Nested so that the travel delay counts from the beam and not from activation.
                // EndJudgment runs whether or not the boss survived the travel time, so the flags
                // are cleared either way.
                RegisterCallbackTracked(_ => {
                    if (entity != null && entity.Alive)
                    {
                        ExecuteImpact(stage);
                    }
                    EndJudgment();
                }, (int)stage.beamTravelTimeMs);

            }, (int)stage.windupMs);
        }

        private void ExecuteSolarBeam(JudgmentStage stage)
        {
            if (Sapi == null || targetCenter == null) return;

            TryPlaySound(stage.impactSound, stage.soundRange, 0, stage.soundVolume);
            TriggerScreenShake(2f, 36f);

            // The beam falls from 18 above the aim point to 1 above it.
            Vec3d start = targetCenter.AddCopy(0, 18.0, 0);
            Vec3d end = targetCenter.AddCopy(0, 1.0, 0);

            ParticleUtils.SpawnLine(Sapi, start, end, ParticleUtils.Colors.HolyGold, 24, 0.55f);
            // Add shifts start and end in place, unlike AddCopy, so this line and the falling
            // motes below both begin 0.2 off on X and Z.
            ParticleUtils.SpawnLine(Sapi, start.Add(0.2, 0, 0.2), end.Add(0.2, 0, 0.2), ParticleUtils.Colors.Fire, 16, 0.35f);

            // Twelve motes step down by 1.2 from 2 below the start: the first sits 16 above the
            // aim point, the last 18 − 2 − 13.2 = 2.8 above it.
            for (int i = 0; i < 12; i++)
            {
                Vec3d p = start.AddCopy((Sapi.World.Rand.NextDouble() - 0.5) * 0.6, -2.0 - i * 1.2, (Sapi.World.Rand.NextDouble() - 0.5) * 0.6);
                Sapi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 2)
                    .Color(ParticleUtils.Colors.HolyGold)
                    .Position(p.AddCopy(-0.1, -0.1, -0.1), p.AddCopy(0.1, 0.1, 0.1))
                    .Velocity(new Vec3f(0f, -0.5f, 0f), new Vec3f(0.05f, -1.2f, 0.05f))
                    .Life(0.8f)
                    .Gravity(0f)
                    .Size(0.3f, 0.15f)
                    .Quad()
                    .Build());
            }
        }

        private void ExecuteImpact(JudgmentStage stage)
        {
            if (Sapi == null || targetCenter == null) return;

            // The multiplier is applied once, and every player hit takes the same amount.
            float effectiveDamage = ApplyDamageMultiplier(stage.damage);

            // The player query only narrows the search; the squared-distance test below decides
            // who is hit.
            foreach (IServerPlayer srvPlayer in BossBehaviorUtils.GetOnlinePlayersAround(Sapi, targetCenter, stage.judgmentRadius, stage.judgmentRadius))
            {
                if (srvPlayer == null) continue;
                EntityPlayer pe = srvPlayer.Entity;
                if (pe == null || !pe.Alive) continue;
                // Players in another dimension at the same coordinates are skipped.
                if (pe.Pos.Dimension != entity.Pos.Dimension) continue;

                double dist2 = pe.Pos.SquareDistanceTo(targetCenter);
                // Compares squared values so players outside the radius need no square root; a
                // radius of 5 gives a limit of 25.
                if (dist2 <= stage.judgmentRadius * stage.judgmentRadius)
                {
                    double dist = Math.Sqrt(dist2);
                    double dx = pe.Pos.X - targetCenter.X;
                    double dz = pe.Pos.Z - targetCenter.Z;

                    pe.ReceiveDamage(DamageHelper.Create(entity, EnumDamageType.PiercingAttack, true), effectiveDamage);

                    // A player within 0.1 of the center takes damage but gets no push, since the
                    // direction would be divided by a near-zero distance.
                    if (dist > 0.1)
                    {
                        double nx = dx / dist;
                        double nz = dz / dist;
                        // dx and dz are divided by the distance, so the horizontal push is at most
                        // knockbackStrength, and the upward part is 0.4 times it: 1.4 gives 0.56
                        // up.
                        Vec3d push = new Vec3d(nx * stage.knockbackStrength, 0.4f * stage.knockbackStrength, nz * stage.knockbackStrength);
                        BossBehaviorUtils.ApplyPlayerKnockback(pe, push, maxHorizontalSpeed: 0.7);
                    }

                    if (stage.burnDurationSec > 0f && stage.burnDps > 0f)
                    {
                        // The burn is turned into intoxication: the defaults give 4 × 4 = 16,
                        // times 0.02 adds 0.32, clamped to 0..1, so repeated hits build up to the
                        // cap.
                        float totalBurnAmount = stage.burnDps * stage.burnDurationSec;
                        float currentIntox = pe.WatchedAttributes.GetFloat("intoxication", 0f);
                        float newIntox = GameMath.Clamp(currentIntox + totalBurnAmount * 0.02f, 0f, 1f);
                        pe.SetAndMarkDirty("intoxication", newIntox);
                    }

                    ParticleUtils.SpawnImpact(Sapi, pe, ParticleUtils.Colors.Fire, 10, 0.4f);
                }
            }

            // These impact effects play at the aim point even when no player was hit.
            ParticleUtils.SpawnFireExplosion(Sapi, targetCenter, stage.judgmentRadius, 2);
            QuestParticleUtils.SpawnThemedExplosion(Sapi, entity, targetCenter, stage.judgmentRadius, 2);
            ParticleUtils.SpawnShockwave(Sapi, targetCenter, stage.judgmentRadius * 1.6f, ParticleUtils.Colors.HolyGold, 34, 0.5f);
        }

        private void EndJudgment()
        {
            // Normal end of a cast. It removes the warning debuff from players within 64 of the
            // boss's current position, which may lie away from targetCenter.
            judgmentActive = false;
            SetAbilityActive(false);

            if (Sapi != null)
            {
                const float range = 64f;
                IServerPlayer[] playersAround = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, range, range);
                foreach (IServerPlayer serverPlayer in playersAround)
                {
                    if (serverPlayer == null) continue;
                    StatusEffectHelper.Remove(Sapi, serverPlayer.PlayerUID, "bosssolarjudgment");
                }
            }
        }

        private void RegisterBossAbilityWarning(JudgmentStage stage)
        {
            // The warning lasts through the windup and the travel time, 2.2 s with the defaults.
            // The predicate picks players within 64 of the boss, not of the aim point.
            float warnDuration = (stage.windupMs + stage.beamTravelTimeMs) / 1000f;
            RegisterBossAbilityWarning(
                warnDuration,
                maxRange: 64f,
                debuffNameKey: stage.debuffNameKey,
                effect: "solar-judgment",
                abilityName: "Solar Judgment",
                icon: "☀",
                color: "#F59E0B",
                debuffId: "bosssolarjudgment",
                predicate: pe => pe.Pos.SquareDistanceTo(entity.Pos.XYZ) <= 64.0 * 64.0,
                stage: stage);
        }

        protected override void StopAbility()
        {
            // Path for an interrupted cast. It clears the same debuff as EndJudgment but does not
            // call SetAbilityActive(false).
            judgmentActive = false;

            if (Sapi != null)
            {
                const float range = 64f;
                IServerPlayer[] playersAround = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, range, range);
                foreach (IServerPlayer serverPlayer in playersAround)
                {
                    if (serverPlayer == null) continue;
                    StatusEffectHelper.Remove(Sapi, serverPlayer.PlayerUID, "bosssolarjudgment");
                }
            }
        }

        /// <summary>
        /// One configured stage, with defaults used for any missing key.
        /// </summary>
        private class JudgmentStage : BossAbilityStage
        {
            public float judgmentRadius;
            public float damage;
            public float windupMs;
            public float beamTravelTimeMs;
            public float burnDurationSec;
            public float burnDps;
            public float knockbackStrength;

            public string windupSound;
            public string impactSound;

            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                judgmentRadius = json["judgmentRadius"].AsFloat(5f);
                // Both the level key and the raw key go to BossDamageTuning.Float, with 18 as the
                // fallback.
                damage = BossDamageTuning.Float(json["damageLevel"], json["damage"], 18f);
                windupMs = json["windupMs"].AsFloat(1800f);
                beamTravelTimeMs = json["beamTravelTimeMs"].AsFloat(400f);
                burnDurationSec = json["burnDurationSec"].AsFloat(4f);
                burnDps = BossDamageTuning.Float(json["burnDpsLevel"], json["burnDps"], 4f);
                knockbackStrength = json["knockbackStrength"].AsFloat(1.4f);

                windupSound = json["windupSound"].AsString("game:sounds/effect/translocate-active");
                impactSound = json["impactSound"].AsString("game:sounds/effect/largeexplosion");
                // soundRange is inherited from the base stage and is set here with a default of
                // 40.
                soundRange = json["soundRange"].AsFloat(40f);
            }
        }
    }
}
