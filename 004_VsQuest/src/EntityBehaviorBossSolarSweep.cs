/*
 * Runs a boss attack that first telegraphs a beam toward the target's flat aim direction, then
 * sweeps a horizontal beam around the boss that damages players it crosses and leaves burning
 * ember patches behind it. ActivateAbility fixes the timeline, the starting angle and speed, and
 * shows the telegraph. OnAbilityTick then plays wind-up effects, fires a one-time start burst,
 * turns the beam, and runs visuals, embers and beam damage on separate millisecond timers. It
 * returns false once the end time passes or the boss dies. StopAbility clears the HUD entry on
 * nearby players, the embers and the loop sound.
 */
using ArcanumLib.Particles;
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest;

namespace VsQuest
{
    /// <summary>
    /// Solar Sweep — a horizontal beam that rotates in place for a duration,
    /// leaving burning embers behind it.
    /// </summary>
    public class EntityBehaviorBossSolarSweep : BossAbilityBase
    {
        private const string LastSolarSweepKey = "brinevan:bosssolarsweep:lastMs";
        protected override string CooldownKey => LastSolarSweepKey;

        private List<SolarSweepStage> stages = new List<SolarSweepStage>();

        /// <summary>
        /// Non-null only while a sweep runs; IsDealingDamage and every tick read their settings
        /// from it.
        /// </summary>
        private SolarSweepStage? activeStage;
        private long activeStartMs;
        private long windupEndMs;
        private long abilityEndMs;
        /// <summary>
        /// Beam heading in the XZ plane, turned into a direction as (cos, 0, sin), so it starts as
        /// Atan2(aim.Z, aim.X) to match.
        /// </summary>
        private double currentAngle;            // radians
        private float currentRotationSpeed;     // deg/sec, mutable for acceleration
        private bool isWindingUp;
        /// <summary>
        /// Shared by the wind-up telegraph timer and the ember timer, so the first embers come one
        /// ember interval after the last telegraph pulse.
        /// </summary>
        private long lastEmberSpawnMs;
        /// <summary>
        /// Zero means unseeded; the first active tick sets it to now, so the first beam hit waits a
        /// full tick interval.
        /// </summary>
        private long lastDamageTickMs;
        private BossEmberTracker? emberTracker;
        private long lastBeamFxMs;

        private readonly BossBehaviorUtils.LoopSound loopSoundPlayer = new BossBehaviorUtils.LoopSound();

        public EntityBehaviorBossSolarSweep(Entity entity) : base(entity) { }

        public override string PropertyName() => "bosssolarsweep";

        /// <summary>
        /// The wind-up counts as harmless; only the spinning phase reports damage.
        /// </summary>
        public override bool IsDealingDamage => activeStage != null && !isWindingUp;

        /// <summary>
        /// Clones never start this ability, and a running sweep is not restarted.
        /// </summary>
        protected override bool ShouldCheckAbility() => !IsAbilityActive && !IsBossClone;

        protected override void InitializeStages(JsonObject attributes)
        {
            stages = ParseStages<SolarSweepStage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;
        protected override object GetStage(int index) => stages[index];

        protected override float GetStageHealthThreshold(object stage) => ((SolarSweepStage)stage).whenHealthRelBelow;
        protected override float GetStageCooldown(object stage) => ((SolarSweepStage)stage).cooldownSeconds;
        protected override float GetMaxTargetRange(object stage) => ((SolarSweepStage)stage).maxTargetRange;

        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            // Bails out before the cooldown is marked, so a wrong stage type or missing server or
            // entity costs no cooldown.
            if (stageObj is not SolarSweepStage stage || Sapi == null || entity == null) return;

            MarkCooldownStart();

            activeStage = stage;
            activeStartMs = Sapi.World.ElapsedMilliseconds;
            // Timeline with the defaults: wind-up ends 1500 ms after start and the sweep runs
            // 15000 ms more, so the ability ends at 16500 ms.
            windupEndMs = activeStartMs + (long)stage.windupMs;
            abilityEndMs = windupEndMs + (long)(stage.durationSec * 1000f);
            // With a zero wind-up this stays false, so the start burst, sound and loop in
            // OnAbilityTick are skipped.
            isWindingUp = stage.windupMs > 0f;
            lastEmberSpawnMs = activeStartMs;
            lastDamageTickMs = 0;
            emberTracker = new BossEmberTracker(Sapi, entity);

            Vec3d center = entity.Pos.XYZ;
            Vec3d aimDir = BossBehaviorUtils.GetFlatAimDirection(center, target);
            currentAngle = Math.Atan2(aimDir.Z, aimDir.X);
            currentRotationSpeed = stage.rotationSpeed;

            TryPlayAnimation(stage.animation);

            if (stage.immobile)
            {
                BossBehaviorUtils.StopAiAndFreeze(entity);
            }

            // Telegraph line along the starting heading, so players see where the beam will first
            // point.
            if (isWindingUp)
            {
                Vec3d endPos = new Vec3d(center.X + aimDir.X * stage.beamRange, center.Y + 1.5, center.Z + aimDir.Z * stage.beamRange);
                ParticleUtils.SpawnLine(Sapi, center, endPos, ParticleUtils.Colors.Holy, 18, 0.45f);
                ParticleUtils.SpawnLine(Sapi, center, endPos, ParticleUtils.Colors.HolyGold, 14, 0.35f);
                ParticleUtils.SpawnPillar(Sapi, center, 8f, 3f, ParticleUtils.Colors.HolyGold, 26);
                ParticleUtils.SpawnSpiral(Sapi, center, stage.beamRange * 0.15f, 4f, ParticleUtils.Colors.Holy, 16, 0.35f);
                ParticleUtils.SpawnAuraRing(Sapi, center, 3f, ParticleUtils.Colors.HolyGold, 16, 0.35f);
            }

            // Warning and active flag are set last, after the timeline and angle are ready for the
            // first tick.
            RegisterBossAbilityWarning(stage);
            SetAbilityActive(true);
        }

