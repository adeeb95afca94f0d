/*
 * Makes a boss entity lift off and hover a set height above the ground for a timed window, with
 * per-stage settings read from JSON into AscensionStage objects. Activation records the chosen
 * stage and the end time and can freeze the AI. Each ability tick then steers vertical motion
 * toward ground height plus hoverHeight and emits throttled hover particles, until the end time
 * passes or the entity dies. Stopping clears that shared state and gives the entity one downward
 * push. While the state is active, incoming damage is scaled down, and cast effects fire a start
 * burst, a pillar and a rising trail at the entity's position.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Boss verticality ability. On activation, the entity rises and hovers at a configurable
    /// height above the ground. While airborne, its AI is frozen (optional), it takes reduced
    /// damage, and particles trail it.
    /// When duration ends, it descends back to ground level.
    ///
    /// Per-stage params:
    ///   hoverHeight .............. Y offset above ground while active (default 2.5)
    ///   riseSpeed ................ Y movement per tick while rising (default 0.15)
    ///   sinkSpeed ................ Y movement per tick while descending (default 0.08)
    ///   durationSec .............. How long to hover (default 12)
    ///   damageReduction .......... 0-1 flat reduction while ascended (default 0 = no reduction)
    ///   phased ................... if true and damageReduction is not set, uses 0.35
    ///   stopAi ................... freeze AI while airborne (default true)
    ///   particleIntervalMs ....... Particle trail interval (default 250)
    ///   startParticleEffect ...... Effect on ascend start (themedShockwave, themedAuraRing, themedExplosion, aura, default "themedshockwave")
    ///   hoverParticleEffect ...... Effect while hovering (entityAura, rising, spiral, falling, embers, pillar, default "entityaura")
    ///   startParticleRadius ...... Burst radius at start (default 2.5)
    ///   hoverParticleRadius ...... Radius for hover particles (default 1.5)
    ///   hoverParticleCount ....... Particles per hover burst (default 8)
    ///   hoverParticleSize ........ Particle size (default 0.4)
    ///   hoverParticleSpread ...... Entity aura spread (default 0.5)
    ///   animation ................ Animation to play on ascend
    ///   cooldownSeconds .......... Auto-cooldown
    ///   whenHealthRelBelow ....... Health threshold
    ///   maxTargetRange ........... Max distance to target
    /// </summary>
    public class EntityBehaviorBossAscension : BossAbilityBase
    {
        public override string PropertyName() => "bossascension";

        protected override string CooldownKey => "brinevan:bossascension:lastStartMs";
        
        /// <summary>
        /// Filled by InitializeStages; the stage count and per-index lookups the base class asks
        /// for all read from this list.
        /// </summary>
        private List<AscensionStage> stages = new();
        /// <summary>
        /// Holds -1 whenever no ascension is running; ActivateAbility sets it and StopAbility
        /// resets it.
        /// </summary>
        private int activeStageIndex = -1;

        /// <summary>
        /// The stage chosen at activation. The tick, damage and stop paths read their settings from
        /// it, and a null value means nothing is hovering.
        /// </summary>
        private AscensionStage activeStage;
        private long ascensionEndMs;
        private long lastHoverParticleMs;
        private bool ascensionActive;

        public EntityBehaviorBossAscension(Entity entity) : base(entity) { }

        protected override void InitializeStages(JsonObject attributes)
        {
            stages = ParseStages<AscensionStage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;
        protected override object GetStage(int index) => stages[index];
        protected override float GetStageHealthThreshold(object stage) => ((AscensionStage)stage).whenHealthRelBelow;
        /// <summary>
        /// The configured cooldown is shortened to 70 percent, so cooldownSeconds 20 gives 14
        /// seconds.
        /// </summary>
        protected override float GetStageCooldown(object stage) => ((AscensionStage)stage).cooldownSeconds * 0.7f;
        protected override float GetMaxTargetRange(object stage) => ((AscensionStage)stage).maxTargetRange;

        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            // Bails out before the cooldown is marked, so a stage of the wrong type or a missing
            // server API leaves no cooldown behind.
            if (!(stageObj is AscensionStage stage) || Sapi == null) return;

            MarkCooldownStart();
            SetAbilityActive(true);
            ascensionActive = true;
            activeStage = stage;
            activeStageIndex = stageIndex;
            // The window is at least one second. durationSec 12 ends 12000 ms after now, while 0.5
            // or a negative value still gives 1000 ms.
            ascensionEndMs = Sapi.World.ElapsedMilliseconds + (long)Math.Max(1000f, stage.durationSec * 1000f);
            // Resetting to zero lets the first tick after activation emit hover particles at once,
            // since the interval check in SpawnHoverParticles compares against this value.
            lastHoverParticleMs = 0;

            if (stage.stopAi)
            {
                BossBehaviorUtils.StopAiAndFreeze(entity);
            }

            TryPlaySound(stage.sound, stage.soundRange, stage.soundStartMs, stage.soundVolume);
            TryPlayAnimation(stage.animation);
            TriggerScreenShake(stage.screenShake, stage.screenShakeRange, 0);
        }

        protected override bool OnAbilityTick(float dt)
        {
            // Returns false, which ends the hover, when the state was cleared, the server API or
            // entity is gone, or the entity has died.
            if (!ascensionActive || activeStage == null || Sapi == null || entity == null || !entity.Alive)
                return false;

            long now = Sapi.World.ElapsedMilliseconds;
            // The end time is compared against the same world clock that ActivateAbility used to
            // set it.
            if (now >= ascensionEndMs) return false;

            MaintainHover(activeStage);
            SpawnHoverParticles(activeStage, now);

            return true;
        }

        protected override void StopAbility()
        {
            var stage = activeStage;
            // The stage is read before activeStage is cleared below, because the sink speed would
            // otherwise be lost. With no stage it falls back to the 0.08 default.
            float sinkSpeed = stage?.sinkSpeed ?? 0.08f;

            ascensionActive = false;
            SetAbilityActive(false);
            activeStage = null;
            activeStageIndex = -1;

            // Smooth descent: set downward velocity
            if (entity != null)
            {
                // Only this one downward velocity is set when stopping, and nothing in this class
                // keeps applying it afterwards.
                entity.Pos.Motion.Y = -sinkSpeed;
            }
        }

        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            // The base handling runs first, and the reduction is then applied to whatever damage
            // it leaves.
            base.OnEntityReceiveDamage(damageSource, ref damage);

            if (ascensionActive && activeStage != null && activeStage.damageReduction > 0f && damage > 0f)
            {
                // With reduction 0.35, a 10-damage hit becomes 6.5. Zero or negative reductions
                // and non-positive damage are left unchanged.
                damage *= (1f - activeStage.damageReduction);
            }
        }

        protected override void PlayCastEffects(object stage, int stageIndex)
        {
            base.PlayCastEffects(stage, stageIndex);
            if (Sapi == null || entity == null || !(stage is AscensionStage ascensionStage)) return;

            int color = QuestParticleUtils.GetThemedColor(entity);
            int secondary = QuestParticleUtils.GetThemedColorSecondary(entity);
            Vec3d center = entity.Pos.XYZ;

            // Start burst
            string startEffect = ascensionStage.startParticleEffect?.ToLowerInvariant() ?? "themedshockwave";
            switch (startEffect)
            {
                case "themedshockwave":
                    QuestParticleUtils.SpawnThemedShockwave(Sapi, entity, center, ascensionStage.startParticleRadius, 20, 0.4f);
                    break;
                case "themedauraring":
                    QuestParticleUtils.SpawnThemedAuraRing(Sapi, entity, center, ascensionStage.startParticleRadius, 18, 0.35f);
                    break;
                case "themedexplosion":
                    QuestParticleUtils.SpawnThemedExplosion(Sapi, entity, center, ascensionStage.startParticleRadius, 2);
                    break;
                case "aura":
                case "entityaura":
                    ParticleUtils.SpawnEntityAura(Sapi, entity, color, 12, 0.4f, 0.6f);
                    break;
                default:
                    QuestParticleUtils.SpawnThemedShockwave(Sapi, entity, center, ascensionStage.startParticleRadius, 20, 0.4f);
                    break;
            }

            // Pillar effect from ground to hover height
            ParticleUtils.SpawnPillar(Sapi, center, ascensionStage.hoverHeight, 0.8f, secondary, 16);

            // Rising spiral to indicate upward movement
            ParticleUtils.SpawnRising(Sapi, center, ascensionStage.startParticleRadius * 0.5f, ascensionStage.hoverHeight, color, 12, 0.35f, ascensionStage.riseSpeed * 0.8f);
        }

        /// <summary>
        /// Scans the block column under the entity, starting at its own block, for the first block
        /// whose top face is solid, and returns the Y just above it.
        /// </summary>
        private double FindGroundY()
        {
            if (Sapi == null) return entity.Pos.Y;

            var blockAccessor = Sapi.World.BlockAccessor;
            int x = (int)entity.Pos.X;
            int y = (int)entity.Pos.Y;
            int z = (int)entity.Pos.Z;

            // Check up to 20 blocks below for solid ground
            for (int checkY = y; checkY > y - 20; checkY--)
            {
                // Stops at the bottom of the world instead of querying negative Y.
                if (checkY < 0) break;
                var block = blockAccessor.GetBlock(new BlockPos(x, checkY, z, entity.Pos.Dimension));
                if (block != null && block.SideSolid[BlockFacing.UP.Index])
                {
                    return checkY + 1; // Top of the solid block
                }
            }

            return entity.Pos.Y; // Fallback: current Y
        }

        /// <summary>
        /// Runs every tick and sets vertical motion proportional to the remaining distance, so the
        /// entity slows as it nears the target height.
        /// </summary>
        private void MaintainHover(AscensionStage stage)
        {
            double groundY = FindGroundY();
            // With ground 62 and the default hoverHeight 2.5, the target is 64.5.
            double targetY = groundY + stage.hoverHeight;
            double currentY = entity.Pos.Y;
            double distToTarget = targetY - currentY;

            // A 0.1 dead band on either side of the target keeps the entity from jittering around
            // it.
            if (distToTarget > 0.1)
            {
                // Rising phase
                double newVelY = Math.Min(stage.riseSpeed, distToTarget * 0.25);
                // The 0.01 floor keeps the entity moving upward even when riseSpeed is zero or
                // negative.
                entity.Pos.Motion.Y = Math.Max(newVelY, 0.01);
            }
            else if (distToTarget < -0.1)
            {
                // Falling phase (shouldn't happen during hover, but just in case)
                double newVelY = Math.Max(-(double)stage.sinkSpeed, distToTarget * 0.15);
                entity.Pos.Motion.Y = newVelY;
            }
            else
            {
                // Stable hover
                entity.Pos.Motion.Y = 0;
            }

            // Reduce horizontal movement while hovering if AI is frozen
            if (stage.stopAi)
            {
                // Repeated every tick, this damping shrinks horizontal drift to about 43 percent
                // after ten ticks.
                entity.Pos.Motion.X *= 0.92f;
                entity.Pos.Motion.Z *= 0.92f;
            }
        }

        private void SpawnHoverParticles(AscensionStage stage, long now)
        {
            // This throttles bursts to one per particleIntervalMs of world time.
            if (now - lastHoverParticleMs < (long)stage.particleIntervalMs) return;
            lastHoverParticleMs = now;

            int color = QuestParticleUtils.GetThemedColor(entity);
            Vec3d center = entity.Pos.XYZ;

            string hoverEffect = stage.hoverParticleEffect?.ToLowerInvariant() ?? "entityaura";
            switch (hoverEffect)
            {
                case "entityaura":
                    // The count is a float in the stage and is truncated here, so 8.9 gives 8
                    // particles.
                    ParticleUtils.SpawnEntityAura(Sapi, entity, color, (int)stage.hoverParticleCount, stage.hoverParticleSize, stage.hoverParticleSpread);
                    break;
                case "rising":
                    ParticleUtils.SpawnRising(Sapi, center, stage.hoverParticleRadius, 1.5f, color, (int)stage.hoverParticleCount, 0.3f, 0.06f);
                    break;
                case "spiral":
                    ParticleUtils.SpawnSpiral(Sapi, center, stage.hoverParticleRadius, 2f, color, (int)stage.hoverParticleCount, 0.3f);
                    break;
                case "falling":
                    ParticleUtils.SpawnFalling(Sapi, center, stage.hoverParticleRadius, 1.5f, color, (int)stage.hoverParticleCount, 0.25f);
                    break;
                case "embers":
                    ParticleUtils.SpawnEmbers(Sapi, center, stage.hoverParticleRadius, (int)stage.hoverParticleCount, 0.2f);
                    break;
                case "pillar":
                    ParticleUtils.SpawnPillar(Sapi, center, 2f, stage.hoverParticleRadius, color, (int)stage.hoverParticleCount);
                    break;
                // Unknown names fall back to the entity aura. A null name already becomes
                // "entityaura" above.
                default:
                    ParticleUtils.SpawnEntityAura(Sapi, entity, color, (int)stage.hoverParticleCount, stage.hoverParticleSize, stage.hoverParticleSpread);
                    break;
            }
        }

        /// <summary>
        /// Per-stage settings. The field initializers repeat the FromJson defaults, so any change
        /// to a default has to be made in both places.
        /// </summary>
        private class AscensionStage : BossAbilityStage
        {
            public float hoverHeight = 2.5f;
            public float riseSpeed = 0.15f;
            public float sinkSpeed = 0.08f;
            public float durationSec = 12f;
            public float damageReduction = 0f;
            public bool stopAi = true;
            public float particleIntervalMs = 250f;
            public string startParticleEffect = "themedshockwave";
            public string hoverParticleEffect = "entityaura";
            public float startParticleRadius = 2.5f;
            public float hoverParticleRadius = 1.5f;
            public float hoverParticleCount = 8f;
            public float hoverParticleSize = 0.4f;
            public float hoverParticleSpread = 0.5f;
            public string animation = "";

            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                hoverHeight = json["hoverHeight"].AsFloat(2.5f);
                riseSpeed = json["riseSpeed"].AsFloat(0.15f);
                sinkSpeed = json["sinkSpeed"].AsFloat(0.08f);
                durationSec = json["durationSec"].AsFloat(12f);
                damageReduction = json["damageReduction"].AsFloat(0f);
                // "phased" only matters when damageReduction is absent from the JSON. An explicit
                // damageReduction of 0 together with phased true keeps 0.
                if (json["phased"].AsBool(false) && !json["damageReduction"].Exists) damageReduction = 0.35f;
                stopAi = json["stopAi"].AsBool(true);
                particleIntervalMs = json["particleIntervalMs"].AsFloat(250f);
                startParticleEffect = json["startParticleEffect"].AsString("themedshockwave");
                hoverParticleEffect = json["hoverParticleEffect"].AsString("entityaura");
                startParticleRadius = json["startParticleRadius"].AsFloat(2.5f);
                hoverParticleRadius = json["hoverParticleRadius"].AsFloat(1.5f);
                hoverParticleCount = json["hoverParticleCount"].AsFloat(8f);
                hoverParticleSize = json["hoverParticleSize"].AsFloat(0.4f);
                hoverParticleSpread = json["hoverParticleSpread"].AsFloat(0.5f);
                animation = json["animation"].AsString("");
                // Unless the HUD duration is set on its own, it follows the hover duration.
                if (!json["hudDurationSec"].Exists)
                {
                    hudDurationSec = durationSec;
                }
            }
        }
    }
}
