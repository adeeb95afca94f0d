/*
 * Runs a boss ability in which two beams sweep from the boss and damage players they cross, for a
 * fixed time. Activation stores the horizontal angle toward the target as baseAngle, can freeze
 * the boss, and during a windup marks the beams' outer swing limits. After the windup each tick
 * swings the two beams in mirror image about baseAngle with a sine and can rotate baseAngle
 * steadily. At fixed intervals it also deals fire damage and a walk-speed slow through
 * DamagePlayersInBeam. StopAbility removes that slow and the HUD status from nearby players, stops
 * the loop sound and halts the boss's movement.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace VsQuest
{
    /// <summary>
    /// Scales of Judgment: two swinging beams around an immobile boss.
    /// </summary>
    public class EntityBehaviorBossScalesBeam : BossAbilityBase
    {
        /// <summary>
        /// Per-stage tuning read from JSON; angles are in degrees and converted with DEG2RAD where
        /// used.
        /// </summary>
        private class ScalesStage : BossAbilityStage
        {
            public float beamRange;
            public float beamWidth;
            public float swingAmplitude;
            public float swingPeriodSec;
            public float baseRotationSpeed;
            public float damagePerSecond;
            public float durationSec;
            public float windupMs;
            public float slowFactor;
            public string loopSound;
            public float loopSoundRange;
            public int loopSoundIntervalMs;
            public string hitSound;
            public string animation;
            public bool faceBeams;
            public bool immobile;
            public int tickIntervalMs;

            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                beamRange = json["beamRange"].AsFloat(22f);
                beamWidth = json["beamWidth"].AsFloat(22f);
                swingAmplitude = json["swingAmplitude"].AsFloat(45f);
                swingPeriodSec = json["swingPeriodSec"].AsFloat(6f);
                // Degrees per second added to baseAngle after the windup; 0 keeps the beams
                // centred on the original aim.
                baseRotationSpeed = json["baseRotationSpeed"].AsFloat(0f);
                damagePerSecond = BossDamageTuning.Float(json["damagePerSecondLevel"], json["damagePerSecond"], 16f);
                durationSec = json["durationSec"].AsFloat(15f);
                windupMs = json["windupMs"].AsFloat(1200f);
                slowFactor = json["slowFactor"].AsFloat(0.25f);
                sound = json["sound"].AsString("effect/translocate-idle");
                soundRange = json["soundRange"].AsFloat(36f);
                loopSound = json["loopSound"].AsString(null);
                loopSoundRange = json["loopSoundRange"].AsFloat(36f);
                loopSoundIntervalMs = json["loopSoundIntervalMs"].AsInt(1000);
                hitSound = json["hitSound"].AsString("game:sounds/player/projectilehit");
                animation = json["animation"].AsString("cast");
                faceBeams = json["faceBeams"].AsBool(true);
                immobile = json["immobile"].AsBool(true);
                tickIntervalMs = json["tickIntervalMs"].AsInt(400);
                if (tickIntervalMs < 50) tickIntervalMs = 50;
                // After both checks tickIntervalMs is at least 500, so the default 400 becomes 500
                // and the damage interval never drops below that.
                if (tickIntervalMs < 500) tickIntervalMs = 500;
            }
        }

        private const string LastScalesBeamKey = "brinevan:bossscalesbeam:lastMs";
        /// <summary>
        /// Stat code for the beam slow; StopAbility removes it from nearby players.
        /// </summary>
        private const string StatCode = "brinevan:scalesbeam";

        protected override string CooldownKey => LastScalesBeamKey;

        private List<ScalesStage> stages = new List<ScalesStage>();
        private ScalesStage activeStage;
        private long activeStartMs;
        private long windupEndMs;
        private long abilityEndMs;
        /// <summary>
        /// Radians in the XZ plane, from Atan2(Z, X), so Cos and Sin of it rebuild the X and Z of a
        /// direction.
        /// </summary>
        private double baseAngle;
        private long lastRingMs;
        private long lastDamageTickMs;
        private bool isWindingUp;
        private long lastBeamFxMs;
        /// <summary>
        /// Repeats the optional loop sound from the end of the windup until StopAbility.
        /// </summary>
        private readonly BossBehaviorUtils.LoopSound loopSoundPlayer = new BossBehaviorUtils.LoopSound();

        public EntityBehaviorBossScalesBeam(Entity entity) : base(entity)
        {
        }

        public override string PropertyName() => "bossscalesbeam";

        /// <summary>
        /// Beams count as dealing damage only after the windup.
        /// </summary>
        public override bool IsDealingDamage => activeStage != null && !isWindingUp;

        /// <summary>
        /// Clone bosses never start this ability, and a running cast is not restarted.
        /// </summary>
        protected override bool ShouldCheckAbility() => !IsAbilityActive && !IsBossClone;

        protected override void InitializeStages(JsonObject attributes)
        {
            stages = ParseStages<ScalesStage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;
        protected override object GetStage(int index) => stages[index];

        protected override float GetStageHealthThreshold(object stage) => ((ScalesStage)stage).whenHealthRelBelow;
        protected override float GetStageCooldown(object stage) => ((ScalesStage)stage).cooldownSeconds;
        protected override float GetMaxTargetRange(object stage) => ((ScalesStage)stage).maxTargetRange;

        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            if (!(stageObj is ScalesStage stage) || Sapi == null || entity == null) return;

            MarkCooldownStart();

            activeStage = stage;
            activeStartMs = Sapi.World.ElapsedMilliseconds;
            windupEndMs = activeStartMs + (long)stage.windupMs;
            // For example, a 1200 ms windup and a 15 s duration end the ability 16200 ms after the
            // start.
            abilityEndMs = windupEndMs + (long)(stage.durationSec * 1000f);
            // Zero windup skips the telegraph here, and isWindingUp also gates the one-time start
            // effects in OnAbilityTick.
            isWindingUp = stage.windupMs > 0f;
            // Starting at activation delays the first repeated telegraph in the tick by 200 ms,
            // since one is drawn here.
            lastRingMs = activeStartMs;
            // Zero stands for "not started"; the first live tick sets the real start time.
            lastDamageTickMs = 0;

            Vec3d bossPos = entity.Pos.XYZ;
            Vec3d toTarget = BossBehaviorUtils.GetFlatAimDirection(bossPos, target);
            baseAngle = Math.Atan2(toTarget.Z, toTarget.X);

            TryPlayAnimation(stage.animation);
            if (stage.immobile)
            {
                BossBehaviorUtils.StopAiAndFreeze(entity);
            }

            if (isWindingUp)
            {
                // The telegraph lines sit at baseAngle ± swingAmplitude, the outer limits the
                // beams reach; 45° gives ±0.785 rad.
                float swingRad = stage.swingAmplitude * GameMath.DEG2RAD;
                // s takes -1 and +1, one value per beam.
                for (int s = -1; s <= 1; s += 2)
                {
                    double angle = baseAngle + s * swingRad;
                    Vec3d dir = new Vec3d(Math.Cos(angle), 0, Math.Sin(angle));
                    Vec3d end = new Vec3d(bossPos.X + dir.X * stage.beamRange, bossPos.Y + 1.5, bossPos.Z + dir.Z * stage.beamRange);
                    ArcanumLib.Particles.ParticleUtils.SpawnLine(Sapi, bossPos, end, ArcanumLib.Particles.ParticleUtils.Colors.HolyGold, 10, 0.25f);
                }
                ArcanumLib.Particles.ParticleUtils.SpawnPillar(Sapi, bossPos, 7f, 2.5f, ArcanumLib.Particles.ParticleUtils.Colors.HolyGold, 20);
            }

            RegisterBossAbilityWarning(stage);
            SetAbilityActive(true);
        }

        protected override bool OnAbilityTick(float dt)
        {
            // A dead boss or a missing stage ends the ability.
            if (Sapi == null || activeStage == null || entity == null || !entity.Alive) return false;

            long now = Sapi.World.ElapsedMilliseconds;
            // The ability ends once abilityEndMs has passed.
            if (now > abilityEndMs) return false;

            if (activeStage.immobile)
            {
                // The boss is re-frozen every tick so it stays in place for the whole cast.
                BossBehaviorUtils.StopAiAndFreeze(entity);
            }

            Vec3d bossPos = entity.Pos.XYZ;

            if (activeStage.faceBeams && entity is EntityAgent agent)
            {
                // The boss faces baseAngle, wrapped to [-π, π] by WrapAngle, and the body yaw is
                // kept in step.
                entity.Pos.Yaw = (float)WrapAngle(baseAngle);
                agent.BodyYaw = entity.Pos.Yaw;
            }

            // During the windup the telegraph lines are redrawn every 200 ms and no damage is
            // dealt.
            if (now < windupEndMs)
            {
                if (now - lastRingMs >= 200)
                {
                    lastRingMs = now;
                    float swingRad = activeStage.swingAmplitude * GameMath.DEG2RAD;
                    for (int s = -1; s <= 1; s += 2)
                    {
                        double angle = baseAngle + s * swingRad;
                        Vec3d dir = new Vec3d(Math.Cos(angle), 0, Math.Sin(angle));
                        Vec3d end = new Vec3d(bossPos.X + dir.X * activeStage.beamRange, bossPos.Y + 1.5, bossPos.Z + dir.Z * activeStage.beamRange);
                        ArcanumLib.Particles.ParticleUtils.SpawnLine(Sapi, bossPos, end, ArcanumLib.Particles.ParticleUtils.Colors.HolyGold, 8, 0.2f);
                    }
                }
                return true;
            }

            // Runs once, on the first tick after the windup, to start sound, loop, shake and
            // explosion.
            if (isWindingUp)
            {
                isWindingUp = false;
                // Starting the damage clock here puts the first damage tick one interval after the
                // windup ends.
                lastDamageTickMs = now;
                TryPlaySound(activeStage.sound, activeStage.soundRange, 0, activeStage.soundVolume);
                StartLoop(activeStage);
                TriggerScreenShake(1.5f, 32f);
                QuestParticleUtils.SpawnThemedExplosion(Sapi, entity, bossPos, 2.5f, 2);
            }

            // dt is capped at 0.25 s so a long frame cannot jump the rotation far in one step.
            float deltaSec = Math.Min(dt, 0.25f);
            baseAngle += activeStage.baseRotationSpeed * deltaSec * GameMath.DEG2RAD;
            long elapsed = now - windupEndMs;
            double elapsedSec = elapsed / 1000.0;
            // A sine with period swingPeriodSec (at least 0.1) scaled to the amplitude; with
            // period 6 and 45°, the offset is +45° at 1.5 s, 0 at 3 s and -45° at 4.5 s after the
            // windup.
            double swingOffset = Math.Sin(elapsedSec * Math.PI * 2.0 / Math.Max(0.1, activeStage.swingPeriodSec))
                * activeStage.swingAmplitude * GameMath.DEG2RAD;

            float dmg = 0f;
            bool dealDamage = false;
            if (lastDamageTickMs == 0) lastDamageTickMs = now;
            // TryDamageTick advances lastDamageTickMs and reports ticks; damagePerSecond * ticks
            // then goes through ApplyDamageMultiplier.
            if (TryDamageTick(ref lastDamageTickMs, now, activeStage.tickIntervalMs, out float ticks))
            {
                dealDamage = true;
                dmg = ApplyDamageMultiplier(activeStage.damagePerSecond * ticks);
            }

            // One set shared by both beam passes of this tick is handed to DamagePlayersInBeam.
            var damagedEntities = new HashSet<string>();
            // Beam particles are throttled to one refresh per 100 ms, shared by both beams.
            bool shouldFx = now - lastBeamFxMs >= 100;
            if (shouldFx) lastBeamFxMs = now;

            for (int s = -1; s <= 1; s += 2)
            {
                // The beams use +offset and -offset, so they mirror each other and meet at
                // baseAngle when the offset is zero.
                double angle = baseAngle + s * swingOffset;
                Vec3d dir = new Vec3d(Math.Cos(angle), 0, Math.Sin(angle));
                Vec3d start = new Vec3d(bossPos.X, bossPos.Y + 1.8, bossPos.Z);
                Vec3d end = new Vec3d(bossPos.X + dir.X * activeStage.beamRange, bossPos.Y + 1.8, bossPos.Z + dir.Z * activeStage.beamRange);

                if (shouldFx)
                {
                    // Particle steps grow with range, with a floor of 12, so longer beams stay
                    // filled.
                    int steps = Math.Max(12, (int)activeStage.beamRange);
                    ArcanumLib.Particles.ParticleUtils.SpawnLine(Sapi, start, end, ArcanumLib.Particles.ParticleUtils.Colors.Holy, steps, 0.45f);
                    ArcanumLib.Particles.ParticleUtils.SpawnLine(Sapi, start, end, ArcanumLib.Particles.ParticleUtils.Colors.HolyGold, Math.Max(8, (int)(activeStage.beamRange * 0.8f)), 0.3f);
                }

                if (dealDamage)
                {
                    DamagePlayersInBeam(bossPos, dir, activeStage.beamRange, activeStage.beamWidth, dmg,
                        EnumDamageType.Fire, activeStage.hitSound, damagedEntities,
                        pe =>
                        {
                            // The slow is a -slowFactor walkspeed modifier (0.25 gives -0.25), set
                            // on each hit and removed only in StopAbility.
                            if (activeStage.slowFactor > 0f)
                            {
                                pe.Stats.Set("walkspeed", StatCode, -activeStage.slowFactor, true);
                                pe.walkSpeed = pe.Stats.GetBlended("walkspeed");
                            }
                        });
                }
            }

            // The aura ring after the windup uses the same lastRingMs as the telegraph, here every
            // 300 ms.
            if (now - lastRingMs >= 300)
            {
                lastRingMs = now;
                ArcanumLib.Particles.ParticleUtils.SpawnAuraRing(Sapi, bossPos, 2.5f, ArcanumLib.Particles.ParticleUtils.Colors.HolyGold, 14, 0.35f);
            }

            return true;
        }

        protected override void StopAbility()
        {
            if (Sapi != null)
            {
                // Cleanup reaches only players within 64 blocks of the boss.
                float scanRadius = 64f;
                var players = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, scanRadius, scanRadius);
                foreach (var p in players)
                {
                    if (p == null) continue;
                    StatusEffectHelper.Remove(Sapi, p.PlayerUID, PropertyName());
                    var plr = p.Entity;
                    if (plr?.Stats != null)
                    {
                        plr.Stats.Remove("walkspeed", StatCode);
                        plr.walkSpeed = plr.Stats.GetBlended("walkspeed");
                    }
                }
            }

            activeStage = null;
            isWindingUp = false;
            // Stops the repeating loop sound started after the windup.
            loopSoundPlayer.Stop();
            if (entity != null)
            {
                // Motion and controls are cleared so the boss does not drift after the freeze
                // ends.
                entity.Pos.Motion?.Set(0, 0, 0);
                if (entity is EntityAgent agent)
                {
                    agent.Controls.StopAllMovement();
                }
            }
        }

        private void RegisterBossAbilityWarning(ScalesStage stage)
        {
            // The warning lasts windup plus duration in seconds; 1200 ms plus 15 s gives 16.2.
            float durationSec = (stage.windupMs + stage.durationSec * 1000f) / 1000f;
            RegisterBossAbilityWarning(durationSec, stage.maxTargetRange, stage.debuffNameKey, "scales-beam", "Scales Beam", "⚖", "#C4A265");
        }

        private void StartLoop(ScalesStage stage)
        {
            if (Sapi == null || string.IsNullOrWhiteSpace(stage.loopSound)) return;
            loopSoundPlayer.Start(Sapi, entity, stage.loopSound, stage.loopSoundRange, stage.loopSoundIntervalMs, stage.soundVolume);
        }

        private static double WrapAngle(double angle)
        {
            // IEEERemainder maps the angle into [-π, π]; 7 rad becomes about 0.717.
            return Math.IEEERemainder(angle, Math.PI * 2.0);
        }
    }
}
