/*
 * Runs a boss ability that fires a beam which sweeps around the boss, leaves burning embers along
 * its path and damages players it crosses at intervals. ActivateAbility stores the stage, start
 * time and initial aim angle, shows a preview and either starts the beam right away or after
 * windupMs through a callback. OnAbilityTick advances currentAngle while not winding up, draws
 * throttled particles, spawns and updates embers, and applies beam damage. It keeps returning true
 * until the windup plus durationSec have passed. StopAbility clears the active stage, embers, the
 * loop sound and the warning status.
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

namespace VsQuest
{
    public class EntityBehaviorBossSolarBeam : BossAbilityBase
    {
        private class SolarBeamStage : BossAbilityStage
        {
            public float beamRange;
            public float beamWidth;
            public float rotationSpeed;
            public float damagePerSecond;
            public float durationSec;
            public float windupMs;
            public float emberRadius;
            public float emberDps;
            public float emberDurationMs;
            public float emberSpawnIntervalMs;
            public int tickIntervalMs;
            public string loopSound;
            public float loopSoundRange;
            public int loopSoundIntervalMs;
            public string hitSound;

            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                beamRange = json["beamRange"].AsFloat(18);
                beamWidth = json["beamWidth"].AsFloat(22);
                // Degrees per second; the tick converts it to radians. At the default 20, an
                // 8-second beam sweeps 160 degrees.
                rotationSpeed = json["rotationSpeed"].AsFloat(20);
                damagePerSecond = BossDamageTuning.Float(json["damagePerSecondLevel"], json["damagePerSecond"], 14.0f);
                durationSec = json["durationSec"].AsFloat(8);
                windupMs = json["windupMs"].AsFloat(1200);
                emberRadius = json["emberRadius"].AsFloat(2.5f);
                emberDps = BossDamageTuning.Float(json["emberDpsLevel"], json["emberDps"], 8.0f);
                emberDurationMs = json["emberDurationMs"].AsFloat(3000);
                emberSpawnIntervalMs = json["emberSpawnIntervalMs"].AsFloat(350);
                // The default 400 is raised to 500 by the checks below, as is any value under 500.
                tickIntervalMs = json["tickIntervalMs"].AsInt(400);
                if (tickIntervalMs < 50) tickIntervalMs = 50;
                if (tickIntervalMs < 500) tickIntervalMs = 500;
                sound = json["sound"].AsString("effect/translocate-idle");
                soundRange = json["soundRange"].AsFloat(32f);
                // A null default means no loop sound plays unless the stage sets one; StartLoop
                // checks for this.
                loopSound = json["loopSound"].AsString(null);
                loopSoundRange = json["loopSoundRange"].AsFloat(32f);
                loopSoundIntervalMs = json["loopSoundIntervalMs"].AsInt(1000);
                hitSound = json["hitSound"].AsString("game:sounds/player/projectilehit");
            }
        }

        protected override string CooldownKey => LastSolarBeamKey;

        private const string LastSolarBeamKey = "brinevan:bosssolarbeam:lastMs";

        private List<SolarBeamStage> stages = new List<SolarBeamStage>();

        /// <summary>
        /// Non-null while the ability runs; together with isWindingUp it decides IsDealingDamage.
        /// </summary>
        private SolarBeamStage activeStage;
        /// <summary>
        /// Taken at activation, before the windup, so elapsed time in the tick includes the windup.
        /// </summary>
        private long activeStartMs;
        /// <summary>
        /// Beam heading in radians in the XZ plane, measured as atan2(Z, X) so that cos gives X and
        /// sin gives Z.
        /// </summary>
        private double currentAngle;
        private bool isWindingUp;
        private long lastEmberSpawnMs;
        /// <summary>
        /// Zero means "not started"; the first damaging tick sets it to now, so no damage is
        /// backdated to activation.
        /// </summary>
        private long lastDamageTickMs;
        private BossEmberTracker emberTracker;
        private readonly BossBehaviorUtils.LoopSound loopSoundPlayer = new BossBehaviorUtils.LoopSound();
        /// <summary>
        /// Throttles the beam particles to at most one burst per 100 ms.
        /// </summary>
        private long lastBeamFxMs;

        public EntityBehaviorBossSolarBeam(Entity entity) : base(entity) { }
        public override string PropertyName() => "bosssolarbeam";
        /// <summary>
        /// Reports damage only after the windup has ended and until StopAbility clears the stage.
        /// </summary>
        public override bool IsDealingDamage => activeStage != null && !isWindingUp;

        protected override void InitializeStages(JsonObject attributes)
        {
            stages = ParseStages<SolarBeamStage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;
        protected override object GetStage(int index) => stages[index];
        protected override float GetStageHealthThreshold(object stage) => ((SolarBeamStage)stage).whenHealthRelBelow;
        protected override float GetStageCooldown(object stage) => ((SolarBeamStage)stage).cooldownSeconds;
        protected override float GetMaxTargetRange(object stage) => ((SolarBeamStage)stage).maxTargetRange;

        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            var stage = stageObj as SolarBeamStage;
            if (stage == null) return;

            MarkCooldownStart();

            activeStage = stage;
            // Falls back to 0 when no server world is available.
            activeStartMs = Sapi?.World?.ElapsedMilliseconds ?? 0;
            isWindingUp = stage.windupMs > 0;
            lastEmberSpawnMs = activeStartMs;
            lastDamageTickMs = 0;
            // A fresh tracker for each activation, so embers from an earlier cast are not carried
            // into this one's updates.
            emberTracker = new BossEmberTracker(Sapi, entity);

            Vec3d bossPos = entity.Pos.XYZ;
            Vec3d dir = BossBehaviorUtils.GetFlatAimDirection(bossPos, target);
            // The beam starts aimed at the target and then rotates away from it.
            currentAngle = Math.Atan2(dir.Z, dir.X);

            if (isWindingUp)
            {
                // The preview line follows the initial aim at 1.5 blocks above the boss; the live
                // beam is drawn at 1.8.
                Vec3d beamEnd = new Vec3d(
                    bossPos.X + dir.X * stage.beamRange,
                    bossPos.Y + 1.5,
                    bossPos.Z + dir.Z * stage.beamRange
                );

                ParticleUtils.SpawnLine(Sapi, bossPos, beamEnd, ParticleUtils.Colors.Holy, count: 18, spread: 0.4f);
                ParticleUtils.SpawnLine(Sapi, bossPos, beamEnd, ParticleUtils.Colors.Fire, count: 14, spread: 0.3f);
                ParticleUtils.SpawnPillar(Sapi, bossPos, height: 7f, radius: 3f, ParticleUtils.Colors.Holy, count: 24);
                ParticleUtils.SpawnSpiral(Sapi, bossPos, radius: stage.beamRange * 0.15f, height: 4f, ParticleUtils.Colors.Fire, count: 16, spread: 0.35f);
                ParticleUtils.SpawnAuraRing(Sapi, bossPos, radius: 2.8f, ParticleUtils.Colors.Holy, count: 14, spread: 0.35f);

                TryPlayAnimation("cast");
            }

            RegisterBossAbilityWarning(stage);
            SetAbilityActive(true);

            if (isWindingUp)
            {
                // When the windup ends, isWindingUp turns false, which lets OnAbilityTick start
                // rotating and damaging. The effects here use bossPos as it was at activation.
                RegisterCallbackTracked(_ =>
                {
                    isWindingUp = false;
                    TryPlaySound(stage.sound, stage.soundRange, 0, stage.soundVolume);
                    StartLoop(stage);
                    this.TriggerScreenShake(1.6f, 32f, 0);
                    QuestParticleUtils.SpawnThemedExplosion(Sapi, entity, bossPos, 3.5f, 4);
                    ParticleUtils.SpawnShockwave(Sapi, bossPos, radius: 4f, ParticleUtils.Colors.Fire, count: 32, spread: 0.5f);
                    ParticleUtils.SpawnPillar(Sapi, bossPos, height: 5f, radius: 2.5f, ParticleUtils.Colors.Holy, count: 22);
                    ParticleUtils.SpawnSpiral(Sapi, bossPos, radius: 3.5f, height: 3.5f, ParticleUtils.Colors.Holy, count: 18, spread: 0.35f);
                }, (int)stage.windupMs);
            }
            else
            {
                TryPlaySound(stage.sound, stage.soundRange, 0, stage.soundVolume);
                StartLoop(stage);
                this.TriggerScreenShake(1.6f, 32f, 0);
                QuestParticleUtils.SpawnThemedExplosion(Sapi, entity, bossPos, 3.5f, 4);
                ParticleUtils.SpawnShockwave(Sapi, bossPos, radius: 4f, ParticleUtils.Colors.Fire, count: 32, spread: 0.5f);
                ParticleUtils.SpawnPillar(Sapi, bossPos, height: 5f, radius: 2.5f, ParticleUtils.Colors.Holy, count: 22);
                ParticleUtils.SpawnSpiral(Sapi, bossPos, radius: 3.5f, height: 3.5f, ParticleUtils.Colors.Holy, count: 18, spread: 0.35f);
            }
        }

        protected override bool OnAbilityTick(float dt)
        {
            if (Sapi == null || activeStage == null) return false;
            if (entity == null || !entity.Alive) return false;

            long now = Sapi.World.ElapsedMilliseconds;
            float elapsed = (now - activeStartMs) / 1000f;
            // Windup and beam time together. With the defaults, 8 + 1.2 = 9.2 s after activation
            // the tick returns false.
            float total = activeStage.durationSec + activeStage.windupMs / 1000f;
            if (elapsed >= total)
            {
                return false;
            }

            Vec3d bossPos = entity.Pos.XYZ;

            if (!isWindingUp)
            {
                // Capping dt limits how far the beam jumps after a long frame. At 20 degrees per
                // second, a 2 s stall moves it 5 degrees instead of 40.
                float cappedDt = Math.Min(dt, 0.25f);
                currentAngle += activeStage.rotationSpeed * cappedDt * GameMath.DEG2RAD;
                Vec3d dir = new Vec3d(Math.Cos(currentAngle), 0, Math.Sin(currentAngle));
                Vec3d beamEnd = new Vec3d(
                    bossPos.X + dir.X * activeStage.beamRange,
                    bossPos.Y + 1.8,
                    bossPos.Z + dir.Z * activeStage.beamRange
                );
                Vec3d beamStart = new Vec3d(bossPos.X, bossPos.Y + 1.8, bossPos.Z);

                if (now - lastBeamFxMs >= 100L)
                {
                    lastBeamFxMs = now;

                    // Particle counts grow with range and have minimums. For the default 18 blocks
                    // that is 18 holy, 16 fire and 10 dark particles.
                    int beamCount = Math.Max(12, (int)activeStage.beamRange);
                    ParticleUtils.SpawnLine(Sapi, beamStart, beamEnd, ParticleUtils.Colors.Holy, count: beamCount, spread: 0.55f);
                    ParticleUtils.SpawnLine(Sapi, beamStart, beamEnd, ParticleUtils.Colors.Fire, count: Math.Max(9, (int)(activeStage.beamRange * 0.9f)), spread: 0.38f);
                    ParticleUtils.SpawnLine(Sapi, beamStart, beamEnd, ParticleUtils.Colors.FireDark, count: Math.Max(6, (int)(activeStage.beamRange * 0.6f)), spread: 0.25f);
                    ParticleUtils.SpawnAuraRing(Sapi, bossPos, radius: 2.8f, ParticleUtils.Colors.Fire, count: 16, spread: 0.35f);
                    ParticleUtils.SpawnAuraRing(Sapi, beamEnd, radius: 1.8f, ParticleUtils.Colors.Holy, count: 12, spread: 0.35f);
                    ParticleUtils.SpawnSpiral(Sapi, bossPos, radius: 3.0f, height: 2.5f, ParticleUtils.Colors.Holy, count: 10, spread: 0.3f);
                    ParticleUtils.SpawnPillar(Sapi, beamEnd, height: 2.2f, radius: 0.9f, ParticleUtils.Colors.Holy, count: 10);
                }

                if (now - lastEmberSpawnMs >= (long)activeStage.emberSpawnIntervalMs)
                {
                    lastEmberSpawnMs = now;
                    // Embers scatter at least 2 blocks around the beam; at the default 2.5 radius
                    // the scatter is 4.
                    float jitterRadius = Math.Max(2.0f, activeStage.emberRadius * 1.6f);
                    emberTracker.SpawnAlong(bossPos, dir, activeStage.beamRange, jitterRadius, activeStage.emberRadius, ParticleUtils.Colors.Fire, ParticleUtils.Colors.Fire, (long)activeStage.emberDurationMs);
                }

                // Embers are updated on every tick, even when none spawn, so they keep burning and
                // expiring on their own timeline.
                emberTracker.Update(now, cappedDt, ApplyDamageMultiplier(activeStage.emberDps), activeStage.emberRadius, EnumDamageType.Fire, activeStage.hitSound);

                if (lastDamageTickMs == 0) lastDamageTickMs = now;
                // The beam damage scales with the reported elapsed seconds. At 14 dps, a 0.5 s
                // interval gives 7 damage before the multiplier.
                if (TryDamageTick(ref lastDamageTickMs, now, activeStage.tickIntervalMs, out float seconds))
                {
                    float dmg = ApplyDamageMultiplier(activeStage.damagePerSecond * seconds);
                    DamagePlayersInBeam(bossPos, dir, activeStage.beamRange, activeStage.beamWidth, dmg, EnumDamageType.Fire, activeStage.hitSound, null, null);
                }
            }

            return true;
        }

        private void RegisterBossAbilityWarning(SolarBeamStage stage)
        {
            // The warning covers the whole channel, windup included; with the defaults that is 9.2
            // s.
            float totalChannelSeconds = stage.durationSec + stage.windupMs / 1000f;
            RegisterBossAbilityWarning(
                totalChannelSeconds,
                stage.maxTargetRange,
                stage.debuffNameKey,
                "solar-beam",
                "Solar Beam",
                "☀",
                "#F59E0B",
                "bosssolarbeam",
                null,
                null,
                null);
        }

        protected override void StopAbility()
        {
            // Without a server API, nothing is reset, including activeStage.
            if (Sapi == null) return;

            activeStage = null;
            isWindingUp = false;
            emberTracker?.Clear();
            loopSoundPlayer.Stop();

            // Removes the beam's warning status from every online player within 64 blocks of the
            // boss.
            var players = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, this.entity.Pos.XYZ, 64f, 64f);
            IServerPlayer sp = default;
            foreach (IServerPlayer p in players)
            {
                if (p == null) continue;
                sp = p;
                StatusEffectHelper.Remove(Sapi, sp.PlayerUID, "bosssolarbeam");
            }
        }

        private void StartLoop(SolarBeamStage stage)
        {
            // Nothing plays when loopSound is blank, which is the default.
            if (Sapi == null || string.IsNullOrWhiteSpace(stage.loopSound)) return;
            loopSoundPlayer.Start(Sapi, entity, stage.loopSound, stage.loopSoundRange, stage.loopSoundIntervalMs, stage.soundVolume);
        }
    }
}
