/*
 * Runs a boss water attack in three timed phases: a windup at the boss, a wave that travels in a
 * straight line toward the target, and a lingering puddle where the wave stops. ActivateAbility
 * fixes the origin, the flattened direction, the puddle center and the timestamps. OnAbilityTick
 * is then called again and again and moves through the phases using the inWindup, waveActive and
 * puddleActive flags, handing work to StartWave, UpdateWave, EndWave, UpdatePuddle and EndPuddle.
 * The wave hurts each player once per activation but pushes them on every tick they are inside it;
 * the puddle deals damage over time, slows and pulls. EndPuddle and StopAbility reset the shared
 * state and strip the walk-speed modifier and the warning effect from nearby players.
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
    public class EntityBehaviorBossNileTorrent : BossAbilityBase
    {
        private const string LastTorrentKey = "brinevan:bossniletorrent:lastMs";
        protected override string CooldownKey => LastTorrentKey;

        /// <summary>
        /// One configured variant of the attack, read from JSON; the base-class overrides below
        /// pick a stage by its health threshold, cooldown and target range.
        /// </summary>
        private class TorrentStage : BossAbilityStage
        {
            public float waveRange;
            public float waveWidth;
            public float waveSpeed;
            public float waveWidthGrowth;
            public float damage;
            public float knockbackStrength;
            public float puddleRadius;
            public float puddleDurationMs;
            public float puddleSlowFactor;
            public float puddleDotPerSecond;
            public float puddlePullStrength;
            public float puddlePullRadius;
            public float windupMs;
            public int waveSteps;
            public float waveTickRate;
            public float puddleTickRate;
            public string windupSound;
            public string impactSound;
            public string animation;

            /// <summary>
            /// Every value has a fallback, so a stage entry with only the base fields still yields
            /// a full attack, for example an 18-block wave at 9 blocks/s of 5 blocks width.
            /// </summary>
            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                waveRange = json["waveRange"].AsFloat(18f);
                waveWidth = json["waveWidth"].AsFloat(5f);
                waveSpeed = json["waveSpeed"].AsFloat(9f);
                waveWidthGrowth = json["waveWidthGrowth"].AsFloat(0.15f);
                // Damage is resolved from damageLevel or damage by BossDamageTuning, with 10 as
                // the fallback given here.
                damage = BossDamageTuning.Float(json["damageLevel"], json["damage"], 10f);
                knockbackStrength = json["knockbackStrength"].AsFloat(0.75f);
                puddleRadius = json["puddleRadius"].AsFloat(6f);
                puddleDurationMs = json["puddleDurationMs"].AsFloat(4500f);
                puddleSlowFactor = json["puddleSlowFactor"].AsFloat(0.5f);
                puddleDotPerSecond = json["puddleDotPerSecond"].AsFloat(6f);
                puddlePullStrength = json["puddlePullStrength"].AsFloat(0.25f);
                puddlePullRadius = json["puddlePullRadius"].AsFloat(8f);
                windupMs = json["windupMs"].AsFloat(1000f);
                waveSteps = json["waveSteps"].AsInt(8);
                waveTickRate = json["waveTickRate"].AsFloat(80f);
                puddleTickRate = json["puddleTickRate"].AsFloat(250f);
                windupSound = json["windupSound"].AsString("game:sounds/environment/waterwaves");
                sound = json["sound"].AsString("melnevio:sounds/duat/generated/nile_torrent");
                impactSound = json["impactSound"].AsString("game:sounds/effect/largeexplosion");
                soundRange = json["soundRange"].AsFloat(32f);
                animation = json["animation"].AsString("cast");
            }
        }

        private List<TorrentStage> stages = new List<TorrentStage>();
        private TorrentStage activeStage;
        private long activateTimeMs;
        private long windupEndMs;
        private long waveStartMs;
        private long waveEndMs;
        private long puddleEndMs;
        private long lastWaveFxMs;
        private long lastPuddleTickMs;
        private Vec3d waveOrigin;
        private Vec3d waveDir;
        private Vec3d puddleCenter;
        private bool inWindup;
        private bool waveActive;
        private bool puddleActive;
        private bool isTorrenting;
        /// <summary>
        /// Entity ids already damaged by the current wave; it keeps wave damage to one hit per
        /// player per activation while knockback keeps applying.
        /// </summary>
        private readonly HashSet<long> waveHitPlayerIds = new HashSet<long>();

        public EntityBehaviorBossNileTorrent(Entity entity) : base(entity)
        {
        }

        public override string PropertyName() => "bossniletorrent";

        /// <summary>
        /// True from StartWave until EndPuddle or StopAbility, so it covers the wave and puddle
        /// phases but not the windup.
        /// </summary>
        public override bool IsDealingDamage => isTorrenting;

        protected override void InitializeStages(JsonObject attributes)
        {
            stages = ParseStages<TorrentStage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;
        protected override object GetStage(int index) => stages[index];
        protected override float GetStageHealthThreshold(object stage) => ((TorrentStage)stage).whenHealthRelBelow;
        protected override float GetStageCooldown(object stage) => ((TorrentStage)stage).cooldownSeconds;
        protected override float GetMaxTargetRange(object stage) => ((TorrentStage)stage).maxTargetRange;

        /// <summary>
        /// Sets up all the geometry once, so the whole attack stays anchored to where the boss
        /// stood at activation even if it moves later.
        /// </summary>
        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            // Any other stage type, or no Sapi, leaves the ability untouched and starts no
            // cooldown.
            if (!(stageObj is TorrentStage stage) || Sapi == null) return;
            MarkCooldownStart();
            activeStage = stage;
            SetAbilityActive(true);
            inWindup = true;
            waveActive = false;
            puddleActive = false;
            isTorrenting = false;
            waveHitPlayerIds.Clear();

            long now = Sapi.World.ElapsedMilliseconds;
            activateTimeMs = now;
            windupEndMs = now + (long)stage.windupMs;
            waveOrigin = entity.Pos.XYZ.Clone();
            // Direction is the horizontal vector to the target. With no target, or a target almost
            // straight above or below (length under 0.01), it falls back to +X. Example: origin
            // (0,70,0), target (3,72,4) gives (3,0,4), normalized to (0.6,0,0.8).
            waveDir = target != null ? target.Pos.XYZ.SubCopy(waveOrigin) : new Vec3d(1, 0, 0);
            waveDir.Y = 0;
            double wlen = waveDir.Length();
            if (wlen < 0.01) waveDir = new Vec3d(1, 0, 0);
            else waveDir = waveDir.Mul(1.0 / wlen);
            waveStartMs = windupEndMs;
            // Planned wave duration is range over speed; the defaults give 18/9 = 2 s. The 0.1
            // floor keeps a zero or negative speed from dividing by zero (speed 0 gives 180 s).
            // OnAbilityTick recomputes this from the real start time.
            waveEndMs = waveStartMs + (long)(stage.waveRange / Math.Max(0.1f, stage.waveSpeed) * 1000f);
            // The puddle sits at full range along the direction, at the origin's height. With the
            // example direction and range 18 it is (10.8, 70, 14.4).
            puddleCenter = new Vec3d(
                waveOrigin.X + waveDir.X * stage.waveRange,
                waveOrigin.Y,
                waveOrigin.Z + waveDir.Z * stage.waveRange);
            lastWaveFxMs = now;
            lastPuddleTickMs = now;

            TryPlayAnimation(stage.animation);
            TryPlaySound(stage.windupSound, stage.soundRange, 0, stage.soundVolume);

            int waterDeep = ParticleUtils.Colors.Nile;
            int waterBright = ParticleUtils.Colors.NileBright;
            int waterFoam = ParticleUtils.Colors.NileFoam;
            ParticleUtils.SpawnPillar(Sapi, waveOrigin, 6f, stage.waveWidth * 0.35f, waterBright, 24);
            ParticleUtils.SpawnSpiral(Sapi, waveOrigin, stage.waveWidth * 0.8f, 4f, waterDeep, 28, 0.3f);
            QuestParticleUtils.SpawnThemedAuraRing(Sapi, entity, waveOrigin, stage.waveWidth * 1.4f, 22, 0.35f);
            Vec3d waveEnd = waveOrigin.AddCopy(waveDir.X * stage.waveRange, 0, waveDir.Z * stage.waveRange);
            ParticleUtils.SpawnLine(Sapi, waveOrigin.AddCopy(0, 0.1, 0), waveEnd.AddCopy(0, 0.1, 0), waterBright, 24, 0.28f);
            ParticleUtils.SpawnAuraSphere(Sapi, waveOrigin, stage.waveWidth * 0.5f, waterDeep, 20, 0.3f);

            // Warning length spans all three phases; the defaults give (1000 + 2000 + 4500) / 1000
            // = 7.5 s.
            float totalDurationSec = (stage.windupMs + stage.waveRange / Math.Max(0.1f, stage.waveSpeed) * 1000f + stage.puddleDurationMs) / 1000f;
            RegisterBossAbilityWarning(
                totalDurationSec,
                64f,
                stage.debuffNameKey,
                "nile-torrent",
                "Nile Torrent",
                "♒",
                "#2E86AB",
                "bossniletorrent",
                pe => pe.Pos.SquareDistanceTo(waveOrigin) <= 4096,
                null,
                null);
        }

        /// <summary>
        /// Only one phase branch runs per call, in windup, wave, puddle order. Returning false
        /// means there is nothing left to run: a dead or missing entity, no active stage, an
        /// expired puddle, or no phase flag set.
        /// </summary>
        protected override bool OnAbilityTick(float dt)
        {
            if (Sapi == null || activeStage == null || entity == null || !entity.Alive) return false;

            long now = Sapi.World.ElapsedMilliseconds;

            if (inWindup)
            {
                // Windup visuals are limited to one burst per 120 ms. The ring grows with
                // progress: halfway through a 1000 ms windup the radius is 5 × (1 + 0.6 × 0.5) =
                // 6.5.
                if (now - lastWaveFxMs >= 120)
                {
                    lastWaveFxMs = now;

                    float windupProgress = Math.Min(1f, (now - activateTimeMs) / activeStage.windupMs);
                    float ringRadius = activeStage.waveWidth * (1f + 0.6f * windupProgress);
                    QuestParticleUtils.SpawnThemedAuraRing(Sapi, entity, waveOrigin, ringRadius, 16, 0.35f);
                    ParticleUtils.SpawnSpiral(Sapi, waveOrigin, ringRadius * 0.65f, 2f, ParticleUtils.Colors.NileBright, 10, 0.28f);
                    ParticleUtils.SpawnRising(Sapi, waveOrigin, ringRadius * 0.4f, 2.5f, ParticleUtils.Colors.NileFoam, 8, 0.28f, 0.08f);
                }

                if (now >= windupEndMs)
                {
                    inWindup = false;
                    waveActive = true;
                    // The wave clock restarts at the tick that ends the windup rather than at
                    // windupEndMs. A late tick therefore does not make the wave jump forward.
                    waveStartMs = now;
                    waveEndMs = now + (long)(activeStage.waveRange / Math.Max(0.1f, activeStage.waveSpeed) * 1000f);
                    StartWave(activeStage);
                }
                return true;
            }

            if (waveActive)
            {
                UpdateWave(now);
                if (now >= waveEndMs)
                {
                    // EndWave switches on the puddle phase, so the next tick falls through to the
                    // puddle branch.
                    EndWave(activeStage, now);
                }
                return true;
            }

            if (puddleActive)
            {
                // Puddle effects run every puddleTickRate ms. The real gap since the last tick is
                // passed on, so damage per second stays the same when ticks arrive late.
                if (now - lastPuddleTickMs >= activeStage.puddleTickRate)
                {
                    float elapsedSec = (now - lastPuddleTickMs) / 1000f;
                    lastPuddleTickMs = now;
                    UpdatePuddle(elapsedSec);
                }
                if (now >= puddleEndMs)
                {
                    EndPuddle();
                    return false;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Called once, at the windup-to-wave change; it turns on IsDealingDamage and plays the
        /// launch sound, shake and burst.
        /// </summary>
        private void StartWave(TorrentStage stage)
        {
            isTorrenting = true;
            TryPlaySound(stage.sound, stage.soundRange, 0, stage.soundVolume);
            TriggerScreenShake(stage.screenShake, stage.screenShakeRange, 0);

            int waterDeep = ParticleUtils.Colors.Nile;
            int waterBright = ParticleUtils.Colors.NileBright;
            int waterFoam = ParticleUtils.Colors.NileFoam;
            QuestParticleUtils.SpawnThemedExplosion(Sapi, entity, waveOrigin, stage.waveWidth * 0.9f, 3);
            ParticleUtils.SpawnShockwave(Sapi, waveOrigin, stage.waveWidth * 0.7f, waterBright, 30, 0.5f);
            ParticleUtils.SpawnFalling(Sapi, waveOrigin, stage.waveWidth * 0.5f, 3f, waterFoam, 24, 0.3f);
            ParticleUtils.SpawnPillar(Sapi, waveOrigin, 4f, stage.waveWidth * 0.45f, waterDeep, 22);
            ParticleUtils.SpawnSpiral(Sapi, waveOrigin, stage.waveWidth * 0.7f, 3.5f, waterBright, 16, 0.3f);
            lastWaveFxMs = Sapi.World.ElapsedMilliseconds;
        }

        /// <summary>
        /// Runs every tick of the wave phase. The front moves at waveSpeed up to waveRange and
        /// widens by waveWidthGrowth over the full range. Example with defaults at 1 s: distance 9,
        /// width 5 × (1 + 0.15 × 9/18) = 5.375.
        /// </summary>
        private void UpdateWave(long now)
        {
            float elapsedSec = (now - waveStartMs) / 1000f;
            float distance = Math.Min(elapsedSec * activeStage.waveSpeed, activeStage.waveRange);
            // The Math.Max(1, range) divisor keeps a zero range from dividing by zero.
            float currentWidth = activeStage.waveWidth * (1f + activeStage.waveWidthGrowth * (distance / Math.Max(1f, activeStage.waveRange)));
            Vec3d wavePos = waveOrigin.AddCopy(waveDir.X * distance, 0, waveDir.Z * distance);

            // Visuals are limited by waveTickRate, but damage and knockback below run on every
            // call.
            if (now - lastWaveFxMs >= activeStage.waveTickRate)
            {
                lastWaveFxMs = now;
                int waterDeep = ParticleUtils.Colors.Nile;
                int waterBright = ParticleUtils.Colors.NileBright;
                int waterFoam = ParticleUtils.Colors.NileFoam;

                ParticleUtils.SpawnPillar(Sapi, wavePos, 3.8f, currentWidth * 0.45f, waterBright, 26);
                ParticleUtils.SpawnShockwave(Sapi, wavePos, currentWidth * 0.8f, waterDeep, 30, 0.45f);
                ParticleUtils.SpawnAuraRing(Sapi, wavePos, currentWidth * 0.7f, waterFoam, 18, 0.28f);
                ParticleUtils.SpawnFalling(Sapi, wavePos, currentWidth * 0.45f, 2.8f, waterFoam, 16, 0.22f);
                ParticleUtils.SpawnSpiral(Sapi, wavePos, currentWidth * 0.6f, 2.5f, waterBright, 10, 0.25f);

                // The trail runs from one width behind the front (clamped at the origin) to the
                // front. Line particles are about one per 0.9 blocks with at least 4, so distance
                // 9 gives 10.
                Vec3d trailStart = waveOrigin.AddCopy(waveDir.X * Math.Max(0f, distance - currentWidth), 0, waveDir.Z * Math.Max(0f, distance - currentWidth));
                int lineCount = Math.Max(4, (int)(distance / 0.9f));
                ParticleUtils.SpawnLine(Sapi, trailStart.AddCopy(0, 0.05, 0), wavePos.AddCopy(0, 0.05, 0), waterDeep, lineCount, 0.28f);

                float spreadStep = currentWidth * 0.6f;
                for (int i = 0; i < 5; i++)
                {
                    // (-dirZ, dirX) is the direction turned 90 degrees; i from 0 to 4 places five
                    // splashes at -2 to +2 spread steps across the front.
                    float side = (i - 2) * spreadStep;
                    Vec3d particlePos = new Vec3d(
                        wavePos.X - waveDir.Z * side,
                        wavePos.Y,
                        wavePos.Z + waveDir.X * side);
                    ParticleUtils.SpawnImpact(Sapi, particlePos, waterFoam, 6, 0.2f);
                }
            }

            float damage = ApplyDamageMultiplier(activeStage.damage);
            // Players are collected around the origin, not the front, with a radius of the full
            // range plus 1.5 widths, so the scan covers the whole lane for the entire wave.
            float detectionRadius = activeStage.waveRange + currentWidth * 1.5f;
            foreach (IServerPlayer fp in BossBehaviorUtils.GetOnlinePlayersAround(Sapi, waveOrigin, detectionRadius, detectionRadius))
            {
                if (fp == null) continue;
                EntityPlayer pe = fp.Entity;
                if (pe == null || !pe.Alive) continue;
                if (pe.Pos.Dimension != entity.Pos.Dimension) continue;
                Vec3d to = pe.Pos.XYZ.SubCopy(waveOrigin);
                to.Y = 0;
                // forward is the projection onto the wave direction. right and left are the X and
                // Z parts of what is left over, so lateral is the sideways distance from the
                // lane's center line.
                double forward = to.X * waveDir.X + to.Z * waveDir.Z;
                double right = to.X - forward * waveDir.X;
                double left = to.Z - forward * waveDir.Z;
                double lateral = Math.Sqrt(right * right + left * left);
                // A player is hit from half a width behind the origin up to half a width past the
                // current front, and within one width sideways. Example at distance 9, width
                // 5.375: forward 10, lateral 3 is inside, because 10 ≤ 11.6875 and 3 ≤ 5.375.
                if (forward < -currentWidth * 0.5f || forward > distance + currentWidth * 0.5f) continue;
                if (lateral > currentWidth) continue;
                // Push is along the wave plus half strength toward the puddle, with a fixed lift.
                // Defaults give 0.75 forward, 0.375 toward the puddle and Y 0.2625.
                Vec3d knockbackDir = waveDir.Clone().Mul(activeStage.knockbackStrength);
                Vec3d toPuddle = puddleCenter.SubCopy(pe.Pos.XYZ);
                toPuddle.Y = 0;
                double toPuddleLen = toPuddle.Length();
                if (toPuddleLen > 0.01)
                {
                    toPuddle.Mul(1.0 / toPuddleLen).Mul(activeStage.knockbackStrength * 0.5f);
                    knockbackDir.Add(toPuddle);
                }
                knockbackDir.Y = activeStage.knockbackStrength * 0.35f;
                long id = pe.EntityId;
                // Damage, hit effect and impact sound happen once per player per activation. The
                // knockback after this block repeats on every tick the player stays in the lane.
                if (!waveHitPlayerIds.Contains(id))
                {
                    waveHitPlayerIds.Add(id);
                    pe.ReceiveDamage(DamageHelper.Create(entity, EnumDamageType.BluntAttack, true), damage);
                    ParticleUtils.SpawnImpact(Sapi, pe, ParticleUtils.Colors.NileBright, 16, 0.45f);
                    TryPlaySound(activeStage.impactSound, activeStage.soundRange * 0.5f, 0, activeStage.soundVolume);
                }
                BossBehaviorUtils.ApplyPlayerKnockback(pe, knockbackDir, 0.7);
            }
        }

        /// <summary>
        /// Switches from wave to puddle. The puddle's lifetime and tick clock start at the current
        /// tick time.
        /// </summary>
        private void EndWave(TorrentStage stage, long now)
        {
            waveActive = false;
            int waterDeep = ParticleUtils.Colors.Nile;
            int waterBright = ParticleUtils.Colors.NileBright;
            int waterFoam = ParticleUtils.Colors.NileFoam;

            QuestParticleUtils.SpawnThemedExplosion(Sapi, entity, puddleCenter, stage.puddleRadius, 4);
            ParticleUtils.SpawnShockwave(Sapi, puddleCenter, stage.puddleRadius * 1.4f, waterBright, 40, 0.55f);
            ParticleUtils.SpawnFalling(Sapi, puddleCenter, stage.puddleRadius * 0.7f, 3.5f, waterFoam, 32, 0.35f);
            ParticleUtils.SpawnAuraSphere(Sapi, puddleCenter, stage.puddleRadius * 0.6f, waterDeep, 28, 0.35f);
            ParticleUtils.SpawnPillar(Sapi, puddleCenter, 5f, stage.puddleRadius * 0.4f, waterBright, 26);
            ParticleUtils.SpawnSpiral(Sapi, puddleCenter, stage.puddleRadius * 0.5f, 3f, waterDeep, 18, 0.3f);

            puddleActive = true;
            puddleEndMs = now + (long)stage.puddleDurationMs;
            lastPuddleTickMs = now;
        }

        /// <summary>
        /// One damage-over-time tick. Damage scales with the real gap: the defaults give 6 × 0.25 =
        /// 1.5 per tick before the multiplier.
        /// </summary>
        private void UpdatePuddle(float elapsedSec)
        {
            if (Sapi == null || entity == null || activeStage == null || puddleCenter == null) return;

            float tickDamage = ApplyDamageMultiplier(activeStage.puddleDotPerSecond * elapsedSec);
            ApplyRadialDamage(
                puddleCenter,
                activeStage.puddleRadius,
                tickDamage,
                EnumDamageType.BluntAttack,
                null,
                pe =>
                {
                    // The callback passed to ApplyRadialDamage sets a negative walkspeed modifier
                    // under the niletorrent key; 0.5 by default.
                    pe.Stats.Set("walkspeed", "niletorrent", -activeStage.puddleSlowFactor, false);
                    BossBehaviorUtils.UpdatePlayerWalkSpeed(pe, 0.001f);
                });

            // The scan uses the larger of the damage and pull radii, so both effects are checked
            // in one pass.
            float scanRange = Math.Max(activeStage.puddleRadius, activeStage.puddlePullRadius);
            float pullRangeSq = activeStage.puddlePullRadius * activeStage.puddlePullRadius;
            float damageRangeSq = activeStage.puddleRadius * activeStage.puddleRadius;

            int waterDeep = ParticleUtils.Colors.Nile;
            int waterBright = ParticleUtils.Colors.NileBright;
            int waterFoam = ParticleUtils.Colors.NileFoam;

            foreach (IServerPlayer fp in BossBehaviorUtils.GetOnlinePlayersAround(Sapi, puddleCenter, scanRange, scanRange))
            {
                if (fp == null) continue;
                EntityPlayer pe = fp.Entity;
                if (pe == null || !pe.Alive) continue;
                if (pe.Pos.Dimension != entity.Pos.Dimension) continue;

                Vec3d toCenter = puddleCenter.SubCopy(pe.Pos.XYZ);
                toCenter.Y = 0;
                double distSq = toCenter.X * toCenter.X + toCenter.Z * toCenter.Z;

                if (distSq <= pullRangeSq)
                {
                    // Players within 0.5 blocks (squared 0.25) are not pulled, which also avoids
                    // normalizing a near-zero vector.
                    if (distSq > 0.25)
                    {
                        double dist = Math.Sqrt(distSq);
                        Vec3d pullDir = toCenter.Mul(1.0 / dist);
                        // Pull weakens toward the edge but never below 30%. At distance 4 of 8 the
                        // factor is 0.5, giving strength 0.25 × 0.5 × 1.5 = 0.1875. At distance 7
                        // the factor 0.125 is raised to 0.3, giving 0.1125.
                        float pullFactor = (float)Math.Max(0.3, 1.0 - dist / activeStage.puddlePullRadius);
                        double pullStrength = activeStage.puddlePullStrength * pullFactor * 1.5;
                        BossBehaviorUtils.ApplyPlayerKnockback(pe, pullDir.Mul(pullStrength), 0.8);
                    }
                }
                else
                {
                    // Scanned players outside the pull radius lose the niletorrent slow and have
                    // their walk speed refreshed.
                    pe.Stats.Remove("walkspeed", "niletorrent");
                    BossBehaviorUtils.UpdatePlayerWalkSpeed(pe, 0.001f);
                }
            }

            ParticleUtils.SpawnPillar(Sapi, puddleCenter, 4.5f, activeStage.puddleRadius * 0.25f, waterBright, 14);
            long now = Sapi.World.ElapsedMilliseconds;
            // spin makes a full turn every 2 s and inOut loops every 3 s; both come from world
            // time, so the animation does not depend on tick spacing.
            float spin = (now % 2000) / 2000f * (float)Math.PI * 2f;
            float inOut = (now % 3000) / 3000f;
            ParticleUtils.SpawnSpiral(Sapi, puddleCenter, activeStage.puddleRadius * (0.6f - 0.2f * inOut), 2f, waterDeep, 24, 0.25f);
            for (int s = 0; s < 5; s++)
            {
                // Five rings spaced 72 degrees apart at radii from 0.3 to 0.9 of the puddle radius
                // turn together around the center.
                float a = spin + s * (float)Math.PI * 2f / 5f;
                float r = activeStage.puddleRadius * (0.3f + 0.15f * s);
                Vec3d ringPos = new Vec3d(
                    puddleCenter.X + Math.Cos(a) * r,
                    puddleCenter.Y + 0.1,
                    puddleCenter.Z + Math.Sin(a) * r);
                ParticleUtils.SpawnAuraRing(Sapi, ringPos, activeStage.puddleRadius * 0.4f, waterDeep, 9, 0.2f);
            }
            // Foam splashes appear only when the tick lands in the first 50 ms of each 400 ms
            // window, so with 250 ms ticks only some ticks spawn them.
            if (now % 400 < 50)
            {
                for (int i = 0; i < 2; i++)
                {
                    Vec3d p = puddleCenter.AddCopy(
                        (Sapi.World.Rand.NextDouble() - 0.5) * activeStage.puddleRadius * 0.8,
                        0,
                        (Sapi.World.Rand.NextDouble() - 0.5) * activeStage.puddleRadius * 0.8);
                    ParticleUtils.SpawnImpact(Sapi, p, waterFoam, 7, 0.25f);
                }
            }
        }

        /// <summary>
        /// Normal end of the attack. activeStage is cleared before RemovePuddleSlowFromAll, so that
        /// cleanup scans 64 blocks around puddleCenter, not the pull radius.
        /// </summary>
        private void EndPuddle()
        {
            puddleActive = false;
            isTorrenting = false;
            activeStage = null;
            RemovePuddleSlowFromAll();
            waveHitPlayerIds.Clear();
            if (Sapi != null)
            {
                IServerPlayer[] players = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, 64f, 64f);
                for (int i = 0; i < players.Length; i++)
                {
                    IServerPlayer player = players[i];
                    // Removes the effect under the same key that was passed to
                    // RegisterBossAbilityWarning.
                    if (player != null) StatusEffectHelper.Remove(Sapi, player.PlayerUID, "bossniletorrent");
                }
            }
        }

        /// <summary>
        /// Strips the niletorrent walk-speed modifier and zeroes the knockback direction and onHurt
        /// watched attributes. The paths are marked dirty so the reset is synced to clients. With
        /// no puddle center it works around the boss; with no stage it uses 64 blocks.
        /// </summary>
        private void RemovePuddleSlowFromAll()
        {
            if (Sapi == null) return;
            Vec3d center = puddleCenter ?? entity.Pos.XYZ;
            float range = puddleCenter != null && activeStage != null ? activeStage.puddlePullRadius : 64f;
            IServerPlayer[] players = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, center, range, range);
            for (int i = 0; i < players.Length; i++)
            {
                IServerPlayer fp = players[i];
                if (fp == null) continue;
                EntityPlayer pe = fp.Entity;
                if (pe == null) continue;
                pe.Stats?.Remove("walkspeed", "niletorrent");
                BossBehaviorUtils.UpdatePlayerWalkSpeed(pe, 0.001f);
                pe.WatchedAttributes?.SetDouble("kbdirX", 0);
                pe.WatchedAttributes?.SetDouble("kbdirY", 0);
                pe.WatchedAttributes?.SetDouble("kbdirZ", 0);
                pe.WatchedAttributes?.SetFloat("onHurt", 0);
                pe.WatchedAttributes?.MarkPathDirty("kbdirX");
                pe.WatchedAttributes?.MarkPathDirty("kbdirY");
                pe.WatchedAttributes?.MarkPathDirty("kbdirZ");
                pe.WatchedAttributes?.MarkPathDirty("onHurt");
            }
        }

        /// <summary>
        /// Stops the ability at any phase. puddleCenter is cleared first, so
        /// RemovePuddleSlowFromAll scans 64 blocks around the boss rather than around the puddle.
        /// </summary>
        protected override void StopAbility()
        {
            inWindup = false;
            waveActive = false;
            puddleActive = false;
            isTorrenting = false;
            activeStage = null;
            puddleCenter = null;
            waveHitPlayerIds.Clear();
            RemovePuddleSlowFromAll();
            if (Sapi != null)
            {
                IServerPlayer[] players = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, 64f, 64f);
                for (int i = 0; i < players.Length; i++)
                {
                    IServerPlayer player = players[i];
                    if (player != null) StatusEffectHelper.Remove(Sapi, player.PlayerUID, "bossniletorrent");
                }
            }
        }
    }
}