        protected override bool OnAbilityTick(float dt)
        {
            if (Sapi == null || activeStage == null || entity == null || !entity.Alive) return false;

            long now = Sapi.World.ElapsedMilliseconds;
            // Returning false here ends the ability once the sweep time has run out.
            if (now > abilityEndMs)
            {
                return false;
            }

            // Freezing again every tick keeps the boss pinned even if AI or knockback moves it
            // during the channel.
            if (activeStage.immobile)
            {
                BossBehaviorUtils.StopAiAndFreeze(entity);
            }

            Vec3d center = entity.Pos.XYZ;

            // WrapAngle keeps the yaw in [-π, π]; the body yaw copies it so model and beam turn
            // together.
            if (activeStage.faceBeam && entity is EntityAgent agentE)
            {
                entity.Pos.Yaw = (float)WrapAngle(currentAngle);
                agentE.BodyYaw = entity.Pos.Yaw;
            }

            // During wind-up the heading does not change; the telegraph is redrawn at most every
            // 200 ms and nothing is damaged.
            if (now < windupEndMs)
            {
                if (now - lastEmberSpawnMs >= 200)
                {
                    lastEmberSpawnMs = now;
                    Vec3d aim0 = new Vec3d(Math.Cos(currentAngle), 0, Math.Sin(currentAngle));
                    Vec3d endWindup = new Vec3d(center.X + aim0.X * activeStage.beamRange, center.Y + 1.5, center.Z + aim0.Z * activeStage.beamRange);
                    ParticleUtils.SpawnLine(Sapi, center, endWindup, ParticleUtils.Colors.Holy, 14, 0.35f);
                    ParticleUtils.SpawnLine(Sapi, center, endWindup, ParticleUtils.Colors.HolyGold, 10, 0.25f);
                    ParticleUtils.SpawnAuraRing(Sapi, center, 3f, ParticleUtils.Colors.HolyGold, 12, 0.3f);
                }
                return true;
            }

            // Runs once, on the first tick after wind-up, because the flag is cleared here.
            if (isWindingUp)
            {
                isWindingUp = false;
                TryPlaySound(activeStage.sound, activeStage.soundRange, 0, activeStage.soundVolume);
                StartLoop(activeStage);
                TriggerScreenShake(1.8f, 34f);
                QuestParticleUtils.SpawnThemedExplosion(Sapi, entity, center, 3.5f, 4);
                ParticleUtils.SpawnShockwave(Sapi, center, 4f, ParticleUtils.Colors.Fire, 32, 0.5f);
                ParticleUtils.SpawnPillar(Sapi, center, 6f, 3f, ParticleUtils.Colors.Holy, 24);
                ParticleUtils.SpawnSpiral(Sapi, center, 4f, 3.5f, ParticleUtils.Colors.HolyGold, 18, 0.35f);
            }

            // Caps one step at 0.25 s, so after a 1 s lag spike the beam turns 12 × 0.25 = 3° at
            // default speed rather than 12°.
            float clampedDt = Math.Min(dt, 0.25f);

            // Speed changes by the acceleration each tick; when an end speed is set, it is capped
            // in the direction of change (up to it if accelerating, down to it if decelerating).
            if (activeStage.rotationAcceleration != 0f)
            {
                currentRotationSpeed += activeStage.rotationAcceleration * clampedDt;
                if (activeStage.rotationSpeedEnd != 0f)
                {
                    if (activeStage.rotationAcceleration > 0f)
                        currentRotationSpeed = Math.Min(currentRotationSpeed, activeStage.rotationSpeedEnd);
                    else
                        currentRotationSpeed = Math.Max(currentRotationSpeed, activeStage.rotationSpeedEnd);
                }
            }

            // Speed is in degrees per second, so at 12°/s and a 0.05 s tick the heading grows by
            // 0.6°, about 0.0105 rad.
            currentAngle += currentRotationSpeed * clampedDt * GameMath.DEG2RAD;

            Vec3d aim = new Vec3d(Math.Cos(currentAngle), 0, Math.Sin(currentAngle));
            Vec3d end = new Vec3d(center.X + aim.X * activeStage.beamRange, center.Y + 1.8, center.Z + aim.Z * activeStage.beamRange);
            Vec3d start = new Vec3d(center.X, center.Y + 1.8, center.Z);

            // Beam visuals are throttled to one burst per 100 ms whatever the tick rate.
            if (now - lastBeamFxMs >= 100)
            {
                lastBeamFxMs = now;
                // Particle count grows with range but has a floor: range 22 gives 30 holy, 24 gold
                // and 22 fire particles.
                int dense = Math.Max(16, (int)(activeStage.beamRange * 1.4f));
                ParticleUtils.SpawnLine(Sapi, start, end, ParticleUtils.Colors.Holy, dense, 0.65f);
                ParticleUtils.SpawnLine(Sapi, start, end, ParticleUtils.Colors.HolyGold, Math.Max(12, (int)(activeStage.beamRange * 1.1f)), 0.45f);
                ParticleUtils.SpawnLine(Sapi, start, end, ParticleUtils.Colors.Fire, Math.Max(10, (int)activeStage.beamRange), 0.35f);
                ParticleUtils.SpawnAuraRing(Sapi, center, 3f, ParticleUtils.Colors.Fire, 18, 0.38f);
                ParticleUtils.SpawnAuraRing(Sapi, end, 2f, ParticleUtils.Colors.HolyGold, 14, 0.35f);
                ParticleUtils.SpawnSpiral(Sapi, center, 3.5f, 2.5f, ParticleUtils.Colors.Holy, 10, 0.3f);
                ParticleUtils.SpawnPillar(Sapi, end, 2.5f, 1f, ParticleUtils.Colors.HolyGold, 10);
            }

            // Embers use their own interval; spread is at least 2, so radius 2.5 gives 2.5 × 1.6 =
            // 4.
            if (now - lastEmberSpawnMs >= activeStage.emberSpawnIntervalMs)
            {
                lastEmberSpawnMs = now;
                float emberSpread = Math.Max(2f, activeStage.emberRadius * 1.6f);
                emberTracker.SpawnAlong(center, aim, activeStage.beamRange, emberSpread, activeStage.emberRadius, ParticleUtils.Colors.HolyGold, ParticleUtils.Colors.Fire, (long)activeStage.emberDurationMs);
            }

            // Ticked every frame so existing patches keep burning and expire even between spawns.
            emberTracker.Update(now, clampedDt, ApplyDamageMultiplier(activeStage.emberDps), activeStage.emberRadius, EnumDamageType.Fire, activeStage.hitSound);

            if (lastDamageTickMs == 0)
            {
                lastDamageTickMs = now;
            }

            // Damage scales damagePerSecond by the beamElapsed that TryDamageTick reports, so hits
            // stay proportional to time when the tick interval varies.
            if (TryDamageTick(ref lastDamageTickMs, now, activeStage.tickIntervalMs, out float beamElapsed))
            {
                float damage = ApplyDamageMultiplier(activeStage.damagePerSecond * beamElapsed);
                DamagePlayersInBeam(center, aim, activeStage.beamRange, activeStage.beamWidth, damage, EnumDamageType.Fire, activeStage.hitSound);
            }

            return true;
        }

