/*
 * A boss ability that fires several flat beams out from the boss and sweeps them around it for a
 * fixed time, with optional speeding up or slowing down. ActivateAbility records the timeline
 * (start, windup end, ability end), aims the first beam at the target and shows preview lines.
 * OnAbilityTick then moves the session forward. Until the windup ends it only redraws previews.
 * After that it rotates the beams, spawns their particles and, on damage ticks, hurts and slows
 * players caught in them. The session lives in activeStage and the timing fields. StopAbility
 * tears it down: it removes the warning debuff and the walk-speed slow, stops the loop sound and
 * halts the boss's movement.
 */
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
    /// <summary>
    /// Boss behavior: Solar Prism sweeping beams.
    /// Creates several rotating energy beams emanating from the boss that can accelerate.
    /// </summary>
    public class EntityBehaviorBossSolarPrism : BossAbilityBase
    {
        private const string LastSolarPrismKey = "brinevan:bosssolarprism:lastMs";
        /// <summary>
        /// Name of the walk-speed modifier; setting it and removing it must use this same code.
        /// </summary>
        private const string StatCode = "brinevan:solarprism";

        private List<PrismStage> stages = new List<PrismStage>();

        // Active beam session
        private PrismStage activeStage;
        private long activeStartMs;
        /// <summary>
        /// Windup end and ability end are absolute times on the world clock; the defaults give
        /// start + 1200 ms and start + 15200 ms.
        /// </summary>
        private long windupEndMs;
        private long abilityEndMs;
        /// <summary>
        /// Angle of beam 0 in radians around the vertical axis; the other beams follow at fixed
        /// offsets from it.
        /// </summary>
        private double baseAngle;
        /// <summary>
        /// In degrees per second; starts at rotationSpeed and changes by rotationAcceleration.
        /// </summary>
        private float currentRotationSpeed;
        private bool isWindingUp;
        /// <summary>
        /// Shared by the windup previews (every 200 ms) and the firing-phase glow ring (every 300
        /// ms).
        /// </summary>
        private long lastRingMs;
        /// <summary>
        /// Zero means no damage tick yet; the first firing tick sets it to the current time, so the
        /// damage interval counts from the end of the windup.
        /// </summary>
        private long lastDamageTickMs;
        /// <summary>
        /// Limits beam particles to one burst per 100 ms, whatever the tick rate.
        /// </summary>
        private long lastBeamFxMs;

        // Players that received the slow modifier, so it can be removed even out of range.
        private readonly HashSet<string> slowedPlayerUids = new HashSet<string>();

        // Positional looping sound driver for continuous buzz during beam up-time.
        private readonly BossBehaviorUtils.LoopSound loopSoundPlayer = new BossBehaviorUtils.LoopSound();

        protected override string CooldownKey => LastSolarPrismKey;

        public EntityBehaviorBossSolarPrism(Entity entity) : base(entity) { }

        public override string PropertyName() => "bosssolarprism";

        // Dealing damage whenever an ability session is active (rotating and not winding up).
        public override bool IsDealingDamage => activeStage != null && !isWindingUp;

        /// <summary>
        /// Stops a second cast from starting while one runs, and a boss clone never starts this
        /// ability.
        /// </summary>
        protected override bool ShouldCheckAbility()
        {
            return !IsAbilityActive && !IsBossClone;
        }

        protected override void InitializeStages(JsonObject attributes)
        {
            stages = ParseStages<PrismStage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;
        protected override object GetStage(int index) => stages[index];
        protected override float GetStageHealthThreshold(object stage) => ((PrismStage)stage).whenHealthRelBelow;
        protected override float GetStageCooldown(object stage) => ((PrismStage)stage).cooldownSeconds;
        protected override float GetMaxTargetRange(object stage) => ((PrismStage)stage).maxTargetRange;

        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            // Returns before the cooldown starts when the stage type, the server API or the entity
            // is missing.
            if (!(stageObj is PrismStage stage) || Sapi == null || entity == null) return;

            MarkCooldownStart();

            // Start active ability
            activeStage = stage;
            activeStartMs = Sapi.World.ElapsedMilliseconds;
            // With the defaults the windup ends 1200 ms after the start and the ability ends 1200
            // + 14 × 1000 = 15200 ms after it.
            windupEndMs = activeStartMs + (long)stage.windupMs;
            abilityEndMs = windupEndMs + (long)(stage.durationSec * 1000f);
            // With windupMs at 0 the session starts straight in the firing phase, and
            // IsDealingDamage is true at once.
            isWindingUp = stage.windupMs > 0f;
            lastRingMs = activeStartMs;
            // Reset so that OnAbilityTick starts the damage interval afresh for this session.
            lastDamageTickMs = 0;

            // Calculate starting base angle pointing towards target
            Vec3d bossPos = entity.Pos.XYZ;
            Vec3d dir = BossBehaviorUtils.GetFlatAimDirection(bossPos, target);
            // atan2(z, x) matches the (cos, 0, sin) direction used for the beams, so beam 0 starts
            // pointing at the target.
            baseAngle = Math.Atan2(dir.Z, dir.X);
            currentRotationSpeed = stage.rotationSpeed;

            // Play animation
            TryPlayAnimation(stage.animation);
            if (stage.immobile)
            {
                BossBehaviorUtils.StopAiAndFreeze(entity);
            }

            // Pre-charge lines
            if (isWindingUp)
            {
                // Beam b sits b steps from beam 0; 3 beams at 120° cover the whole circle.
                float angleStepRad = stage.beamSeparationDeg * GameMath.DEG2RAD;
                for (int b = 0; b < stage.beamCount; b++)
                {
                    double a = baseAngle + b * angleStepRad;
                    double cos = Math.Cos(a);
                    double sin = Math.Sin(a);
                    Vec3d beamDir = new Vec3d(cos, 0, sin);
                    
                    // Spawn preview beam particle line
                    Vec3d end = new Vec3d(bossPos.X + beamDir.X * stage.beamRange, bossPos.Y + 1.5, bossPos.Z + beamDir.Z * stage.beamRange);
                    ParticleUtils.SpawnLine(Sapi, bossPos, end, ParticleUtils.Colors.LightningBlue, 10, 0.22f);
                }

                ParticleUtils.SpawnPillar(Sapi, bossPos, 7.0f, 2.5f, ParticleUtils.Colors.HolyGold, 20);
            }

            RegisterBossAbilityWarning(stage);
            // Marked active only after all session fields are set.
            SetAbilityActive(true);
        }

        protected override bool OnAbilityTick(float dt)
        {
            // Returning false ends the session; this happens when the boss is gone or dead or no
            // stage is active.
            if (Sapi == null || activeStage == null || entity == null || !entity.Alive) return false;

            long now = Sapi.World.ElapsedMilliseconds;
            // Once the recorded end time has passed the session stops, whatever the state of the
            // beams.
            if (now > abilityEndMs) return false;

            PrismStage stage = activeStage;
            if (stage.immobile)
            {
                // Re-applied on every tick so the boss stays in place for the whole session.
                BossBehaviorUtils.StopAiAndFreeze(entity);
            }

            Vec3d bossPos = entity.Pos.XYZ;
            float angleStepRad = stage.beamSeparationDeg * GameMath.DEG2RAD;

            if (stage.faceBeams && entity is EntityAgent orientableAgent)
            {
                // WrapAngle keeps the yaw within −π..π, because baseAngle keeps growing as the
                // beams turn.
                entity.Pos.Yaw = (float)WrapAngle(baseAngle);
                orientableAgent.BodyYaw = entity.Pos.Yaw;
            }

            if (now < windupEndMs)
            {
                // Wind up phase: no damage, only preview lines
                if (now - lastRingMs >= 200L)
                {
                    lastRingMs = now;
                    for (int b = 0; b < stage.beamCount; b++)
                    {
                        double a = baseAngle + b * angleStepRad;
                        double cos = Math.Cos(a);
                        double sin = Math.Sin(a);
                        Vec3d beamDir = new Vec3d(cos, 0, sin);
                        Vec3d end = new Vec3d(bossPos.X + beamDir.X * stage.beamRange, bossPos.Y + 1.5, bossPos.Z + beamDir.Z * stage.beamRange);
                        ParticleUtils.SpawnLine(Sapi, bossPos, end, ParticleUtils.Colors.LightningBlue, 8, 0.2f);
                    }
                }
                // The windup deals no damage and does not rotate the beams.
                return true;
            }

            // Wind up is complete - if we just finished winding up, trigger the main firing sound
            if (isWindingUp)
            {
                isWindingUp = false;
                TryPlaySound(stage.sound, stage.soundRange, 0, stage.soundVolume);
                StartLoop(stage);
                TriggerScreenShake(1.5f, 32f);
                QuestParticleUtils.SpawnThemedExplosion(Sapi, entity, bossPos, 2.5f, 2);
            }

            // Apply acceleration
            float dtClamped = Math.Min(dt, 0.25f); // prevent massive jump on server lags
            // The speed changes by the acceleration times the clamped tick time, then stops at
            // rotationSpeedEnd when one is set; 0 means no limit. For example, speed 8 with
            // acceleration 2 over 0.25 s becomes 8.5, and the beams then turn 8.5 × 0.25 ≈ 2.1°
            // that tick.
            if (stage.rotationAcceleration != 0f)
            {
                currentRotationSpeed += stage.rotationAcceleration * dtClamped;
                if (stage.rotationSpeedEnd != 0f)
                {
                    if (stage.rotationAcceleration > 0f)
                        currentRotationSpeed = Math.Min(currentRotationSpeed, stage.rotationSpeedEnd);
                    else
                        currentRotationSpeed = Math.Max(currentRotationSpeed, stage.rotationSpeedEnd);
                }
            }

            // Rotate
            baseAngle += currentRotationSpeed * dtClamped * GameMath.DEG2RAD;

            // Ensure at least one beam
            int beamCountActual = Math.Max(1, stage.beamCount);

            // Damage tick
            bool doDamageTick = false;
            float dmgTickSec = 0f;
            // Starts the damage interval on the first firing tick.
            if (lastDamageTickMs == 0) lastDamageTickMs = now;
            // Asks for a damage tick on an 800 ms interval; dmgTickSec receives the seconds it
            // reports.
            if (TryDamageTick(ref lastDamageTickMs, now, 800f, out dmgTickSec))
            {
                doDamageTick = true;
            }

            // Damage scales with the tick length; for example 12 per second over 0.8 s gives 9.6
            // before the multiplier.
            float beamDamage = doDamageTick ? ApplyDamageMultiplier(stage.damagePerSecond * dmgTickSec) : 0f;

            // One set is shared by every beam in this tick, so DamagePlayersInBeam can skip a
            // player another beam already hit; no set is made when there is no damage this tick.
            HashSet<string> alreadyHit = doDamageTick ? new HashSet<string>() : null;
            // The firing phase uses at least one beam even when beamCount is 0 or less, while the
            // previews use beamCount as it stands.
            bool shouldSpawnBeamFx = now - lastBeamFxMs >= 100L;
            if (shouldSpawnBeamFx) lastBeamFxMs = now;

            // Render/apply damage for each beam
            for (int b = 0; b < beamCountActual; b++)
            {
                double a = baseAngle + b * angleStepRad;
                double cos = Math.Cos(a);
                double sin = Math.Sin(a);
                Vec3d beamDir = new Vec3d(cos, 0, sin);

                // Both ends sit 1.8 above the boss, so the firing beams run level.
                Vec3d start = new Vec3d(bossPos.X, bossPos.Y + 1.8, bossPos.Z);
                Vec3d end = new Vec3d(bossPos.X + beamDir.X * stage.beamRange, bossPos.Y + 1.8, bossPos.Z + beamDir.Z * stage.beamRange);

                // Visuals
                if (shouldSpawnBeamFx)
                {
                    int beamParticleCount = Math.Max(12, (int)stage.beamRange);
                    ParticleUtils.SpawnLine(Sapi, start, end, ParticleUtils.Colors.Holy, beamParticleCount, 0.45f);
                    ParticleUtils.SpawnLine(Sapi, start, end, ParticleUtils.Colors.LightningBlue, Math.Max(8, (int)(stage.beamRange * 0.8f)), 0.3f);
                }

                // Damage
                if (doDamageTick)
                {
                    // The callback runs for each player the beam hits and adds the slow when
                    // slowFactor is positive.
                    DamagePlayersInBeam(bossPos, beamDir, stage.beamRange, stage.beamWidth, beamDamage,
                        EnumDamageType.Fire, stage.hitSound, alreadyHit, pe =>
                        {
                            if (stage.slowFactor > 0f)
                            {
                                // The slow is a named stat modifier, so applying it again
                                // overwrites rather than stacks. It is removed only in
                                // StopAbility, and is not saved with a player who logs out.
                                pe.Stats.Set("walkspeed", StatCode, -stage.slowFactor, false);
                                // Recorded so StopAbility can remove the slow even after the
                                // player has left the 64-block radius.
                                slowedPlayerUids.Add(pe.PlayerUID);
                                // Copies the blended stat into walkSpeed so the modifier takes
                                // effect.
                                pe.walkSpeed = pe.Stats.GetBlended("walkspeed");
                            }
                        });
                }
            }

            // Central reactor glow
            if (now - lastRingMs >= 300L)
            {
                lastRingMs = now;
                // Glow ring every 300 ms, using the same timestamp as the windup previews.
                ParticleUtils.SpawnAuraRing(Sapi, bossPos, 2.5f, ParticleUtils.Colors.HolyGold, 14, 0.35f);
            }

            return true;
        }

        /// <summary>
        /// Clears the players near the boss first, then every UID in slowedPlayerUids, so players
        /// who walked away also lose the slow.
        /// </summary>
        protected override void StopAbility()
        {
            if (Sapi != null)
            {
                const float range = 64f;
                IServerPlayer[] playersAround = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, range, range);
                foreach (IServerPlayer serverPlayer in playersAround)
                {
                    if (serverPlayer == null) continue;
                    // PropertyName() is the debuff id used when the warning was registered, so the
                    // same status is removed.
                    StatusEffectHelper.Remove(Sapi, serverPlayer.PlayerUID, PropertyName());
                    var pe = serverPlayer.Entity;
                    if (pe?.Stats != null)
                    {
                        pe.Stats.Remove("walkspeed", StatCode);
                        pe.walkSpeed = pe.Stats.GetBlended("walkspeed");
                    }
                }
            }
            RemoveWalkspeedFrom(slowedPlayerUids, StatCode);

            // With activeStage cleared, IsDealingDamage is false and OnAbilityTick returns false.
            activeStage = null;
            isWindingUp = false;
            loopSoundPlayer.Stop();
            if (entity != null)
            {
                // Zeroes any leftover motion and cancels movement controls after the freeze.
                entity.Pos.Motion?.Set(0, 0, 0);
                if (entity is EntityAgent agent)
                {
                    agent.Controls.StopAllMovement();
                }
            }
        }

        private void RegisterBossAbilityWarning(PrismStage stage)
        {
            // With the defaults the warning lasts (1200 + 14000) / 1000 = 15.2 s, covering the
            // windup and the firing.
            float endTimeSec = (stage.windupMs + (stage.durationSec * 1000f)) / 1000f;
            // Uses the stage's maxTargetRange with no predicate, unlike the fixed 64-block filter
            // used when clearing.
            RegisterBossAbilityWarning(
                endTimeSec,
                stage.maxTargetRange,
                stage.debuffNameKey,
                effect: "solar-prism",
                abilityName: "Solar Prism",
                icon: "☀",
                color: "#60A5FA",
                debuffId: PropertyName(),
                predicate: null,
                optionalBehavior: null,
                stage);
        }

        private void StartLoop(PrismStage stage)
        {
            // loopSound defaults to null, so no loop plays unless a stage sets one.
            if (Sapi == null || string.IsNullOrWhiteSpace(stage.loopSound)) return;
            loopSoundPlayer.Start(Sapi, entity, stage.loopSound, stage.loopSoundRange, stage.loopSoundIntervalMs, stage.soundVolume);
        }

        private static double WrapAngle(double angle)
        {
            // IEEERemainder gives a value in −π..π; for example 7 rad becomes 7 − 2π ≈ 0.72.
            return Math.IEEERemainder(angle, Math.PI * 2.0);
        }

        /// <summary>
        /// One configured stage, with defaults used for any missing key.
        /// </summary>
        private class PrismStage : BossAbilityStage
        {
            public float beamRange;
            public float beamWidth;
            public float rotationSpeed;
            public float rotationSpeedEnd;
            public float rotationAcceleration;
            public float damagePerSecond;
            public float durationSec;
            public float windupMs;

            public int beamCount;
            public float beamSeparationDeg;
            public float slowFactor;

            public string loopSound;
            public float loopSoundRange;
            public int loopSoundIntervalMs;
            public string hitSound;
            public string animation;
            public bool faceBeams;
            public bool immobile;

            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                beamRange = json["beamRange"].AsFloat(22f);
                beamWidth = json["beamWidth"].AsFloat(20f);
                rotationSpeed = json["rotationSpeed"].AsFloat(8f);
                // 0 means no target speed, so the rotation speed is not capped.
                rotationSpeedEnd = json["rotationSpeedEnd"].AsFloat(0f);
                rotationAcceleration = json["rotationAcceleration"].AsFloat(0f);
                damagePerSecond = BossDamageTuning.Float(json["damagePerSecondLevel"], json["damagePerSecond"], 12f);
                durationSec = json["durationSec"].AsFloat(14f);
                windupMs = json["windupMs"].AsFloat(1200f);

                // With the default separation the 3 beams are evenly spread around the boss.
                beamCount = json["beamCount"].AsInt(3);
                beamSeparationDeg = json["beamSeparationDeg"].AsFloat(120f);
                slowFactor = json["slowFactor"].AsFloat(0.2f);
                sound = json["sound"].AsString("effect/translocate-idle");
                soundRange = json["soundRange"].AsFloat(36f);
                loopSound = json["loopSound"].AsString(null);
                loopSoundRange = json["loopSoundRange"].AsFloat(36f);
                loopSoundIntervalMs = json["loopSoundIntervalMs"].AsInt(1000);
                hitSound = json["hitSound"].AsString("game:sounds/player/projectilehit");
                animation = json["animation"].AsString("cast");
                faceBeams = json["faceBeams"].AsBool(true);
                immobile = json["immobile"].AsBool(true);

                // Derives the acceleration when only an end speed is given, so the beams reach it
                // as the firing time ends. For example, 8 to 40 over 14 s gives 32 / 14 ≈ 2.29
                // degrees per second per second. The 0.1 floor avoids dividing by zero, and the
                // windup is not counted.
                if (rotationSpeedEnd != 0f && rotationAcceleration == 0f)
                {
                    rotationAcceleration = (rotationSpeedEnd - rotationSpeed) / Math.Max(0.1f, durationSec);
                }
            }
        }
    }
}
