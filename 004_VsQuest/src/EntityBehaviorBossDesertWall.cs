/*
 * Runs a boss ability that sends a strip of wind out from the boss toward a chosen player,
 * damaging, pushing and slowing anyone it passes over. ActivateAbility records the timings and the
 * direction, then freezes the boss. After that, OnAbilityTick first draws a growing preview during
 * the windup, then moves the wall in fixed steps and checks for hits until it leaves maxRange or
 * the duration runs out. wallCenter, wallDir and activeStage are shared between these calls.
 * StopAbility removes the walkspeed modifier and clears activeStage.
 */
using ArcanumLib.Common;
using ArcanumLib.Particles;
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class EntityBehaviorBossDesertWall : BossAbilityBase
    {
        /// <summary>
        /// Settings for one health stage, read from JSON with defaults; with no overrides the wall
        /// is 10 blocks wide, moves 5 blocks per second and stops at 28 blocks.
        /// </summary>
        private class WallStage : BossAbilityStage
        {
            public float wallWidth;
            public float wallSpeed;
            public float maxRange;
            public float damagePerSecond;
            public float durationSec;
            public float windupMs;
            public float slowFactor;
            public string wallSound;
            public string hitSound;
            public string animation;
            public float tickRate;

            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                wallWidth = json["wallWidth"].AsFloat(10f);
                wallSpeed = json["wallSpeed"].AsFloat(5f);
                maxRange = json["maxRange"].AsFloat(28f);
                // This is a per-second rate; each step deals damagePerSecond × tickRate, so the
                // defaults 16 × 0.25 give 4 before the boss damage multiplier.
                damagePerSecond = BossDamageTuning.Float(json["damagePerSecondLevel"], json["damagePerSecond"], 16f);
                durationSec = json["durationSec"].AsFloat(14f);
                windupMs = json["windupMs"].AsFloat(1500f);
                slowFactor = json["slowFactor"].AsFloat(0.35f);
                sound = json["sound"].AsString("melnevio:sounds/duat/generated/desertwindgust");
                soundRange = json["soundRange"].AsFloat(40f);
                wallSound = json["wallSound"].AsString("game:sounds/environment/wind");
                hitSound = json["hitSound"].AsString("game:sounds/player/projectilehit");
                animation = json["animation"].AsString("cast");
                // Seconds between steps; it scales both the distance per step and the damage per
                // step.
                tickRate = json["tickRate"].AsFloat(0.25f);
            }
        }

        private const string LastDesertWallKey = "brinevan:bossdesertwall:lastMs";
        /// <summary>
        /// Every player the wall has slowed, so StopAbility can remove the modifier even from
        /// players who are out of range by then.
        /// </summary>
        private readonly HashSet<string> slowedPlayerUids = new HashSet<string>();
        private List<WallStage> stages = new List<WallStage>();
        private WallStage activeStage;
        private long activeStartMs;
        private long windupEndMs;
        private long abilityEndMs;
        /// <summary>
        /// The wall front's position, advanced along wallDir each step; it starts at the boss's
        /// position.
        /// </summary>
        private Vec3d wallCenter;
        /// <summary>
        /// The flat aim direction toward the target, fixed at activation; the wall never re-aims.
        /// </summary>
        private Vec3d wallDir;
        private bool isWindingUp;
        private float tickAccum;
        /// <summary>
        /// Time of the last preview draw, used to limit preview particles to one burst per 150 ms.
        /// </summary>
        private long lastPreviewMs;

        protected override string CooldownKey => LastDesertWallKey;

        public EntityBehaviorBossDesertWall(Entity entity) : base(entity) { }

        public override string PropertyName() => "bossdesertwall";
        /// <summary>
        /// True only after the windup has ended and while a stage is active; StopAbility ends it by
        /// setting activeStage to null.
        /// </summary>
        public override bool IsDealingDamage => activeStage != null && !isWindingUp;

        /// <summary>
        /// Blocks a second activation while one is running, and stops clones from casting.
        /// </summary>
        protected override bool ShouldCheckAbility() => !IsAbilityActive && !IsBossClone;

        protected override void InitializeStages(JsonObject attributes)
        {
            stages = ParseStages<WallStage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;
        protected override object GetStage(int index) => stages[index];
        protected override float GetStageHealthThreshold(object stage) => ((WallStage)stage).whenHealthRelBelow;
        protected override float GetStageCooldown(object stage) => ((WallStage)stage).cooldownSeconds;
        protected override float GetMaxTargetRange(object stage) => ((WallStage)stage).maxTargetRange;

        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            if (!(stageObj is WallStage stage) || Sapi == null || entity == null) return;

            MarkCooldownStart();
            activeStage = stage;
            activeStartMs = Sapi.World.ElapsedMilliseconds;
            // With the defaults, a cast at time T ends its windup at T+1500 ms and its active
            // phase at T+15500 ms.
            windupEndMs = activeStartMs + (long)stage.windupMs;
            abilityEndMs = windupEndMs + (long)(stage.durationSec * 1000f);
            // When windupMs is 0 this starts false, so the release sound and screen shake further
            // down never play.
            isWindingUp = stage.windupMs > 0;
            tickAccum = 0;

            Vec3d origin = entity.Pos.XYZ;
            Vec3d toPlayer = BossBehaviorUtils.GetFlatAimDirection(origin, target);
            wallDir = toPlayer;
            wallCenter = origin.Clone();

            // Turns the boss to face along the wall's path before it is frozen.
            entity.Pos.Yaw = (float)Math.Atan2(wallDir.Z, wallDir.X);
            if (entity is EntityAgent agent) agent.BodyYaw = entity.Pos.Yaw;

            TryPlayAnimation(stage.animation);

            // The boss is frozen here and again on every tick, so its origin stays put while the
            // wall geometry is measured from it.
            BossBehaviorUtils.StopAiAndFreeze(entity);
            RegisterBossAbilityWarning(stage);
            
            SetAbilityActive(true);
        }

        protected override bool OnAbilityTick(float dt)
        {
            if (Sapi == null || activeStage == null || entity == null || !entity.Alive) return false;

            long now = Sapi.World.ElapsedMilliseconds;
            // This duration cap rarely applies with the defaults, because the range check below
            // ends the wall first.
            if (now > abilityEndMs) return false;

            BossBehaviorUtils.StopAiAndFreeze(entity);

            Vec3d origin = entity.Pos.XYZ;

            if (now < windupEndMs)
            {
                // Goes from 0 to just under 1 across the windup; with windupMs 1500, 750 ms in
                // gives 0.5 and a 14-block preview when maxRange is 28.
                float progress = (now - activeStartMs) / activeStage.windupMs;
                
                if (now - lastPreviewMs >= 150)
                {
                    lastPreviewMs = now;
                    float warningLength = progress * activeStage.maxRange;
                    DrawWallLine(origin, wallDir, warningLength, activeStage.wallWidth, false);
                }
                return true;
            }

            // Runs once, on the first tick after the windup, because it clears the flag.
            if (isWindingUp)
            {
                isWindingUp = false;
                TryPlaySound(activeStage.sound, activeStage.soundRange, 0, activeStage.soundVolume);
                TriggerScreenShake(1.8f, 34f, 0);
            }

            tickAccum += dt;
            // The accumulator is reset to 0, not reduced by tickRate, so any time left over is
            // dropped and steps can come slightly less often than tickRate.
            if (tickAccum < activeStage.tickRate) return true;
            tickAccum = 0;

            // Move wall forward
            float moveDist = activeStage.wallSpeed * activeStage.tickRate;
            // Only X and Z move, so the wall stays at the boss's height; with the defaults each
            // step adds 5 × 0.25 = 1.25 blocks.
            wallCenter.X += wallDir.X * moveDist;
            wallCenter.Z += wallDir.Z * moveDist;

            double distSq = wallCenter.SquareDistanceTo(origin);
            // With the defaults, step 22 reaches 27.5 blocks and step 23 reaches 28.75 blocks and
            // ends the ability, about 5.75 s after the windup.
            if (distSq > activeStage.maxRange * activeStage.maxRange)
            {
                return false; // Out of range
            }

            double currentLength = Math.Sqrt(distSq);
            // The midpoint between the boss and the wall front, so the drawn grid covers the whole
            // distance swept so far.
            Vec3d renderCenter = origin.AddCopy(wallDir.X * currentLength * 0.5, 0, wallDir.Z * currentLength * 0.5);
            DrawWallLine(renderCenter, wallDir, (float)currentLength, activeStage.wallWidth, true);

            // Damage collision
            float damage = ApplyDamageMultiplier(activeStage.damagePerSecond * activeStage.tickRate);
            float halfWidth = activeStage.wallWidth * 0.5f;
            // Searches around the wall front far enough to reach both its full width and its trail
            // back to the boss.
            float searchRange = Math.Max(activeStage.maxRange, halfWidth * 2f);
            IServerPlayer[] players = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, wallCenter, searchRange, searchRange);
            
            // The flat direction turned 90 degrees; projecting onto it gives a player's sideways
            // offset from the wall's centre line.
            Vec3d perpDir = new Vec3d(-wallDir.Z, 0, wallDir.X);

            foreach (var player in players)
            {
                if (player == null) continue;
                EntityPlayer plrEnt = player.Entity;
                if (plrEnt == null || !plrEnt.Alive) continue;
                if (plrEnt.Pos.Dimension != entity.Pos.Dimension) continue;

                Vec3d rel = plrEnt.Pos.XYZ.SubCopy(wallCenter);
                // Height is ignored, so players above or below the strip are still hit.
                rel.Y = 0;

                double forward = rel.X * wallDir.X + rel.Z * wallDir.Z;
                double side = rel.X * perpDir.X + rel.Z * perpDir.Z;

                // The hit box is a rectangle from half a width ahead of the front back to about
                // the boss; with width 10 and length 20, a player 3 blocks to the side and 12
                // blocks behind the front is hit.
                if (Math.Abs(side) <= halfWidth && forward >= -currentLength - halfWidth && forward <= halfWidth)
                {
                    plrEnt.ReceiveDamage(DamageHelper.Create(entity, EnumDamageType.BluntAttack, true), damage);
                    // The push follows the wall direction at 0.2 × wallSpeed, which is 1 with the
                    // default speed.
                    BossBehaviorUtils.ApplyPlayerKnockback(plrEnt, wallDir * (activeStage.wallSpeed * 0.2), 0.75);
                    
                    if (activeStage.slowFactor > 0)
                    {
                        // The modifier is negative, so a slowFactor of 0.35 sets it to −0.35;
                        // every hit uses the same code, so repeat hits write over the entry
                        // instead of stacking.
                        plrEnt.Stats.Set("walkspeed", "brinevan:desertwall", -activeStage.slowFactor, false);
                        slowedPlayerUids.Add(player.PlayerUID);
                        // walkSpeed is recalculated at once so the new modifier takes effect.
                        plrEnt.walkSpeed = plrEnt.Stats.GetBlended("walkspeed");
                    }
                    
                    if (!string.IsNullOrWhiteSpace(activeStage.hitSound))
                    {
                        BossEffectPlayer.PlaySoundAt(Sapi, plrEnt.Pos.XYZ, activeStage.hitSound, 32, 0.15f);
                    }
                }
            }

            // Play wall ambient sound around wallCenter
            if (!string.IsNullOrWhiteSpace(activeStage.wallSound))
            {
                // Plays once per step at the moving front, so the sound follows the wall.
                BossEffectPlayer.PlaySoundAt(Sapi, wallCenter, activeStage.wallSound, activeStage.soundRange, 0.6f);
            }

            return true;
        }

        /// <summary>
        /// Spawns a flat grid of particles centred on the given point, spread over the given length
        /// along dir and the given width across it; dark fire colours show the active wall and
        /// smoke shows the preview.
        /// </summary>
        private void DrawWallLine(Vec3d center, Vec3d dir, float length, float width, bool active)
        {
            if (Sapi == null) return;

            Vec3d perpDir = new Vec3d(-dir.Z, 0, dir.X);
            int windColor = active ? ParticleUtils.Colors.FireDark : ParticleUtils.Colors.Smoke;

            // Sub-steps are clamped; width 10 gives 8 and length 28 gives 9, which makes a grid of
            // 17 × 19 = 323 particles.
            int widthSubs = Math.Max(2, Math.Min(8, (int)(width * 0.8f)));
            int lengthSubs = Math.Max(4, Math.Min(12, (int)(length * 0.33f)));

            // The spacing puts the outermost points at half the width and half the length from the
            // centre; width 10 gives 0.625 blocks between columns.
            double interW = width / Math.Max(1d, 2 * widthSubs);
            double interL = length / Math.Max(1d, 2 * lengthSubs);

            for (int i = -widthSubs; i <= widthSubs; i++)
            {
                Vec3d sideCenter = center.AddCopy(perpDir.X * (i * interW), 0, perpDir.Z * (i * interW));
                for (int j = -lengthSubs; j <= lengthSubs; j++)
                {
                    Vec3d sub = sideCenter.AddCopy(dir.X * (j * interL), 0, dir.Z * (j * interL));
                    Sapi.World.SpawnParticles(new ParticleEffectBuilder()
                        .Count(1, 1)
                        .Color(windColor)
                        .Position(sub.AddCopy(-0.2, 0, -0.2), sub.AddCopy(0.2, 2.5, 0.2))
                        .Velocity(new Vec3f(-0.05f, 0.1f, -0.05f), new Vec3f(0.05f, 0.4f, 0.05f))
                        .Life(active ? 0.5f : 0.3f)
                        .Gravity(0f)
                        .Size(active ? 0.45f : 0.25f, active ? 0.25f : 0.15f)
                        .Quad()
                        .Build());
                }
            }
        }

        /// <summary>
        /// Cleans up the effects of the ability; clearing activeStage makes OnAbilityTick return
        /// false and turns IsDealingDamage off.
        /// </summary>
        protected override void StopAbility()
        {
            if (Sapi != null)
            {
                // Cleanup reaches players within 64 blocks of the boss, and every player the wall
                // slowed has the walkspeed modifier removed.
                IServerPlayer[] players = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, 64f, 64f);
                foreach (var p in players)
                {
                    if (p == null) continue;
                    StatusEffectHelper.Remove(Sapi, p.PlayerUID, PropertyName());
                    EntityPlayer plr = p.Entity;
                    if (plr?.Stats != null)
                    {
                        plr.Stats.Remove("walkspeed", "brinevan:desertwall");
                        plr.walkSpeed = plr.Stats.GetBlended("walkspeed");
                    }
                }
            }
            // Also covers players who were slowed but are now beyond the 64-block sweep.
            RemoveWalkspeedFrom(slowedPlayerUids, "brinevan:desertwall");
            activeStage = null;
            isWindingUp = false;

            if (entity != null)
            {
                // Clears any leftover motion so the boss does not slide once it is no longer
                // frozen.
                entity.Pos.Motion?.Set(0, 0, 0);
                if (entity is EntityAgent agentEntity)
                {
                    agentEntity.Controls.StopAllMovement();
                }
            }
        }

        private void RegisterBossAbilityWarning(WallStage stage)
        {
            // The warning lasts for the windup and the duration together; the defaults give (1500
            // + 14000) / 1000 = 15.5 s.
            float totalDur = ((stage.windupMs) + (stage.durationSec * 1000f)) / 1000f;
            RegisterBossAbilityWarning(
                totalDur,
                stage.maxTargetRange,
                stage.debuffNameKey,
                "desert-wall",
                "Desert Wall",
                "▲",
                "#D97706",
                PropertyName());
        }
    }
}