        /// <summary>
        /// Removes the status entry keyed by PropertyName() from players within 64 blocks of the
        /// boss, then resets the sweep state and halts the boss's movement.
        /// </summary>
        protected override void StopAbility()
        {
            if (Sapi != null)
            {
                float checkRange = 64f;
                var nearby = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, checkRange, checkRange);
                foreach (IServerPlayer p in nearby)
                {
                    if (p == null) continue;
                    StatusEffectHelper.Remove(Sapi, p.PlayerUID, PropertyName());
                }
            }

            // Nulling the stage makes IsDealingDamage false and stops any further tick from using
            // the old sweep.
            activeStage = null;
            isWindingUp = false;
            emberTracker?.Clear();
            loopSoundPlayer.Stop();

            if (entity != null)
            {
                entity.Pos.Motion?.Set(0, 0, 0);
                if (entity is EntityAgent agent)
                {
                    agent.Controls.StopAllMovement();
                }
            }
        }

        private void RegisterBossAbilityWarning(SolarSweepStage stage)
        {
            // Warning spans wind-up plus sweep, e.g. (1500 + 15 × 1000) / 1000 = 16.5 s.
            float warningDurationSec = (stage.windupMs + stage.durationSec * 1000f) / 1000f;
            RegisterBossAbilityWarning(
                durationSec: warningDurationSec,
                range: stage.maxTargetRange,
                debuffNameKey: stage.debuffNameKey,
                fallbackCode: "solar-sweep",
                fallbackName: "Solar Sweep",
                fallbackIcon: "☀",
                fallbackColor: "#F97316",
                fallbackDescription: null,
                titleKey: null,
                detailKey: null,
                stage);
        }

