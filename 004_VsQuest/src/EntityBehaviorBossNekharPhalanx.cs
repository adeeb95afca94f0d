/*
 * Runs a boss ability in which a ring of spear-throwers grows out around the frozen boss during a
 * windup, then rotates and throws spears along lines that damage and slow players. ActivateAbility
 * sets the timing fields and builds the spearman list, and OnAbilityTick then drives each spearman
 * through repeating aim, flight and landing phases until the duration ends or the boss takes
 * enough damage. StopAbility removes the walk-speed slow, from nearby players and from every
 * player recorded as hit, and resets the shared state. DrawSpearmen only renders the ring,
 * rate-limited on its own timestamp, while throw lines and aura rings share the lastFxMs timer.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Common;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace VsQuest
{
    public class EntityBehaviorBossNekharPhalanx : BossAbilityBase
    {
        /// <summary>
        /// Storage key for the last-use time, exposed through CooldownKey so the base class tracks
        /// this ability's cooldown under it.
        /// </summary>
        private const string LastPhalanxKey = "brinevan:bossnekharphalanx:lastMs";

        /// <summary>
        /// Per-stage tuning read from JSON; any missing key falls back to the default shown beside
        /// it.
        /// </summary>
        private class PhalanxStage : BossAbilityStage
        {
            public float phalanxRadius;
            public float spearRange;
            public int spearCount;
            public float rotationSpeed;
            public float throwIntervalMs;
            public float throwTravelTimeMs;
            public float throwDamage;
            public float damageRadius;
            public float windupMs;
            public float durationSec;
            public float interruptDamage;
            public float slowFactor;
            public string throwSound;
            public string hitSound;
            public string animation;

            public override void FromJson(Vintagestory.API.Datastructures.JsonObject json)
            {
                base.FromJson(json);
                phalanxRadius       = json["phalanxRadius"].AsFloat(8f);
                spearRange          = json["spearRange"].AsFloat(18f);
                spearCount          = json["spearCount"].AsInt(8);
                rotationSpeed       = json["rotationSpeed"].AsFloat(12f);
                throwIntervalMs     = json["throwIntervalMs"].AsFloat(2200f);
                throwTravelTimeMs   = json["throwTravelTimeMs"].AsFloat(700f);
                // Both the level entry and the raw entry go to BossDamageTuning, with 18 as the
                // final argument; the interrupt damage on the later line is handled the same way
                // with 40.
                throwDamage         = BossDamageTuning.Float(json["throwDamageLevel"], json["throwDamage"], 18f);
                damageTier          = BossDamageTuning.Tier(json, json["damageTier"], 3);
                damageRadius        = json["damageRadius"].AsFloat(1.4f);
                windupMs            = json["windupMs"].AsFloat(1000f);
                durationSec         = json["durationSec"].AsFloat(15f);
                interruptDamage     = BossDamageTuning.Float(json["interruptDamageLevel"], json["interruptDamage"], 40f);
                // Applied as a negative walkspeed modifier, so the default 0.2 subtracts 0.2 from
                // the blended walk speed of players who are hit.
                slowFactor          = json["slowFactor"].AsFloat(0.2f);
                sound               = json["sound"].AsString("game:sounds/effect/translocate-active");
                soundRange          = json["soundRange"].AsFloat(36f);
                throwSound          = json["throwSound"].AsString("game:sounds/player/throw");
                hitSound            = json["hitSound"].AsString("game:sounds/player/projectilehit");
                animation           = json["animation"].AsString("attack");
            }
        }

        private List<PhalanxStage> stages = new List<PhalanxStage>();

        /// <summary>
        /// State of one thrower. Throwing is false while it waits for NextThrowMs and true while a
        /// spear is in flight until ThrowLandMs. The origin, tip and angle are frozen at throw time
        /// for the later hit test.
        /// </summary>
        private class Spearman
        {
            public int Index;
            public long NextThrowMs;
            public long ThrowLandMs;
            public bool Throwing;
            public double ThrowAngle;
            public Vec3d ThrowOrigin;
            public Vec3d ThrowTip;
        }

        private List<Spearman> spearmen = new List<Spearman>();

        /// <summary>
        /// Every entity slowed during this activation, kept so StopAbility can remove the slow even
        /// from players who have moved out of the 64-block sweep.
        /// </summary>
        private HashSet<EntityPlayer> slowedPlayers = new HashSet<EntityPlayer>();

        /// <summary>
        /// Non-null only while the ability runs, so IsDealingDamage and OnAbilityTick both test it.
        /// </summary>
        private PhalanxStage activeStage;
        private long activeStartMs;
        private long windupEndMs;
        private long abilityEndMs;
        private float startHealth;
        /// <summary>
        /// Rotation of the whole ring in radians; spearman i sits at groupAngle plus i times 2π
        /// divided by the count.
        /// </summary>
        private double groupAngle;
        /// <summary>
        /// Shared throttle for the aura ring and for redrawing in-flight spears. It is reset only
        /// in the aura step, so it stays at the activation time for the whole windup.
        /// </summary>
        private long lastFxMs;
        private bool isWindingUp;
        private long lastSpearDrawMs;

        protected override string CooldownKey => LastPhalanxKey;

        public EntityBehaviorBossNekharPhalanx(Vintagestory.API.Common.Entities.Entity entity) : base(entity)
        {
        }

        public override string PropertyName() => "bossnekharphalanx";

        /// <summary>
        /// Reports damage only after the windup, even though the boss is already frozen during it.
        /// </summary>
        public override bool IsDealingDamage => activeStage != null && !isWindingUp;

        /// <summary>
        /// Clones never start this ability, and an ability already running is not restarted.
        /// </summary>
        protected override bool ShouldCheckAbility() => !IsAbilityActive && !IsBossClone;

        protected override void InitializeStages(Vintagestory.API.Datastructures.JsonObject attributes)
        {
            stages = ParseStages<PhalanxStage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;

        protected override object GetStage(int index) => stages[index];

        protected override float GetStageHealthThreshold(object stage) => ((PhalanxStage)stage).whenHealthRelBelow;

        protected override float GetStageCooldown(object stage) => ((PhalanxStage)stage).cooldownSeconds;

        protected override float GetMaxTargetRange(object stage) => ((PhalanxStage)stage).maxTargetRange;

        /// <summary>
        /// Sets every timing field from a single start time. With defaults the windup ends 1000 ms
        /// in and the ability ends 16000 ms in.
        /// </summary>
        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            var stage = stageObj as PhalanxStage;
            if (stage == null || Sapi == null || entity == null) return;

            MarkCooldownStart();
            activeStage = stage;
            activeStartMs = Sapi.World.ElapsedMilliseconds;
            windupEndMs = activeStartMs + (long)stage.windupMs;
            abilityEndMs = windupEndMs + (long)(stage.durationSec * 1000f);
            isWindingUp = stage.windupMs > 0;
            startHealth = GetEntityHealth();
            groupAngle = 0;
            spearmen.Clear();
            lastFxMs = activeStartMs;

            Vec3d min = entity.Pos.XYZ;
            Vec3d aim = BossBehaviorUtils.GetFlatAimDirection(min, target);
            // Starts the ring's angle pointing at the target, so spearman 0 begins on the
            // boss-to-target line.
            groupAngle = Math.Atan2(aim.Z, aim.X);

            // Spreads the first throws evenly across one interval; with defaults 2200 / 8 = 275
            // ms, so spearman 3 first throws 825 ms after the windup. The Max keeps the divisor
            // non-zero when spearCount is 0, and in that case no spearmen are built at all.
            float interval = stage.throwIntervalMs / Math.Max(1, stage.spearCount);
            for (int i = 0; i < stage.spearCount; i++)
            {
                spearmen.Add(new Spearman
                {
                    Index = i,
                    NextThrowMs = windupEndMs + (long)(i * interval),
                    Throwing = false
                });
            }

            TryPlayAnimation(stage.animation);
            // Freezing is repeated on every tick as well, so the boss stays in place for the whole
            // ability.
            BossBehaviorUtils.StopAiAndFreeze(entity);

            if (isWindingUp)
            {
                ParticleUtils.SpawnPillar(Sapi, min, 8f, 3f, ParticleUtils.Colors.BoneWhite, 18);
            }

            RegisterBossAbilityWarning(stage);
            SetAbilityActive(true);
        }

        /// <summary>
        /// Returns false when the boss is gone or dead, when the end time has passed, or when the
        /// interrupt threshold is met. Otherwise it returns true after advancing the ability by one
        /// tick.
        /// </summary>
        protected override bool OnAbilityTick(float dt)
        {
            if (Sapi == null || activeStage == null || entity == null || !entity.Alive) return false;
            long now = Sapi.World.ElapsedMilliseconds;
            if (now > abilityEndMs) return false;
            BossBehaviorUtils.StopAiAndFreeze(entity);

            Vec3d bossPos = entity.Pos.XYZ;
            float hp = GetEntityHealth();
            // Interruption compares against the health recorded at activation, so damage taken
            // during the windup counts too. With default 40, a boss that started at 300 is
            // interrupted at 260 or below.
            if (startHealth - hp >= activeStage.interruptDamage)
            {
                TriggerScreenShake(1.2f, 28f, 0);
                BossEffectPlayer.PlaySoundAt(Sapi, bossPos, "game:sounds/effect/translocate-breakdimension", 32f, 1f);
                return false;
            }

            if (now < windupEndMs)
            {
                // Linear growth of the ring; halfway through a 1000 ms windup the radius is 8 ×
                // 0.5 = 4. This division is reached only while now is before windupEndMs, which
                // requires a positive windup.
                float progress = (now - activeStartMs) / activeStage.windupMs;
                float currentRadius = activeStage.phalanxRadius * Math.Min(1f, progress);
                DrawSpearmen(bossPos, currentRadius, now, true);
                return true;
            }

            // Runs exactly once, on the first tick after the windup, because the flag is cleared
            // here.
            if (isWindingUp)
            {
                isWindingUp = false;
                TryPlaySound(activeStage.sound, activeStage.soundRange, 0, activeStage.soundVolume);
                TriggerScreenShake(1.6f, 32f, 0);
                QuestParticleUtils.SpawnThemedExplosion(Sapi, entity, bossPos, 3f, 2);
            }

            // Capping dt limits the rotation after a lag spike; at 12 degrees per second the ring
            // turns at most 3 degrees in one tick.
            float deltaTime = Math.Min(dt, 0.25f);
            groupAngle += activeStage.rotationSpeed * deltaTime * GameMath.DEG2RAD;

            DrawSpearmen(bossPos, activeStage.phalanxRadius, now, false);

            for (int i = 0; i < spearmen.Count; i++)
            {
                var spearman = spearmen[i];
                if (!spearman.Throwing)
                {
                    if (now >= spearman.NextThrowMs)
                    {
                        // Same angle formula as DrawSpearmen, so the throw starts from the
                        // spearman's drawn position, lifted to 1.6 above the boss.
                        double angle = groupAngle + spearman.Index * (2 * Math.PI / activeStage.spearCount);
                        Vec3d outerPos = new Vec3d(
                            bossPos.X + Math.Cos(angle) * activeStage.phalanxRadius,
                            bossPos.Y + 1.6,
                            bossPos.Z + Math.Sin(angle) * activeStage.phalanxRadius
                        );

                        // Picks the nearest living player in the boss's dimension around this
                        // spearman, by squared distance. If none is found, the spear is thrown
                        // straight outward along the radial angle.
                        IServerPlayer[] playersNearOuter = BossBehaviorUtils.GetOnlinePlayersAround(
                            Sapi, outerPos, activeStage.spearRange, activeStage.spearRange);
                        EntityPlayer target = null;
                        double minDist = double.MaxValue;
                        foreach (var p in playersNearOuter)
                        {
                            if (p == null) continue;
                            var e = p.Entity;
                            if (e == null || !e.Alive) continue;
                            if (e.Pos.Dimension != entity.Pos.Dimension) continue;

                            double dist = e.Pos.SquareDistanceTo(outerPos);
                            if (dist < minDist)
                            {
                                minDist = dist;
                                target = e;
                            }
                        }
                        if (target != null)
                        {
                            Vec3d dir = target.Pos.XYZ.SubCopy(outerPos);
                            dir.Y = 0;
                            double dirLen = dir.Length();
                            // A target almost directly at the origin horizontally has no usable
                            // direction, so the radial angle is kept.
                            if (dirLen > 0.01)
                            {
                                dir = dir.Mul(1.0 / dirLen);
                                angle = Math.Atan2(dir.Z, dir.X);
                            }
                        }

                        Vec3d flatDir = new Vec3d(Math.Cos(angle), 0, Math.Sin(angle));
                        // The tip is spearRange ahead at the origin's height, and it marks the far
                        // end of the damage line.
                        Vec3d tip = new Vec3d(
                            outerPos.X + flatDir.X * activeStage.spearRange,
                            outerPos.Y,
                            outerPos.Z + flatDir.Z * activeStage.spearRange
                        );

                        spearman.Throwing = true;
                        spearman.ThrowAngle = angle;
                        spearman.ThrowOrigin = outerPos;
                        spearman.ThrowTip = tip;
                        spearman.ThrowLandMs = now + (long)activeStage.throwTravelTimeMs;

                        ParticleUtils.SpawnLine(Sapi, outerPos, tip, ParticleUtils.Colors.BoneWhite, 14, 0.35f);
                        QuestParticleUtils.SpawnThemedExplosion(Sapi, entity, outerPos, 1.2f, 1);
                        BossEffectPlayer.PlaySoundAt(Sapi, outerPos, activeStage.throwSound, activeStage.soundRange, 0.8f);
                    }
                }
                else
                {
                    // Damage is resolved only on landing, using the stored line. A player who
                    // stepped into the line during the travel time is hit, and one who left it is
                    // not.
                    if (now >= spearman.ThrowLandMs)
                    {
                        Vec3d thrustDir = new Vec3d(
                            Math.Cos(spearman.ThrowAngle),
                            0,
                            Math.Sin(spearman.ThrowAngle)
                        );
                        IServerPlayer[] players = BossBehaviorUtils.GetOnlinePlayersAround(
                            Sapi, spearman.ThrowOrigin, activeStage.spearRange, activeStage.spearRange);
                        float throwDamage = ApplyDamageMultiplier(activeStage.throwDamage);
                        foreach (var p in players)
                        {
                            if (p == null) continue;
                            var e = p.Entity;
                            if (e == null || !e.Alive) continue;
                            if (e.Pos.Dimension != entity.Pos.Dimension) continue;

                            Vec3d toPlayer = e.Pos.XYZ.SubCopy(spearman.ThrowOrigin);
                            toPlayer.Y = 0;
                            // Projects the player onto the throw direction and clamps the result
                            // to the spear's length, giving the nearest point on the spear
                            // segment. Example: 5 blocks along and 1 block aside gives distSq 1,
                            // which is within 1.4² = 1.96, so the player is hit.
                            double projectedDist = toPlayer.X * thrustDir.X + toPlayer.Z * thrustDir.Z;
                            projectedDist = Math.Max(0, Math.Min(activeStage.spearRange, projectedDist));
                            Vec3d closestPoint = new Vec3d(
                                spearman.ThrowOrigin.X + thrustDir.X * projectedDist,
                                e.Pos.Y,
                                spearman.ThrowOrigin.Z + thrustDir.Z * projectedDist
                            );
                            double distSq = e.Pos.XYZ.SquareDistanceTo(closestPoint);

                            if (distSq <= activeStage.damageRadius * activeStage.damageRadius)
                            {
                                e.ReceiveDamage(DamageHelper.Create(entity, EnumDamageType.PiercingAttack, true), throwDamage);
                                if (activeStage.slowFactor > 0)
                                {
                                    // The slow uses a fixed modifier key, so repeated hits
                                    // overwrite one value instead of stacking. walkSpeed is
                                    // refreshed from the blended stat so the change applies at
                                    // once.
                                    e.Stats.Set("walkspeed", "brinevan:nekharphalanx", -activeStage.slowFactor, true);
                                    slowedPlayers.Add(e);
                                    e.walkSpeed = e.Stats.GetBlended("walkspeed");
                                }
                                if (!string.IsNullOrWhiteSpace(activeStage.hitSound))
                                {
                                    BossEffectPlayer.PlaySoundAt(Sapi, e.Pos.XYZ, activeStage.hitSound, 32f, 0.15f);
                                }
                            }
                        }

                        QuestParticleUtils.SpawnThemedExplosion(Sapi, entity, spearman.ThrowTip, 2.2f, 1);
                        spearman.Throwing = false;
                        // The next throw is timed from landing, so each spearman cycles about
                        // every interval plus travel time, 2200 + 700 ms with defaults.
                        spearman.NextThrowMs = now + (long)activeStage.throwIntervalMs;
                    }
                    else
                    {
                        // Because lastFxMs resets only every 200 ms below, in-flight lines are
                        // redrawn on ticks in the later part of each 200 ms window.
                        if (now - lastFxMs >= 50)
                        {
                            ParticleUtils.SpawnLine(Sapi, spearman.ThrowOrigin, spearman.ThrowTip, ParticleUtils.Colors.BoneWhite, 8, 0.25f);
                        }
                    }
                }
            }

            if (now - lastFxMs >= 200)
            {
                lastFxMs = now;
                ParticleUtils.SpawnAuraRing(Sapi, bossPos, activeStage.phalanxRadius * 0.4f, ParticleUtils.Colors.BoneWhite, 16, 0.25f);
            }

            return true;
        }

        /// <summary>
        /// Used for both normal ends and interruptions, so it must leave no slow and no spearmen
        /// behind.
        /// </summary>
        protected override void StopAbility()
        {
            if (Sapi != null)
            {
                // Clears the slow from every player within 64 blocks, whether or not they were
                // hit. Players who were hit and moved farther away are cleared below.
                IServerPlayer[] players = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, 64, 64);
                foreach (var p in players)
                {
                    if (p == null) continue;
                    // The key removed here is PropertyName(), the same value passed last to the
                    // warning registration.
                    StatusEffectHelper.Remove(Sapi, p.PlayerUID, PropertyName());
                    var e = p.Entity;
                    if (e != null && e.Stats != null)
                    {
                        e.Stats.Remove("walkspeed", "brinevan:nekharphalanx");
                        e.walkSpeed = e.Stats.GetBlended("walkspeed");
                    }
                }
            }
            // Covers hit players outside the 64-block sweep. Players inside it are simply cleared
            // a second time.
            foreach (var e in slowedPlayers)
            {
                if (e == null || e.Stats == null) continue;
                e.Stats.Remove("walkspeed", "brinevan:nekharphalanx");
                e.walkSpeed = e.Stats.GetBlended("walkspeed");
            }
            slowedPlayers.Clear();
            activeStage = null;
            isWindingUp = false;
            spearmen.Clear();
            if (entity != null)
            {
                // Zeroing motion and stopping controls keeps the boss from drifting on movement
                // left over from the ability.
                entity.Pos.Motion?.Set(0, 0, 0);
                var agent = entity as EntityAgent;
                if (agent != null) agent.Controls.StopAllMovement();
            }
        }

        /// <summary>
        /// Draws each spearman as a short column of particles, throttled to once per 100 ms by its
        /// own timestamp. The windup uses smoke colour, and the active phase uses bone white.
        /// </summary>
        private void DrawSpearmen(Vec3d bossPos, float radius, long now, bool windingUp)
        {
            if (Sapi == null) return;
            if (now - lastSpearDrawMs < 100) return;
            lastSpearDrawMs = now;

            int color = windingUp ? ParticleUtils.Colors.Smoke : ParticleUtils.Colors.BoneWhite;
            for (int i = 0; i < spearmen.Count; i++)
            {
                double angle = groupAngle + i * (2 * Math.PI / spearmen.Count);
                Vec3d spearmanPos = new Vec3d(
                    bossPos.X + Math.Cos(angle) * radius,
                    bossPos.Y + 0.2,
                    bossPos.Z + Math.Sin(angle) * radius
                );

                // During the windup lastFxMs still holds the activation time, so these bursts
                // start 100 ms in and then accompany every later draw.
                if (windingUp && now - lastFxMs >= 100)
                {
                    QuestParticleUtils.SpawnThemedExplosion(Sapi, entity, spearmanPos, 1.2f, 1);
                }

                Sapi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 2)
                    .Color(color)
                    .Position(
                        spearmanPos.AddCopy(-0.15, 0.8, -0.15),
                        spearmanPos.AddCopy(0.15, 1.8, 0.15)
                    )
                    .Velocity(new Vec3f(-0.02f, 0.05f, -0.02f), new Vec3f(0.02f, 0.15f, 0.02f))
                    .Life(0.6f)
                    .Gravity(0f)
                    .Size(0.35f, 0.15f)
                    .Quad()
                    .Build());
            }
        }

        /// <summary>
        /// The warning lasts for the windup plus the active phase; with defaults, (1000 + 15000) /
        /// 1000 = 16 seconds.
        /// </summary>
        private void RegisterBossAbilityWarning(PhalanxStage stage)
        {
            float duration = (stage.windupMs + (stage.durationSec * 1000f)) / 1000f;
            RegisterBossAbilityWarning(
                duration,
                stage.maxTargetRange,
                stage.debuffNameKey,
                "nekhar-phalanx",
                "Nekhar Phalanx",
                "⚔",
                "#A3A3A3",
                PropertyName()
            );
        }
    }
}
