/*
 * Runs a boss whirlwind ability. After a windup it repeatedly damages and slows players inside one
 * radius and pulls players farther out toward the boss, then stops after a set duration and clears
 * its slow. The stage overrides give BossAbilityBase each stage's health threshold, cooldown and
 * target range. ActivateAbility sets the shared timing fields and currentStage. OnAbilityTick
 * reads them each tick and calls ExecuteWhirlwindTick until the duration ends. EndWhirlwind,
 * reached from OnAbilityTick or StopAbility, resets the flags, walk speed and status effects.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Services;

namespace VsQuest
{
    public class EntityBehaviorBossWhirlwind : BossAbilityBase
    {
        /// <summary>
        /// Replaced wholesale by ParseStages during InitializeStages; the index passed to GetStage
        /// must stay below its count.
        /// </summary>
        private List<WhirlwindStage> stages = new List<WhirlwindStage>();
        /// <summary>
        /// Set on activation and not cleared by EndWhirlwind, so whirlwindActive decides whether it
        /// is in use.
        /// </summary>
        private WhirlwindStage currentStage;
        private bool whirlwindActive;
        /// <summary>
        /// The first value is the end of the windup; after each tick it becomes the actual tick
        /// time plus tickIntervalMs.
        /// </summary>
        private long nextTickMs;
        /// <summary>
        /// Each player UID is stored once, however many ticks hit that player, so EndWhirlwind can
        /// reset each slowed player's walk speed exactly once.
        /// </summary>
        private HashSet<string> slowedUids = new HashSet<string>();
        /// <summary>
        /// The duration counts from activation and includes the windup. With defaults of 1000 ms
        /// windup and 3500 ms duration, ticks fall near 1000, 1600, 2200, 2800 and 3400 ms, and the
        /// ability ends at 3500 ms.
        /// </summary>
        private long startNow;

        protected override string CooldownKey => LastWhirlwindKey;

        public EntityBehaviorBossWhirlwind(Entity entity) : base(entity) { }

        public override string PropertyName() => "bosswhirlwind";

        protected override void InitializeStages(JsonObject attributes)
        {
            stages = ParseStages<WhirlwindStage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;
        protected override object GetStage(int index) => stages[index];
        protected override float GetStageHealthThreshold(object stage) => ((WhirlwindStage)stage).whenHealthRelBelow;
        protected override float GetStageCooldown(object stage) => ((WhirlwindStage)stage).cooldownSeconds;
        protected override float GetMaxTargetRange(object stage) => ((WhirlwindStage)stage).pullRadius;

        protected override bool OnAbilityTick(float dt)
        {
            // Returning false reports that the ability is not running this tick.
            if (!whirlwindActive || Sapi == null || currentStage == null || !entity.Alive) return false;

            long now = Sapi.World.ElapsedMilliseconds;
            // The end check comes before the tick check, so a tick due at or after the end time
            // never runs.
            if (now >= startNow + (long)currentStage.durationMs)
            {
                EndWhirlwind();
                return false;
            }

            if (now >= nextTickMs)
            {
                ExecuteWhirlwindTick(currentStage);
                // The next tick is scheduled from the actual time rather than the planned one, so
                // late frames push later ticks back; the int cast drops fractional milliseconds.
                nextTickMs = now + (int)currentStage.tickIntervalMs;
            }

            return true;
        }

        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            var stage = stageObj as WhirlwindStage;
            if (stage == null || Sapi == null) return;

            currentStage = stage;
            // The cooldown starts when the ability begins, not when it ends.
            MarkCooldownStart();
            whirlwindActive = true;
            SetAbilityActive(true);
            startNow = Sapi.World.ElapsedMilliseconds;
            // Holding off the first tick gives players the windup time to react to the telegraph
            // below.
            nextTickMs = startNow + (int)stage.windupMs;

            TryPlayAnimation("attack");
            TryPlaySound(stage.windupSound, stage.soundRange, 0, stage.soundVolume);

            int themedColor = QuestParticleUtils.GetThemedColor(entity);
            int secondaryColor = QuestParticleUtils.GetThemedColorSecondary(entity);
            // Every telegraph effect scales with stage.radius, so larger stages give larger
            // warnings.
            QuestParticleUtils.SpawnThemedAuraRing(Sapi, entity, entity.Pos.XYZ, stage.radius * 1.2f, 24, 0.55f);
            QuestParticleUtils.SpawnThemedAuraRing(Sapi, entity, entity.Pos.XYZ, stage.radius * 0.7f, 18, 0.45f);
            ParticleUtils.SpawnSpiral(Sapi, entity.Pos.XYZ, stage.radius, 3.5f, secondaryColor, 20, 0.35f);
            ParticleUtils.SpawnPillar(Sapi, entity.Pos.XYZ, 4.0f, stage.radius * 0.2f, themedColor, 14);
            ParticleUtils.SpawnRising(Sapi, entity.Pos.XYZ, stage.radius * 0.4f, 2.0f, secondaryColor, 8, 0.3f, 0.08f);

            RegisterBossAbilityWarning(stage);
        }

        private void ExecuteWhirlwindTick(WhirlwindStage stage)
        {
            if (Sapi == null) return;

            TryPlaySound(stage.spinSound, stage.soundRange, 0, stage.soundVolume);
            TriggerScreenShake(1.0f, 20f, 0);

            float scaledDamage = ApplyDamageMultiplier(stage.damagePerTick);
            int themedColor = QuestParticleUtils.GetThemedColor(entity);
            int secondaryColor = QuestParticleUtils.GetThemedColorSecondary(entity);

            Vec3d center = entity.Pos.XYZ;
            long now = Sapi.World.ElapsedMilliseconds;
            // The spokes turn 4 radians per second of world time, so successive ticks draw them at
            // new angles.
            double angleOffset = (now / 1000.0) * 4;

            const int lineCount = 8;
            for (int i = 0; i < lineCount; i++)
            {
                // Eight spokes sit 45 degrees apart; for example, i = 2 gives π/2 plus the current
                // offset.
                double angle = (2 * Math.PI * i / lineCount) + angleOffset;
                var dx = Math.Cos(angle);
                var dz = Math.Sin(angle);
                var start = center.AddCopy(0, 1.2, 0);
                var end = center.AddCopy(dx * stage.radius, 0.8, dz * stage.radius);
                ParticleUtils.SpawnLine(Sapi, start, end, themedColor, 10, 0.32f);
                // The second, thinner line starts 0.3 blocks out along the same spoke and ends at
                // the same point.
                ParticleUtils.SpawnLine(Sapi, start.AddCopy(dx * 0.3, 0, dz * 0.3), end, secondaryColor, 8, 0.24f);
            }

            ParticleUtils.SpawnSpiral(Sapi, center, stage.radius * 0.6f, 2.5f, secondaryColor, 12, 0.30f);
            ParticleUtils.SpawnAuraRing(Sapi, center, stage.radius * 0.5f, themedColor, 14, 0.30f);
            ParticleUtils.SpawnRising(Sapi, center, stage.radius * 0.3f, 1.5f, secondaryColor, 6, 0.25f, 0.08f);

            // The same pullRadius value is passed for both range arguments.
            foreach (var player in BossBehaviorUtils.GetOnlinePlayersAround(Sapi, center, stage.pullRadius, stage.pullRadius))
            {
                if (player == null) continue;
                var pe = player.Entity;
                if (pe == null || !pe.Alive) continue;
                if (pe.Pos.Dimension != entity.Pos.Dimension) continue;

                double distSq = pe.Pos.SquareDistanceTo(center);
                // Squared distances are compared so the square root is only taken for players who
                // get pulled. Players inside radius are not pulled; ApplyRadialDamage handles them
                // instead.
                if (distSq > stage.radius * stage.radius)
                {
                    double dist = Math.Sqrt(distSq);
                    double dx = center.X - pe.Pos.X;
                    double dz = center.Z - pe.Pos.Z;
                    // Skips the division when the distance is tiny. As an example, a player 10
                    // blocks due east of the boss with pullStrength 0.35 gets a pull of (-0.35,
                    // 0.0525, 0).
                    if (dist > 0.1)
                    {
                        Vec3d pull = new Vec3d(
                            (dx / dist) * stage.pullStrength,
                            0.15f * stage.pullStrength,
                            (dz / dist) * stage.pullStrength
                        );
                        BossBehaviorUtils.ApplyPlayerKnockback(pe, pull, 0.5);
                    }
                }
            }

            // The callback runs for each player the radial damage handles; it adds an impact
            // effect and the walk-speed debuff.
            ApplyRadialDamage(center, stage.radius, scaledDamage,
                Vintagestory.API.Common.EnumDamageType.SlashingAttack, null,
                pe =>
                {
                    ParticleUtils.SpawnImpact(Sapi, pe, themedColor, 5, 0.25f);
                    if (pe.Stats != null)
                    {
                        // Writing under the fixed DebuffStatKey replaces the earlier value on each
                        // tick, so repeated hits do not stack the slow.
                        pe.Stats.Set("walkspeed", DebuffStatKey, stage.slowFactor, true);
                        BossBehaviorUtils.UpdatePlayerWalkSpeed(pe, 0.001f);
                        slowedUids.Add(pe.PlayerUID);
                    }
                });

            QuestParticleUtils.SpawnThemedAuraRing(Sapi, entity, center, stage.radius * 1.1f, 20, 0.4f);
        }

        /// <summary>
        /// An external stop goes through the same cleanup as a natural end.
        /// </summary>
        protected override void StopAbility() => EndWhirlwind();

        private void EndWhirlwind()
        {
            if (Sapi != null && entity != null)
            {
                Vec3d center = entity.Pos.XYZ;
                int themedColor = QuestParticleUtils.GetThemedColor(entity);
                int secondaryColor = QuestParticleUtils.GetThemedColorSecondary(entity);
                SpawnImpactFlourish(center, 4.5f, themedColor, secondaryColor);
            }

            // The flags are cleared even when Sapi is null, so OnAbilityTick stops regardless.
            whirlwindActive = false;
            SetAbilityActive(false);

            if (Sapi != null)
            {
                foreach (var uid in slowedUids)
                {
                    var player = QuestOnlinePlayers.GetByUid(uid);
                    if (player?.Entity?.Stats != null)
                    {
                        // Setting the keyed modifier to 0 cancels the slowFactor applied during
                        // ticks.
                        player.Entity.Stats.Set("walkspeed", DebuffStatKey, 0, true);
                        BossBehaviorUtils.UpdatePlayerWalkSpeed(player.Entity, 0.001f);
                    }
                }
                // Cleared after the loop, so the next activation starts with an empty set.
                slowedUids.Clear();

                // Uses the same 64-block range as the warning, so players who received the warning
                // lose the "bosswhirlwind" status effect.
                const float radius = 64f;
                foreach (var player in BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, radius, radius))
                {
                    if (player == null) continue;
                    StatusEffectHelper.Remove(Sapi, player.PlayerUID, "bosswhirlwind");
                }
            }
        }

        private void RegisterBossAbilityWarning(WhirlwindStage stage)
        {
            // With default values this is (1000 + 3500) / 1000 = 4.5 seconds.
            float totalTime = (stage.windupMs + stage.durationMs) / 1000f;
            RegisterBossAbilityWarning(
                totalTime,
                64f,
                stage.debuffNameKey,
                "whirlwind",
                "Whirlwind",
                "⚔",
                "#9CA3AF",
                "bosswhirlwind",
                pe => pe.Pos.SquareDistanceTo(entity.Pos.XYZ) <= 64 * 64,
                null,
                stage);
        }

        /// <summary>
        /// Holds one stage's tuning, read from JSON. Any key that is absent falls back to the
        /// default given in FromJson.
        /// </summary>
        private class WhirlwindStage : BossAbilityStage
        {
            public float radius;
            public float pullRadius;
            public float damagePerTick;
            public float windupMs;
            public float durationMs;
            public float tickIntervalMs;
            public float pullStrength;
            public float slowFactor;
            public string windupSound;
            public string spinSound;

            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                radius = json["radius"].AsFloat(5f);
                pullRadius = json["pullRadius"].AsFloat(14f);
                // BossDamageTuning.Float receives the level key, then the plain key, then 8 as the
                // default.
                damagePerTick = BossDamageTuning.Float(json["damagePerTickLevel"], json["damagePerTick"], 8f);
                windupMs = json["windupMs"].AsFloat(1000f);
                durationMs = json["durationMs"].AsFloat(3500f);
                tickIntervalMs = json["tickIntervalMs"].AsFloat(600f);
                pullStrength = json["pullStrength"].AsFloat(0.35f);
                // The default is negative, so the walkspeed modifier lowers speed while it is in
                // effect.
                slowFactor = json["slowFactor"].AsFloat(-0.2f);
                windupSound = json["windupSound"].AsString("game:sounds/effect/translocate-active");
                spinSound = json["spinSound"].AsString("game:sounds/effect/translocate-active");
                // soundRange belongs to the base stage and is overwritten here with this ability's
                // default.
                soundRange = json["soundRange"].AsFloat(32f);
            }
        }

        /// <summary>
        /// CooldownKey returns this value, so the cooldown timestamp is stored under it.
        /// </summary>
        private const string LastWhirlwindKey = "brinevan:bosswhirlwind:lastMs";
        /// <summary>
        /// Shared by the debuff set during ticks and the reset in EndWhirlwind; the two must use
        /// the same key to cancel each other.
        /// </summary>
        private const string DebuffStatKey = "brinevan:bosswhirlwind:stat";
    }
}