        private void StartLoop(SolarSweepStage stage)
        {
            // No loop sound is configured by default, so this returns early unless the stage names
            // one.
            if (Sapi == null || string.IsNullOrWhiteSpace(stage.loopSound)) return;
            loopSoundPlayer.Start(Sapi, entity, stage.loopSound, stage.loopSoundRange, stage.loopSoundIntervalMs, stage.soundVolume);
        }

        /// <summary>
        /// IEEERemainder maps any angle into [-π, π], e.g. 7.0 rad becomes about 0.717 rad.
        /// </summary>
        private static double WrapAngle(double angle)
        {
            return Math.IEEERemainder(angle, 2.0 * Math.PI);
        }

        private class SolarSweepStage : BossAbilityStage
        {
            public float beamRange;
            public float beamWidth;
            public float rotationSpeed;
            public float rotationSpeedEnd;
            public float rotationAcceleration;
            public float damagePerSecond;
            public float durationSec;
            public float windupMs;
            public float emberRadius;
            public float emberDps;
            public float emberDurationMs;
            public float emberSpawnIntervalMs;
            public int tickIntervalMs;
            public string loopSound = null!;
            public float loopSoundRange;
            public int loopSoundIntervalMs;
            public string hitSound = null!;
            public string animation = null!;
            public bool faceBeam;
            public bool immobile;

            /// <summary>
            /// Reads each stage from JSON, falling back to the given defaults; the base class fills
            /// shared fields such as thresholds, cooldown and range.
            /// </summary>
            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                beamRange = json["beamRange"].AsFloat(22f);
                beamWidth = json["beamWidth"].AsFloat(28f);
                rotationSpeed = json["rotationSpeed"].AsFloat(12f);
                rotationSpeedEnd = json["rotationSpeedEnd"].AsFloat(0f);
                rotationAcceleration = json["rotationAcceleration"].AsFloat(0f);
                // Resolved by BossDamageTuning.Float from damagePerSecondLevel and
                // damagePerSecond, with 14 as the fallback.
                damagePerSecond = BossDamageTuning.Float(json["damagePerSecondLevel"], json["damagePerSecond"], 14f);
                durationSec = json["durationSec"].AsFloat(15f);
                windupMs = json["windupMs"].AsFloat(1500f);
                emberRadius = json["emberRadius"].AsFloat(2.5f);
                emberDps = BossDamageTuning.Float(json["emberDpsLevel"], json["emberDps"], 8f);
                emberDurationMs = json["emberDurationMs"].AsFloat(4000f);
                emberSpawnIntervalMs = json["emberSpawnIntervalMs"].AsFloat(400f);
                tickIntervalMs = json["tickIntervalMs"].AsInt(400);
                if (tickIntervalMs < 50) tickIntervalMs = 50;
                if (tickIntervalMs < 800) tickIntervalMs = 800;
                sound = json["sound"].AsString("effect/translocate-idle");
                soundRange = json["soundRange"].AsFloat(36f);
                loopSound = json["loopSound"].AsString(null!);
                loopSoundRange = json["loopSoundRange"].AsFloat(36f);
                loopSoundIntervalMs = json["loopSoundIntervalMs"].AsInt(1000);
                hitSound = json["hitSound"].AsString("game:sounds/player/projectilehit");
                animation = json["animation"].AsString("cast");
                faceBeam = json["faceBeam"].AsBool(true);
                immobile = json["immobile"].AsBool(true);

                // Given only an end speed, acceleration is chosen to reach it by the end: (30 −
                // 12) / 15 = 1.2°/s² for speed 12, end 30 and 15 s; duration is floored at 0.1 s
                // to avoid dividing by zero.
                if (rotationSpeedEnd != 0f && rotationAcceleration == 0f)
                {
                    rotationAcceleration = (rotationSpeedEnd - rotationSpeed) / System.Math.Max(0.1f, durationSec);
                }
            }
        }
    }
}
