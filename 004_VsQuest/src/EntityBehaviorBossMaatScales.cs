/*
 * Runs a boss ability that fixes a circle at a target player's position and punishes that player
 * for standing outside it. ActivateAbility records the center, the windup and end times, and
 * resets per-cast state. OnAbilityTick returns true while the ability continues and false once
 * time runs out or the target is lost. Each tick draws a ring that can shrink and a rotating beam.
 * After the windup, the player takes damage and is slowed at fixed intervals while horizontally
 * farther than the current radius, with a one-time smite on the first hit. StopAbility clears the
 * slow and status effect, and adds a finishing burst only after a full run.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Common;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Services;

namespace VsQuest
{
    /// <summary>
    /// Ma'at's Scales — oath fields and judgment-balance visuals.
    /// </summary>
    public class EntityBehaviorBossMaatScales : BossAbilityBase
    {
        /// <summary>
        /// Supplied to the base class through CooldownKey, and MarkCooldownStart is called on each
        /// activation.
        /// </summary>
        private const string LastMaatKey = "brinevan:bossmaatscales:lastStartMs";

        protected override string CooldownKey => LastMaatKey;

        /// <summary>
        /// Filled by InitializeStages from the behavior's JSON; GetStage and GetStageCount index
        /// this list directly.
        /// </summary>
        private List<MaatStage> stages = new List<MaatStage>();

        /// <summary>
        /// Null whenever no cast is running; OnAbilityTick stops immediately in that state.
        /// </summary>
        private MaatStage activeStage;
        private EntityPlayer targetPlayer;
        /// <summary>
        /// A clone of the target's position at activation, so the circle stays put while the player
        /// moves.
        /// </summary>
        private Vec3d markCenter;
        private long abilityEndMs;
        private long windupEndMs;
        private long lastDamageTickMs;
        private long lastRingMs;
        private long lastBalanceMs;
        private double balanceAngle;
        /// <summary>
        /// Limits DivineSmite to the first damage tick of each cast.
        /// </summary>
        private bool hasSlammed;
        /// <summary>
        /// True only when the cast reached abilityEndMs; StopAbility uses it to decide on the
        /// finishing explosion.
        /// </summary>
        private bool completed;

        /// <summary>
        /// Modifier key under which the walkspeed slow is set on damage ticks and removed in
        /// RemoveSlow.
        /// </summary>
        private const string StatCode = "brinevan:maatscales";

        public EntityBehaviorBossMaatScales(Entity entity) : base(entity)
        {
        }

        public override string PropertyName() => "bossmaatscales";

        protected override void InitializeStages(JsonObject attributes)
        {
            stages = ParseStages<MaatStage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;

        protected override object GetStage(int index) => stages[index];

        protected override float GetStageHealthThreshold(object stage)
            => ((MaatStage)stage).whenHealthRelBelow;

        protected override float GetStageCooldown(object stage)
            => ((MaatStage)stage).cooldownSeconds;

        protected override float GetMaxTargetRange(object stage)
            => ((MaatStage)stage).maxTargetRange;

        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            // Nothing is started, not even the cooldown, if the stage type, target or server API
            // is missing.
            if (!(stageObj is MaatStage stage) || target == null || Sapi == null) return;

            MarkCooldownStart();
            activeStage = stage;
            targetPlayer = target;
            markCenter = target.Pos.XYZ.Clone();
            long now = Sapi.World.ElapsedMilliseconds;
            windupEndMs = now + (long)stage.windupMs;
            // With defaults windupMs 800 and duration 6 s, the cast ends 6800 ms after now.
            abilityEndMs = now + (long)stage.windupMs + (long)stage.durationMs;
            // Zeroed timestamps let the first ring, beam and damage checks pass on their first
            // eligible tick.
            lastDamageTickMs = 0;
            lastRingMs = 0;
            lastBalanceMs = 0;
            balanceAngle = 0;
            hasSlammed = false;
            completed = false;

            TryPlaySound(stage.sound, stage.soundRange, 0, stage.soundVolume);
            TryPlayAnimation(stage.animation);
            ParticleUtils.SpawnPillar(Sapi, markCenter, 8f, stage.radius * 0.2f, ParticleUtils.Colors.HolyGold, 18);
            RegisterBossAbilityWarning(stage);
        }

        protected override void StopAbility()
        {
            // Runs before targetPlayer is cleared below, because RemoveSlow needs the target.
            RemoveSlow();
            if (Sapi != null && activeStage != null && targetPlayer?.Alive == true)
            {
                var sp = QuestOnlinePlayers.GetByUid(targetPlayer.PlayerUID);
                if (sp != null)
                {
                    StatusEffectHelper.Remove(Sapi, sp.PlayerUID, "bossmaatscales");
                    // The burst plays only when the target is still alive, found online, and the
                    // timer ran out rather than the target being lost.
                    if (completed)
                    {
                        QuestParticleUtils.SpawnThemedExplosion(Sapi, entity, markCenter, activeStage.radius, 2);
                        ParticleUtils.SpawnShockwave(Sapi, markCenter, activeStage.radius, ParticleUtils.Colors.HolyGold, 28, 0.4f);
                    }
                }
            }
            activeStage = null;
            targetPlayer = null;
            markCenter = null;
        }

        protected override bool OnAbilityTick(float dt)
        {
            if (Sapi == null || activeStage == null) return false;
            long now = Sapi.World.ElapsedMilliseconds;
            if (now > abilityEndMs)
            {
                // Running out of time counts as a completed judgment.
                completed = true;
                return false;
            }

            if (targetPlayer == null || !targetPlayer.Alive || targetPlayer.Pos?.Dimension != entity.Pos.Dimension)
            {
                // Death, a null target or a dimension change ends the cast early without the
                // finishing effects.
                completed = false;
                return false;
            }

            bool isWindup = now < windupEndMs;
            float progress = 0f;
            if (!isWindup)
            {
                float total = activeStage.windupMs + activeStage.durationMs;
                // Elapsed time is measured from activation (windupEndMs minus windupMs), and total
                // includes the windup. With 800/6000, the first post-windup tick already gives
                // about 800/6800 ≈ 0.12, reaching 1 at the end; during the windup progress stays
                // 0.
                float elapsed = now - (windupEndMs - (long)activeStage.windupMs);
                if (total > 0)
                    progress = GameMath.Clamp(elapsed / total, 0f, 1f);
            }

            float currentRadius = activeStage.radius;
            if (activeStage.shrinkOverDuration)
            {
                // shrinkTo is floored at 0.1 of the radius. With radius 5 and shrinkTo 0.4 the
                // target is 2, so at progress 0.5 the radius is 3.5.
                float target = activeStage.radius * Math.Max(0.1f, activeStage.shrinkTo);
                currentRadius = activeStage.radius + (target - activeStage.radius) * progress;
            }

            if (now - lastRingMs >= 700)
            {
                lastRingMs = now;
                // The last argument falls from 0.6 to 0.35 as progress goes from 0 to 1.
                QuestParticleUtils.SpawnThemedAuraRing(Sapi, entity, markCenter, currentRadius, 20, 0.6f - progress * 0.25f);
                Sapi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(6, 10)
                    .Color(ParticleUtils.Colors.HolyGold)
                    .Position(markCenter.AddCopy(-currentRadius * 0.5f, 0.1, -currentRadius * 0.5f),
                              markCenter.AddCopy(currentRadius * 0.5f, 0.3, currentRadius * 0.5f))
                    .Velocity(new Vec3f(-0.05f, 0.4f, -0.05f), new Vec3f(0.05f, 0.9f, 0.05f))
                    .Life(1.2f)
                    .Gravity(0f)
                    .Size(0.25f, 0.12f)
                    .Quad()
                    .Build());
            }

            if (now - lastBalanceMs >= 120)
            {
                lastBalanceMs = now;
                // The angle advances only on ticks that redraw, by that tick's dt times 2.5, so
                // ticks between redraws add no rotation.
                balanceAngle += dt * 2.5;
                DrawBalanceBeam(markCenter, currentRadius, balanceAngle);
            }

            // The windup is visual only; no damage or slow is applied yet.
            if (isWindup) return true;

            // Horizontal distance only, so height above or below the mark does not matter.
            double dist = targetPlayer.Pos.HorDistanceTo(markCenter);
            bool outside = dist > currentRadius;

            if (outside)
            {
                if (now - lastDamageTickMs >= activeStage.damageTickMs)
                {
                    lastDamageTickMs = now;
                    // Damage per tick is the per-second rate scaled by the tick length. For
                    // example, 20 per second with 500 ms ticks gives 10 before the multiplier.
                    float dmg = ApplyDamageMultiplier(activeStage.damagePerSecond * (activeStage.damageTickMs / 1000f));
                    targetPlayer.ReceiveDamage(DamageHelper.Create(entity, EnumDamageType.Fire, true), dmg);
                    // A slowFactor of 0.4 sets a -0.6 walkspeed modifier. It is reapplied each
                    // damage tick and stays until RemoveSlow, even if the player steps back
                    // inside.
                    targetPlayer.Stats.Set("walkspeed", StatCode, activeStage.slowFactor - 1f, true);
                    ParticleUtils.SpawnImpact(Sapi, targetPlayer, ParticleUtils.Colors.HolyGold, 8, 0.35f);

                    if (!hasSlammed)
                    {
                        hasSlammed = true;
                        DivineSmite(targetPlayer, activeStage);
                    }

                    var maatPlayer = QuestOnlinePlayers.GetByUid(targetPlayer.PlayerUID);
                    if (maatPlayer != null)
                    {
                        // Empty or whitespace stage values fall back to the scales glyph and gold.
                        var icon = string.IsNullOrWhiteSpace(activeStage.hudIcon) ? "⚖" : activeStage.hudIcon;
                        var color = string.IsNullOrWhiteSpace(activeStage.hudColor) ? "#FFD700" : activeStage.hudColor;
                        StatusEffectHelper.RegisterBossAbility(
                            Sapi,
                            maatPlayer.PlayerUID,
                            "bossmaatscales",
                            StatusEffectHelper.ResolveDebuffKey(activeStage.debuffNameKey, "maatscales", "Ma'at Scales"),
                            icon,
                            color,
                            Math.Max(0.5f, (abilityEndMs - now) / 1000f));
                    }
                }
            }

            return true;
        }

        private void DrawBalanceBeam(Vec3d center, float radius, double angle)
        {
            if (Sapi == null) return;
            // The arm is at least 2 blocks long. For example, radius 5 gives 3.5.
            float arm = Math.Max(2f, radius * 0.7f);
            double dx = Math.Cos(angle);
            double dz = Math.Sin(angle);
            Vec3d p1 = center.AddCopy(-dx * arm, 2.6, -dz * arm);
            Vec3d p2 = center.AddCopy(dx * arm, 2.6, dz * arm);
            Vec3d centerHigh = center.AddCopy(0, 2.6, 0);

            ParticleUtils.SpawnLine(Sapi, p1, p2, ParticleUtils.Colors.HolyGold, 10, 0.32f);

            // Each beam end gets a small particle cluster and a 1.2-block hanging line, like a
            // pan.
            for (int end = 0; end < 2; end++)
            {
                var p = end == 0 ? p1 : p2;
                Sapi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(3, 5)
                    .Color(ParticleUtils.Colors.HolyGold)
                    .Position(p.AddCopy(-0.2, -0.2, -0.2), p.AddCopy(0.2, 0.2, 0.2))
                    .Velocity(new Vec3f(-0.02f, -0.05f, -0.02f), new Vec3f(0.02f, -0.02f, 0.02f))
                    .Life(0.6f)
                    .Gravity(0f)
                    .Size(0.35f, 0.2f)
                    .Quad()
                    .Build());
                var tip = p.AddCopy(0, -1.2, 0);
                ParticleUtils.SpawnLine(Sapi, p, tip, ParticleUtils.Colors.HolyGold, 5, 0.12f);
            }
            // A vertical post from 1.4 to 2.6 above the center supports the beam.
            ParticleUtils.SpawnLine(Sapi, center.AddCopy(0, 1.4, 0), centerHigh, ParticleUtils.Colors.HolyGold, 6, 0.2f);
        }

        private void DivineSmite(EntityPlayer player, MaatStage stage)
        {
            if (Sapi == null || player == null) return;
            Vec3d playerPos = player.Pos.XYZ;
            // Draws a bolt from 16 blocks above down to about chest height of the player.
            Vec3d beamTop = playerPos.AddCopy(0f, 16f, 0f);
            Vec3d beamBottom = playerPos.AddCopy(0, 1.2, 0);
            ParticleUtils.SpawnLine(Sapi, beamTop, beamBottom, ParticleUtils.Colors.HolyGold, 16, 0.5f);
            ParticleUtils.SpawnImpact(Sapi, player, ParticleUtils.Colors.HolyGold, 12, 0.5f);
            ParticleUtils.SpawnShockwave(Sapi, playerPos, 3f, ParticleUtils.Colors.HolyGold, 20, 0.35f);

            TriggerScreenShake(2.2f, 34f, 0);
            player.ReceiveDamage(DamageHelper.Create(entity, EnumDamageType.Fire, true), ApplyDamageMultiplier(stage.exitSlamDamage));
            // The push points from the player toward the mark center, so the knockback drives the
            // player back into the circle.
            var push = markCenter - playerPos;
            push.Y = 0;
            double pushLen = push.Length();
            // Skipped when the player is within 0.1 of the center, where the direction cannot be
            // normalized reliably.
            if (pushLen > 0.1)
            {
                push = push.Mul(1d / pushLen);
                // With exitKnockback 1.2, the horizontal push has length 1.2 and the upward part
                // is 0.42.
                var knockback = new Vec3d(push.X * stage.exitKnockback, 0.35f * stage.exitKnockback, push.Z * stage.exitKnockback);
                BossBehaviorUtils.ApplyPlayerKnockback(player, knockback, 2.0);
            }
        }

        private void RemoveSlow()
        {
            if (targetPlayer != null)
            {
                targetPlayer.Stats?.Remove("walkspeed", StatCode);
                BossBehaviorUtils.UpdatePlayerWalkSpeed(targetPlayer, 0.001f);
            }
        }

        private void RegisterBossAbilityWarning(MaatStage stage)
        {
            // The warning covers windup plus duration. With the defaults that is 6.8 s.
            float warnDur = (stage.windupMs + stage.durationMs) / 1000f;
            RegisterBossAbilityWarning(
                warnDur,
                64f,
                stage.debuffNameKey,
                "maatscales",
                "Ma'at Scales",
                "⚖",
                "#FFD700",
                "bossmaatscales",
                null,
                markCenter,
                stage);
        }

        private class MaatStage : BossAbilityStage
        {
            public float radius;
            public float durationMs;
            public float windupMs;
            public float shrinkTo;
            public bool shrinkOverDuration;
            public float damagePerSecond;
            public float slowFactor;
            public float exitSlamDamage;
            public float exitKnockback;
            public int damageTickMs;
            public string animation;

            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                radius = json["radius"].AsFloat(5f);
                // duration is read in seconds and converted, while windupMs is read already in
                // milliseconds.
                durationMs = json["duration"].AsFloat(6f) * 1000f;
                windupMs = json["windupMs"].AsFloat(800f);
                shrinkTo = json["shrinkTo"].AsFloat(0.4f);
                shrinkOverDuration = json["shrinkOverDuration"].AsBool(true);
                damagePerSecond = BossDamageTuning.Float(json["damagePerSecondLevel"], json["damagePerSecond"], 20f);
                slowFactor = json["slowFactor"].AsFloat(0.4f);
                exitSlamDamage = BossDamageTuning.Float(json["exitSlamDamageLevel"], json["exitSlamDamage"], 35f);
                exitKnockback = json["exitKnockback"].AsFloat(1.2f);
                // This interval also feeds the damage formula, so changing it keeps damage per
                // second the same.
                damageTickMs = json["damageTickMs"].AsInt(500);
                // sound and soundRange are inherited stage fields that ActivateAbility passes to
                // TryPlaySound.
                sound = json["sound"].AsString("melnevio:ability/bosssoulchain");
                soundRange = json["soundRange"].AsFloat(32f);
                animation = json["animation"].AsString("cast");
            }
        }
    }
}
