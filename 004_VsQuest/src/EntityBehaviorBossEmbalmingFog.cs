/*
 * Runs a boss ability that locks the boss in place for a windup and then, for a set time, sends
 * expanding poison rings out from its position that damage and debuff players inside each ring's
 * band. The overrides read stage data parsed from JSON. ActivateAbility fills the timing fields
 * and the ring state. OnAbilityTick then advances that state and returns false once the ability
 * should end. StopAbility strips the fog's stat modifiers from nearby and tracked players and
 * resets the state. ActivateAbility must run first, because OnAbilityTick bails out while
 * activeStage is null.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Common;
using ArcanumLib.Common.StatusEffects;
using ArcanumLib.Particles;
using ArcanumLib.Sounds;
using ArcanumLib.VFX;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class EntityBehaviorBossEmbalmingFog : BossAbilityBase
    {
        protected override string CooldownKey => LastEmbalmingFogKey;
        private const string LastEmbalmingFogKey = "brinevan:bossembalmingfog:lastMs";

        /// <summary>
        /// Replaced wholesale by InitializeStages; GetStage indexes into it directly.
        /// </summary>
        private List<FogStage> stages = new List<FogStage>();

        private FogStage activeStage;
        private long activeStartMs;
        /// <summary>
        /// The timeline runs activeStartMs, then windupEndMs, then abilityEndMs, all in world
        /// elapsed ms. With the defaults and a start at 10000, windup ends at 11300 and the ability
        /// at 25300.
        /// </summary>
        private long windupEndMs;
        private long abilityEndMs;
        /// <summary>
        /// The first ring is due one interval after the windup ends, so 11300 + 900 = 12200 with
        /// the defaults.
        /// </summary>
        private long nextRingMs;
        private bool isWindingUp;
        /// <summary>
        /// Sums frame dt so that ring spawning and damage run as pulses about every 0.5 s instead
        /// of every tick.
        /// </summary>
        private float tickAccum;
        private List<FogRing> rings = new List<FogRing>();
        /// <summary>
        /// Throttles the windup aura to one burst per 150 ms.
        /// </summary>
        private long lastWindupFxMs;
        /// <summary>
        /// Holds every player a ring has hit, so StopAbility can clear their modifiers even after
        /// they leave the 64-block sweep.
        /// </summary>
        private HashSet<string> affectedPlayerUids = new HashSet<string>();

        public EntityBehaviorBossEmbalmingFog(Entity entity) : base(entity)
        {
        }

        public override string PropertyName() => "bossembalmingfog";
        /// <summary>
        /// True only between the end of the windup and StopAbility.
        /// </summary>
        public override bool IsDealingDamage => activeStage != null && !isWindingUp;

        protected override bool ShouldCheckAbility()
        {
            // Prevents a re-trigger while the fog runs and keeps clones from casting it.
            return !IsAbilityActive && !IsBossClone;
        }

        protected override void InitializeStages(JsonObject attributes)
        {
            stages = ParseStages<FogStage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;
        protected override object GetStage(int index) => stages[index];

        protected override float GetStageHealthThreshold(object stage)
        {
            return ((FogStage)stage).whenHealthRelBelow;
        }

        protected override float GetStageCooldown(object stage)
        {
            return ((FogStage)stage).cooldownSeconds;
        }

        protected override float GetMaxTargetRange(object stage)
        {
            return ((FogStage)stage).maxTargetRange;
        }

        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            var stage = stageObj as FogStage;
            // These early returns happen before MarkCooldownStart, so a failed activation starts
            // no cooldown.
            if (stage == null || Sapi == null || entity == null) return;

            MarkCooldownStart();

            activeStage = stage;
            activeStartMs = Sapi.World.ElapsedMilliseconds;
            windupEndMs = activeStartMs + (long)stage.windupMs;
            abilityEndMs = windupEndMs + (long)(stage.durationSec * 1000f);
            // A windupMs of zero or less skips the windup branch entirely, so the burst sound,
            // shake and explosion never play.
            isWindingUp = stage.windupMs > 0f;
            nextRingMs = windupEndMs + (long)stage.ringIntervalMs;
            // Drops rings left from an earlier activation.
            rings.Clear();
            tickAccum = 0f;

            TryPlayAnimation(stage.animation);
            BossBehaviorUtils.StopAiAndFreeze(entity);

            if (isWindingUp)
            {
                ParticleUtils.SpawnPillar(Sapi, entity.Pos.XYZ, 7f, 3f, ParticleUtils.Colors.PoisonGreen, 18);
            }

            RegisterBossAbilityWarning(stage);
            SetAbilityActive(true);
        }

        protected override bool OnAbilityTick(float dt)
        {
            if (Sapi == null || activeStage == null || entity == null || !entity.Alive) return false;

            var now = Sapi.World.ElapsedMilliseconds;
            // Returning false here or above tells the caller that the ability is finished.
            if (now > abilityEndMs) return false;

            // Reapplied every tick, so the boss stays frozen through the windup and the fog.
            BossBehaviorUtils.StopAiAndFreeze(entity);

            var center = entity.Pos.XYZ;

            if (now < windupEndMs)
            {
                // Grows from 0 to 1 across the windup; at 650 ms of a 1300 ms windup the preview
                // ring sits at 9 of 18.
                float progress = (now - activeStartMs) / activeStage.windupMs;
                float windRadius = progress * activeStage.maxRingRadius;
                if (now - lastWindupFxMs >= 150)
                {
                    lastWindupFxMs = now;
                    ParticleUtils.SpawnAuraRing(Sapi, center, windRadius, ParticleUtils.Colors.Poison, 16, 0.25f);
                }
                return true;
            }

            // Runs once, on the first tick after the windup, to mark the fog starting.
            if (isWindingUp)
            {
                isWindingUp = false;
                TryPlaySound(activeStage.sound, activeStage.soundRange, 0, activeStage.soundVolume);
                TriggerScreenShake(1.4f, 30, 0);
                QuestParticleUtils.SpawnThemedExplosion(Sapi, entity, center, 3f, 2);
            }

            tickAccum += dt;
            if (tickAccum < 0.5f) return true;
            tickAccum = 0f;

            var damagedThisTick = new HashSet<string>();

            // A catch-up loop: if a pulse runs late, every due ring is added with its scheduled
            // SpawnMs, so its radius still matches where it should be. StartAngle staggers each
            // ring by 0.85 rad times the current list length, wrapped to one turn.
            while (now >= nextRingMs)
            {
                rings.Add(new FogRing
                {
                    SpawnMs = nextRingMs,
                    StartAngle = rings.Count * 0.85 % (Math.PI * 2)
                });
                nextRingMs += (long)activeStage.ringIntervalMs;
            }

            // Walks backwards so that RemoveAt doesn't skip the next ring.
            for (int i = rings.Count - 1; i >= 0; i--)
            {
                var ring = rings[i];
                float age = (now - ring.SpawnMs) / 1000f;
                // Radius comes from age rather than stored state; at the default 3 per second a
                // ring is 12 out after 4 s and is removed past 18, at 6 s.
                float radius = age * activeStage.ringSpeed;

                if (radius > activeStage.maxRingRadius)
                {
                    rings.RemoveAt(i);
                    continue;
                }

                // ringRotationSpeed is in degrees per second and is converted here to radians for
                // the sweep marker.
                double angle = ring.StartAngle + age * activeStage.ringRotationSpeed * GameMath.DEG2RAD;
                // Particle steps scale with the ring's size: radius 12 gives 24 steps, and small
                // rings keep a floor of 12.
                int steps = (int)Math.Max(12f, radius * 2f);

                ParticleUtils.SpawnAuraRing(Sapi, center, radius, ParticleUtils.Colors.Poison, steps, 0.35f);
                ParticleUtils.SpawnAuraRing(Sapi, center, Math.Max(0f, radius - 0.3f), ParticleUtils.Colors.PoisonGreen, Math.Max(8, steps - 4), 0.25f);

                var sweepPos = center.AddCopy(new Vec3d(Math.Cos(angle) * radius, 0, Math.Sin(angle) * radius));
                ParticleUtils.SpawnAuraRing(Sapi, sweepPos, 1.2f, ParticleUtils.Colors.PoisonBright, 5, 0.2f);

                // The damage band is centred on the ring. At radius 12 with width 2.2 it spans
                // 10.9 to 13.1, and inner is clamped at 0 for young rings.
                float inner = Math.Max(0f, radius - activeStage.ringWidth * 0.5f);
                float outer = radius + activeStage.ringWidth * 0.5f;

                var players = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, center, outer, outer);
                // Each pulse deals 0.28 of dpsInRing before the multiplier; the default 14 gives
                // 3.92.
                float ringDamage = ApplyDamageMultiplier(activeStage.dpsInRing * 0.28f);

                foreach (var player in players)
                {
                    if (player == null) continue;
                    // The UID is recorded after the band test, so at most one ring damages a
                    // given player in each pulse.
                    if (damagedThisTick.Contains(player.PlayerUID)) continue;

                    var entityPlayer = player.Entity;
                    if (entityPlayer == null || !entityPlayer.Alive) continue;
                    if (entityPlayer.Pos.Dimension != entity.Pos.Dimension) continue;

                    var delta = entityPlayer.Pos.XYZ.SubCopy(center);
                    // Height is ignored, so players above or below the ring are still hit when
                    // they are horizontally within the band.
                    delta.Y = 0;
                    double dist = delta.Length();
                    if (dist < inner || dist > outer) continue;
                    damagedThisTick.Add(player.PlayerUID);
                    affectedPlayerUids.Add(player.PlayerUID);

                    entityPlayer.ReceiveDamage(DamageHelper.Create(entity, EnumDamageType.Poison, true), ringDamage);

                    if (activeStage.slowFactor > 0f)
                    {
                        entityPlayer.Stats.Set("walkspeed", "brinevan:embalmingfog",
                            -activeStage.slowFactor, false);
                        entityPlayer.walkSpeed = entityPlayer.Stats.GetBlended("walkspeed");
                    }

                    if (activeStage.poisonDurationSec > 0f)
                    {
                        // Applies a fixed -0.05 health modifier under its own key, only when
                        // poisonDurationSec is positive.
                        entityPlayer.Stats.Set("health", "brinevan:embalmingfog-dot", -0.05f, false);
                    }
                }
            }

            return true;
        }

        protected override void StopAbility()
        {
            if (Sapi != null)
            {
                // Players within 64 blocks of the boss, and every player the fog touched, have the fog effects cleared.
                var players = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, 64f, 64f);
                foreach (var player in players)
                {
                    if (player == null) continue;
                    StatusEffectHelper.Remove(Sapi, player.PlayerUID, PropertyName());
                    var entityPlayer = player.Entity;
                    if (entityPlayer?.Stats != null)
                    {
                        entityPlayer.Stats.Remove("walkspeed", "brinevan:embalmingfog");
                        entityPlayer.Stats.Remove("health", "brinevan:embalmingfog-dot");
                        entityPlayer.walkSpeed = entityPlayer.Stats.GetBlended("walkspeed");
                    }
                }

                // Iterates a copy because entries are removed inside the loop. Players with no
                // loaded entity are skipped and stay tracked for a later stop.
                foreach (var uid in new List<string>(affectedPlayerUids))
                {
                    var trackedEntity = Sapi.World.PlayerByUid(uid)?.Entity;
                    if (trackedEntity?.Stats == null) continue;
                    StatusEffectHelper.Remove(Sapi, uid, PropertyName());
                    trackedEntity.Stats.Remove("walkspeed", "brinevan:embalmingfog");
                    trackedEntity.Stats.Remove("health", "brinevan:embalmingfog-dot");
                    trackedEntity.walkSpeed = trackedEntity.Stats.GetBlended("walkspeed");
                    affectedPlayerUids.Remove(uid);
                }
            }

            // Clearing activeStage makes IsDealingDamage false and makes any further OnAbilityTick
            // return false.
            activeStage = null;
            isWindingUp = false;
            rings.Clear();

            if (entity != null)
            {
                // Clears leftover motion and movement input.
                entity.Pos.Motion?.Set(0, 0, 0);
                if (entity is EntityAgent agent)
                {
                    agent.Controls.StopAllMovement();
                }
            }
        }

        private void RegisterBossAbilityWarning(FogStage stage)
        {
            // The warning covers windup plus duration: (1300 + 14000) / 1000 = 15.3 s with the
            // defaults.
            float warningSeconds = (stage.windupMs + stage.durationSec * 1000f) / 1000f;
            RegisterBossAbilityWarning(warningSeconds, stage.maxTargetRange, stage.debuffNameKey, "embalming-fog",
                "Embalming Fog", "☠", "#65A30D", PropertyName(), null, null, null);
        }

        /// <summary>
        /// One configurable fog stage. The ms fields are milliseconds, durationSec is in seconds,
        /// ringSpeed is world units per second and ringRotationSpeed is degrees per second; any
        /// missing key falls back to the default shown.
        /// </summary>
        private class FogStage : BossAbilityStage
        {
            public float ringIntervalMs;
            public float ringSpeed;
            public float ringRotationSpeed;
            public float maxRingRadius;
            public float ringWidth;
            public float dpsInRing;
            public float slowFactor;
            public float poisonDurationSec;
            public float poisonDps;
            public float durationSec;
            public float windupMs;
            public string animation;

            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                ringIntervalMs = json["ringIntervalMs"].AsFloat(900f);
                ringSpeed = json["ringSpeed"].AsFloat(3f);
                ringRotationSpeed = json["ringRotationSpeed"].AsFloat(10f);
                maxRingRadius = json["maxRingRadius"].AsFloat(18f);
                ringWidth = json["ringWidth"].AsFloat(2.2f);
                dpsInRing = json["dpsInRing"].AsFloat(14f);
                slowFactor = json["slowFactor"].AsFloat(0.3f);
                poisonDurationSec = json["poisonDurationSec"].AsFloat(3f);
                poisonDps = json["poisonDps"].AsFloat(5f);
                durationSec = json["durationSec"].AsFloat(14f);
                windupMs = json["windupMs"].AsFloat(1300f);
                // sound and soundRange are fields of the base stage; they are overridden here with
                // fog defaults.
                sound = json["sound"].AsString("melnevio:sounds/duat/generated/desertwindgust");
                soundRange = json["soundRange"].AsFloat(36f);
                animation = json["animation"].AsString("cast");
            }
        }

        /// <summary>
        /// A ring stores only its scheduled spawn time and starting angle; its radius and sweep
        /// position are recomputed from age on each pulse.
        /// </summary>
        private class FogRing
        {
            public long SpawnMs;
            public double StartAngle;
        }
    }
}
