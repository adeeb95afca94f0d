/*
 * A boss ability in which, after an optional windup, concentric rings around the frozen boss erupt
 * one after another, damaging and slowing players who stand in a ring's band. ActivateAbility
 * records the stage, computes the windup and end timestamps and gives each ring a staggered first
 * eruption time. OnAbilityTick then draws warnings during windup and moves every ring through
 * waiting, warning and a one-tick eruption, shortening the interval during the closing frenzy
 * seconds. EruptRing applies damage and a walk-speed penalty. StopAbility removes that penalty and
 * the status effect and resets the shared ring and stage state.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Particles;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class EntityBehaviorBossBoneSpikes : BossAbilityBase
    {
        /// <summary>
        /// Per-stage tuning read from JSON; every value falls back to a default when its key is
        /// absent.
        /// </summary>
        private class SpikesStage : BossAbilityStage
        {
            public float[] ringRadii;
            public float spikeIntervalMs;
            public float spikeWarningMs;
            public float spikeDamage;
            public float spikeWidth;
            public float slowFactor;
            public float durationSec;
            public float windupMs;
            public string warningSound;
            public string eruptSound;
            public string animation;
            public float frenzyDurationSec;
            public float frenzyIntervalMult;

            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                ringRadii = json["ringRadii"].AsArray<float>(null);
                // A missing or empty array falls back to three rings, so ringStates is never empty
                // after activation.
                if (ringRadii == null || ringRadii.Length == 0) ringRadii = new float[] { 5f, 9f, 13f };
                spikeIntervalMs = json["spikeIntervalMs"].AsFloat(1800f);
                spikeWarningMs = json["spikeWarningMs"].AsFloat(900f);
                spikeDamage = BossDamageTuning.Float(json["spikeDamageLevel"], json["spikeDamage"], 22f);
                spikeWidth = json["spikeWidth"].AsFloat(2f);
                slowFactor = json["slowFactor"].AsFloat(0.25f);
                durationSec = json["durationSec"].AsFloat(13f);
                windupMs = json["windupMs"].AsFloat(1200f);
                // sound and soundRange are inherited stage fields and are played once, when the
                // windup ends.
                sound = json["sound"].AsString("game:sounds/environment/rock");
                soundRange = json["soundRange"].AsFloat(36f);
                warningSound = json["warningSound"].AsString("game:sounds/environment/rock");
                eruptSound = json["eruptSound"].AsString("game:sounds/player/projectilehit");
                animation = json["animation"].AsString("attack");
                frenzyDurationSec = json["frenzyDurationSec"].AsFloat(5f);
                // During the frenzy the re-arm interval is multiplied by this value; with the
                // defaults, 1800 ms becomes 1080 ms.
                frenzyIntervalMult = json["frenzyIntervalMult"].AsFloat(0.6f);
            }
        }

        /// <summary>
        /// A ring waits until NextEruptMs, warns for spikeWarningMs, stays erupting for exactly one
        /// tick and is then rescheduled.
        /// </summary>
        private class RingState
        {
            public int Index;
            public float Radius;
            public long NextEruptMs;
            public long WarningStartMs;
            public bool IsWarning;
            public bool IsErupting;
        }

        private const string LastBoneSpikesKey = "brinevan:bossbonespikes:lastMs";
        private List<SpikesStage> stages = new List<SpikesStage>();
        private List<RingState> ringStates = new List<RingState>();
        /// <summary>
        /// UIDs of slowed players, so StopAbility can remove the slow even from players beyond its
        /// 64-block search.
        /// </summary>
        private readonly HashSet<string> slowedPlayerUids = new HashSet<string>();

        private SpikesStage activeStage;
        private long activeStartMs;
        private long windupEndMs;
        private long abilityEndMs;
        private bool isWindingUp;
        protected override string CooldownKey => LastBoneSpikesKey;

        public EntityBehaviorBossBoneSpikes(Entity entity) : base(entity) { }

        public override string PropertyName() => "bossbonespikes";
        /// <summary>
        /// Damage counts as dealt only once the windup is over.
        /// </summary>
        public override bool IsDealingDamage => activeStage != null && !isWindingUp;

        protected override bool ShouldCheckAbility()
        {
            // A new cast is never started while one runs, and boss clones never cast it.
            return !IsAbilityActive && !IsBossClone;
        }

        protected override void InitializeStages(JsonObject attributes)
        {
            stages = ParseStages<SpikesStage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;
        protected override object GetStage(int index) => stages[index];
        protected override float GetStageHealthThreshold(object stage) => ((SpikesStage)stage).whenHealthRelBelow;
        protected override float GetStageCooldown(object stage) => ((SpikesStage)stage).cooldownSeconds;
        protected override float GetMaxTargetRange(object stage) => ((SpikesStage)stage).maxTargetRange;

        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            var stage = stageObj as SpikesStage;
            if (stage == null || Sapi == null || entity == null) return;

            MarkCooldownStart();
            activeStage = stage;
            activeStartMs = Sapi.World.ElapsedMilliseconds;
            windupEndMs = activeStartMs + (long)stage.windupMs;
            // Example with the defaults: a 1200 ms windup plus 13 s gives an end time 14200 ms
            // after activation.
            abilityEndMs = windupEndMs + (long)(stage.durationSec * 1000);
            // A zero windup skips the windup pillar and the sound and screen shake at windup end.
            isWindingUp = stage.windupMs > 0f;

            ringStates.Clear();
            for (int i = 0; i < stage.ringRadii.Length; i++)
            {
                // Rings are staggered evenly across one interval. With three rings and 1800 ms,
                // the offsets are 0, 600 and 1200 ms, plus the 900 ms first wait. Warnings
                // therefore begin 900, 1500 and 2100 ms after windup, and each erupts 900 ms after
                // its warning starts.
                ringStates.Add(new RingState
                {
                    Index = i,
                    Radius = stage.ringRadii[i],
                    NextEruptMs = windupEndMs + (long)(i * stage.spikeIntervalMs / Math.Max(1, stage.ringRadii.Length)) + (long)stage.spikeWarningMs,
                    WarningStartMs = 0,
                    IsWarning = false,
                    IsErupting = false
                });
            }

            TryPlayAnimation(stage.animation);
            // The boss is frozen here and again on every tick, so it stays put for the whole
            // ability.
            BossBehaviorUtils.StopAiAndFreeze(entity);

            if (isWindingUp)
            {
                ParticleUtils.SpawnPillar(Sapi, entity.Pos.XYZ, 7f, 3f, ParticleUtils.Colors.BoneWhite, 18);
            }

            RegisterBossAbilityWarning(stage);
            SetAbilityActive(true);
        }

        protected override bool OnAbilityTick(float dt)
        {
            if (Sapi == null || activeStage == null || entity == null || !entity.Alive) return false;

            long now = Sapi.World.ElapsedMilliseconds;
            // Past the end time the tick returns false, the same result as for a missing stage or
            // a dead boss.
            if (now > abilityEndMs) return false;

            BossBehaviorUtils.StopAiAndFreeze(entity);

            Vec3d bossPos = entity.Pos.XYZ;

            // Windup
            if (now < windupEndMs)
            {
                // Throttles windup visuals to ticks that fall in the first 50 ms of each 300 ms
                // window.
                if ((now - activeStartMs) % 300 < 50)
                {
                    foreach (var ring in ringStates)
                    {
                        DrawRingWarning(bossPos, ring.Radius, now, 0.5f, ParticleUtils.Colors.BoneWhite);
                    }
                }
                return true;
            }

            // The first tick after the windup plays the stage sound and shake once. Clearing the
            // flag also makes IsDealingDamage true.
            if (isWindingUp)
            {
                isWindingUp = false;
                TryPlaySound(activeStage.sound, activeStage.soundRange, 0, activeStage.soundVolume);
                TriggerScreenShake(1.4f, 30, 0);
            }

            long cycle = now - windupEndMs;
            long totalCycle = abilityEndMs - windupEndMs;
            // Example: with 13 s active and a 5 s frenzy, the frenzy begins 8000 ms after windup.
            // A frenzy at least as long as the duration makes the whole active period a frenzy.
            bool frenzyPhase = cycle >= totalCycle - (long)(activeStage.frenzyDurationSec * 1000f);
            float intervalMult = frenzyPhase ? activeStage.frenzyIntervalMult : 1f;

            // Shared across all rings in this tick, so a player inside two bands that erupt on the
            // same tick is hit only once.
            var hitThisTick = new HashSet<string>();

            foreach (var ring in ringStates)
            {
                if (!ring.IsWarning && !ring.IsErupting && now >= ring.NextEruptMs)
                {
                    ring.IsWarning = true;
                    ring.WarningStartMs = now;
                }

                if (ring.IsWarning)
                {
                    long warnElapsed = now - ring.WarningStartMs;
                    // warnProg rises from 0 toward 1. Particle size grows from 0.5 toward 1.0, and
                    // the colour switches to blood at the halfway point.
                    float warnProg = warnElapsed / activeStage.spikeWarningMs;
                    int warnColor = warnProg < 0.5f ? ParticleUtils.Colors.BoneWhite : ParticleUtils.Colors.Blood;
                    DrawRingWarning(bossPos, ring.Radius, now, 0.5f + warnProg * 0.5f, warnColor);

                    // The eruption lands on the first tick at or past the end of the warning.
                    if (now - ring.WarningStartMs >= activeStage.spikeWarningMs)
                    {
                        ring.IsWarning = false;
                        ring.IsErupting = true;
                        EruptRing(bossPos, ring, hitThisTick);
                    }
                }
                else if (ring.IsErupting)
                {
                    // An erupting ring is re-armed on the next tick. Its next warning starts after
                    // the interval times the multiplier, but never sooner than 500 ms. Example:
                    // 1800 ms, then a 900 ms warning, puts the eruptions about 2700 ms apart.
                    ring.IsErupting = false;
                    ring.NextEruptMs = now + (long)Math.Max(500f, activeStage.spikeIntervalMs * intervalMult);
                }
            }

            // Frenzy flash
            if (frenzyPhase)
            {
                // During the frenzy an extra inner blood ring at 90% of each radius is drawn on
                // every tick.
                for (int i = 0; i < ringStates.Count; i++)
                {
                    DrawRingWarning(bossPos, ringStates[i].Radius * 0.9f, now, 0.3f, ParticleUtils.Colors.Blood);
                }
            }

            return true;
        }

        private void DrawRingWarning(Vec3d bossPos, float radius, long now, float size, int color)
        {
            if (Sapi == null) return;
            // Point count scales with radius, with a floor of 16; a 13-block ring gets 32 points.
            int pts = (int)Math.Max(16, radius * 2.5f);
            for (int p = 0; p < pts; p++)
            {
                // Alternate points rotate in opposite directions at one radian per second, which
                // makes the ring shimmer.
                double ang = Math.PI * 2 * p / pts + now * 0.001 * (p % 2 == 0 ? 1 : -1);
                Vec3d pp = new Vec3d(bossPos.X + Math.Cos(ang) * radius, bossPos.Y + 0.1, bossPos.Z + Math.Sin(ang) * radius);
                Sapi.World.SpawnParticles(
                    new ParticleEffectBuilder().Count(1,1).Color(color).Position(pp, pp.AddCopy(0, 0.6, 0))
                        .Velocity(new Vec3f(0,0.05f,0), new Vec3f(0,0.15f,0)).Life(0.5f).Gravity(0).Size(size, size*0.6f).Quad().Build(), null);
            }
        }

        private void EruptRing(Vec3d bossPos, RingState ring, HashSet<string> hitThisTick)
        {
            if (Sapi == null || activeStage == null) return;
            float damage = ApplyDamageMultiplier(activeStage.spikeDamage);
            // The damaging band is the radius plus or minus half the width. Example: radius 9 with
            // width 2 hits horizontal distances from 8 to 10.
            float dmgRadius = Math.Max(0, ring.Radius - activeStage.spikeWidth * 0.5f);
            float regionRadius = ring.Radius + activeStage.spikeWidth * 0.5f;

            // The search is sized by the band's outer edge. The exact band test on horizontal
            // distance follows below.
            var players = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, bossPos, regionRadius, regionRadius);
            foreach (var splr in players)
            {
                if (splr == null) continue;
                var plr = splr.Entity;
                // Players in another dimension are skipped even when they are within range.
                if (plr == null || !plr.Alive || plr.Pos.Dimension != entity.Pos.Dimension) continue;

                Vec3d diff = plr.Pos.XYZ.SubCopy(bossPos);
                // The vertical offset is ignored, so the band is a cylinder around the boss.
                diff.Y = 0;
                double dist = diff.Length();
                if (dist < dmgRadius || dist > regionRadius) continue;

                if (hitThisTick.Contains(splr.PlayerUID)) continue;
                hitThisTick.Add(splr.PlayerUID);

                plr.ReceiveDamage(ArcanumLib.Common.DamageHelper.Create(entity, EnumDamageType.PiercingAttack, true), damage);
                if (activeStage.slowFactor > 0f)
                {
                    // The modifier is always set under the same key, so repeat hits replace the
                    // slow rather than stack it. walkSpeed is refreshed from the blended stat so
                    // the change takes effect.
                    plr.Stats.Set("walkspeed", "brinevan:bonespikes", -activeStage.slowFactor, false);
                    slowedPlayerUids.Add(splr.PlayerUID);
                    plr.walkSpeed = plr.Stats.GetBlended("walkspeed");
                }

                if (!string.IsNullOrWhiteSpace(activeStage.eruptSound))
                {
                    // A quiet sound plays at each hit player, in addition to the louder one played
                    // at the boss below.
                    BossEffectPlayer.PlaySoundAt(Sapi, plr.Pos.XYZ, activeStage.eruptSound, 32f, 0.15f);
                }
            }

            // Explosion particles
            int pts = (int)Math.Max(20, ring.Radius * 3);
            // Eruption particles use at least 20 points and scale at three per block of radius.
            for (int p = 0; p < pts; p++)
            {
                double ang = Math.PI * 2 * p / pts;
                Vec3d sp = new Vec3d(bossPos.X + Math.Cos(ang) * ring.Radius, bossPos.Y, bossPos.Z + Math.Sin(ang) * ring.Radius);
                Sapi.World.SpawnParticles(
                    new ParticleEffectBuilder().Count(2,4).Color(ParticleUtils.Colors.BoneWhite).Position(sp, sp.AddCopy(0, 2.5, 0))
                        .Velocity(new Vec3f(-0.05f, 0.5f, -0.05f), new Vec3f(0.05f, 1.5f, 0.05f)).Life(0.8f).Gravity(-0.2f).Size(0.35f, 0.15f).Quad().Build(), null);
            }

            if (!string.IsNullOrWhiteSpace(activeStage.eruptSound))
            {
                BossEffectPlayer.PlaySoundAt(Sapi, bossPos, activeStage.eruptSound, 24f, 0.8f);
            }
            // The screen-shake range matches the band's outer edge.
            TriggerScreenShake(0.8f, regionRadius, 0);
        }

        protected override void StopAbility()
        {
            if (Sapi != null)
            {
                // Status effects are removed from players within 64 blocks of the boss at the moment
                // the ability stops; the slow is also removed from every player it was applied to.
                var nearbyPlayers = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, 64f, 64f);
                foreach (var splayer in nearbyPlayers)
                {
                    if (splayer == null) continue;
                    StatusEffectHelper.Remove(Sapi, splayer.PlayerUID, PropertyName());
                    var eplr = splayer.Entity;
                    if (eplr?.Stats != null)
                    {
                        eplr.Stats.Remove("walkspeed", "brinevan:bonespikes");
                        eplr.walkSpeed = eplr.Stats.GetBlended("walkspeed");
                    }
                }
            }
            RemoveWalkspeedFrom(slowedPlayerUids, "brinevan:bonespikes");

            // With no active stage, IsDealingDamage becomes false and any further tick returns
            // false.
            activeStage = null;
            isWindingUp = false;
            ringStates.Clear();

            if (entity != null)
            {
                entity.Pos.Motion?.Set(0, 0, 0);
                // Clears leftover motion and movement controls on the boss when the ability stops.
                if (entity is EntityAgent agent) agent.Controls.StopAllMovement();
            }
        }

        private void RegisterBossAbilityWarning(SpikesStage stage)
        {
            // The warning lasts for the windup plus the active period, in seconds; with the
            // defaults that is 1.2 + 13 = 14.2 s.
            float duration = (stage.windupMs + stage.durationSec * 1000f) / 1000f;
            RegisterBossAbilityWarning(duration, stage.maxTargetRange, stage.debuffNameKey, "bone-spikes", "Bone Spikes", "☠", "#D4D4D4", PropertyName());
        }
    }
}
