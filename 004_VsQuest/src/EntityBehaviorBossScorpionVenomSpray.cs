/*
 * Runs a boss ability that telegraphs a cone in front of the boss and, after a windup, sprays
 * venom into it. ActivateAbility fixes the cone's origin and flat direction, draws a warning fan
 * and schedules ExecuteSpray after windupMs. ExecuteSpray damages players inside the cone, raises
 * their intoxication and adds walk-speed and healing modifiers. Each hit player is recorded in
 * poisonedUids and gets a timed callback that strips the modifiers. EndSpray runs on stop, death
 * and despawn; it clears the active flags, strips the modifiers from every recorded player and
 * removes the warning status effect from players within 64 blocks.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Common;
using ArcanumLib.Data;
using ArcanumLib.Particles;
using VsQuest.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class EntityBehaviorBossScorpionVenomSpray : BossAbilityBase
    {
        protected override string CooldownKey => LastSprayKey;

        /// <summary>
        /// Key for the last-use time that the base class reads through CooldownKey.
        /// </summary>
        private const string LastSprayKey = "brinevan:bossscorpionvenomspray:lastMs";
        private const string DebuffUntilKey = "brinevan:bossscorpionvenomspray:until";
        /// <summary>
        /// One modifier code serves both the walkspeed and healing stats, so removal has to reset
        /// both under this code, and a second hit overwrites the earlier modifier instead of
        /// stacking a new one.
        /// </summary>
        private const string DebuffStatKey = "brinevan:bossscorpionvenomspray:stat";

        private class VenomStage : BossAbilityStage
        {
            public float sprayRange;
            public float coneAngleDeg;
            public float damage;
            public float windupMs;
            public float poisonPerSecond;
            public float poisonDurationSec;
            public float slowFactor;
            public float healingReduction;
            public string windupSound;
            public string spraySound;

            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                // Defaults: a 14-block, 60-degree cone, 1.2 s windup, 6 poison per second for 6 s,
                // -25% walk speed and -35% healing.
                sprayRange = json["sprayRange"].AsFloat(14);
                coneAngleDeg = json["coneAngleDeg"].AsFloat(60);
                // BossDamageTuning picks the damage from either the damageLevel or the damage
                // field, with 10 as the fallback.
                damage = BossDamageTuning.Float(json["damageLevel"], json["damage"], 10.0f);
                windupMs = json["windupMs"].AsFloat(1200);
                poisonPerSecond = json["poisonPerSecond"].AsFloat(6);
                poisonDurationSec = json["poisonDurationSec"].AsFloat(6);
                slowFactor = json["slowFactor"].AsFloat(-0.25f);
                healingReduction = json["healingReduction"].AsFloat(-0.35f);
                windupSound = json["windupSound"].AsString("game:sounds/effect/translocate-active");
                spraySound = json["spraySound"].AsString("game:sounds/effect/squish");
                soundRange = json["soundRange"].AsFloat(32f);
            }
        }

        /// <summary>
        /// Stages parsed from the behavior attributes; the base class selects one by index and
        /// health threshold.
        /// </summary>
        private List<VenomStage> stages = new List<VenomStage>();

        /// <summary>
        /// True from activation until the spray or EndSpray. OnAbilityTick returns it to keep the ability
        /// running through the windup.
        /// </summary>
        private bool sprayActive;
        /// <summary>
        /// Captured once at activation, so the cone stays where it was telegraphed even if the boss
        /// moves or turns during the windup.
        /// </summary>
        private Vec3d coneOrigin;
        private Vec3d coneDirection;
        /// <summary>
        /// UIDs of players whose stat modifiers are still applied; EndSpray uses it to strip them
        /// early.
        /// </summary>
        private HashSet<string> poisonedUids = new HashSet<string>();
        /// <summary>
        /// Expiry time of the most recent poison application, in server elapsed milliseconds; it is
        /// written to each hit player's attributes.
        /// </summary>
        private long poisonUntilMs;

        public EntityBehaviorBossScorpionVenomSpray(Entity entity) : base(entity) { }
        public override string PropertyName() => "bossscorpionvenomspray";

        protected override void InitializeStages(JsonObject attributes)
        {
            stages = ParseStages<VenomStage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;
        protected override object GetStage(int index) => stages[index];
        protected override float GetStageHealthThreshold(object stage) => ((VenomStage)stage).whenHealthRelBelow;
        protected override float GetStageCooldown(object stage) => ((VenomStage)stage).cooldownSeconds;
        protected override float GetMaxTargetRange(object stage) => ((VenomStage)stage).sprayRange;

        protected override bool OnAbilityTick(float dt)
        {
            return sprayActive;
        }

        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            var stage = stageObj as VenomStage;
            // Without a stage, a server API or a target nothing is scheduled, and the cooldown is
            // not started.
            if (stage == null || Sapi == null || target == null) return;

            // The cooldown starts at activation, so it still counts if the boss dies during the
            // windup.
            MarkCooldownStart();

            sprayActive = true;
            SetAbilityActive(true);
            coneOrigin = entity.Pos.XYZ.Clone();

            // Only the horizontal direction is kept, so height differences never tilt the cone.
            Vec3d toTarget = target.Pos.XYZ - coneOrigin;
            toTarget.Y = 0;
            // If the target stands almost exactly on the boss, +X is used so that Normalize never
            // gets a zero-length vector.
            if (toTarget.Length() < 0.01) toTarget = new Vec3d(1, 0, 0);
            coneDirection = toTarget.Normalize();

            TryPlayAnimation("attack");
            TryPlaySound(stage.windupSound, stage.soundRange, 0, stage.soundVolume);

            // This fan is drawn at alpha 0.65; the fan drawn at the spray uses 1.0, so the warning
            // looks fainter than the hit.
            DrawConeFan(stage, ParticleUtils.Colors.PoisonGreen, 0.65f, 1.2f);

            RegisterBossAbilityWarning(stage);

            // The callback fires after windupMs. If the boss has died by then, EndSpray runs
            // instead of the spray, and the flags are cleared either way.
            RegisterCallbackTracked(_ =>
            {
                if (entity == null || !entity.Alive)
                {
                    EndSpray();
                    return;
                }

                ExecuteSpray(stage);
                sprayActive = false;
                SetAbilityActive(false);
            }, (int)stage.windupMs);
        }

        private void ExecuteSpray(VenomStage stage)
        {
            if (Sapi == null) return;

            TryPlaySound(stage.spraySound, stage.soundRange, 0, stage.soundVolume);
            TriggerScreenShake(1.4f, 26, 0);

            float dmg = ApplyDamageMultiplier(stage.damage);
            // The configured angle is at least 1 degree and is halved. The default 60 degrees
            // gives 30 degrees, or about 0.524 rad, on each side of the aim.
            float halfAngle = Math.Max(1f, stage.coneAngleDeg) * GameMath.DEG2RAD * 0.5f;
            int color = ParticleUtils.Colors.PoisonGreen;

            DrawConeFan(stage, color, 1f, 1.6f);

            // The range query only narrows the candidates; IsInCone below makes the exact flat
            // check against the stored origin.
            foreach (var sp in BossBehaviorUtils.GetOnlinePlayersAround(Sapi, coneOrigin, stage.sprayRange, stage.sprayRange))
            {
                if (sp == null) continue;
                EntityPlayer p = sp.Entity;
                if (p == null || !p.Alive) continue;
                // Players in another dimension can share coordinates with the boss, so they are
                // skipped.
                if (p.Pos.Dimension != entity.Pos.Dimension) continue;
                if (!IsInCone(p.Pos.XYZ, coneOrigin, coneDirection, stage.sprayRange, halfAngle)) continue;

                p.ReceiveDamage(DamageHelper.Create(entity, EnumDamageType.PiercingAttack, affectArmor: true), dmg);

                if (stage.poisonDurationSec > 0f && stage.poisonPerSecond > 0f)
                {
                    // With the defaults the toxin is 6 × 6 = 36. After the clamp to [0, 1] a
                    // single hit therefore sets intoxication to 1.
                    float toxin = stage.poisonPerSecond * stage.poisonDurationSec;
                    float cur = p.WatchedAttributes.GetFloat("intoxication", 0f);
                    p.SetAndMarkDirty("intoxication", GameMath.Clamp(cur + toxin, 0f, 1f));

                    long startMs = Sapi.World.ElapsedMilliseconds;
                    poisonUntilMs = startMs + (int)(stage.poisonDurationSec * 1000f);
                    p.SetAndMarkDirty("brinevan:poisonuntil", poisonUntilMs);
                }

                if (p.Stats != null)
                {
                    p.Stats.Set("walkspeed", DebuffStatKey, stage.slowFactor, true);
                    p.Stats.Set("healingeffectivness", DebuffStatKey, stage.healingReduction, true);
                    BossBehaviorUtils.UpdatePlayerWalkSpeed(p, 0.001f);
                    poisonedUids.Add(sp.PlayerUID);
                    // Each hit schedules its own removal after poisonDurationSec. With the default
                    // 6 s, the modifiers are reset 6000 ms after the spray.
                    RegisterCallbackTracked(_ => RemoveStatsFromPlayer(sp), (int)(stage.poisonDurationSec * 1000f));
                }

                ParticleUtils.SpawnImpact(Sapi, p, color, 6, 0.3f);
            }

            // The closing explosion sits three quarters of the way along the cone. At the default
            // range of 14 that is 10.5 blocks from the origin.
            Vec3d impactCenter = coneOrigin.AddCopy(coneDirection * (stage.sprayRange * 0.75));
            QuestParticleUtils.SpawnThemedExplosion(Sapi, entity, impactCenter, stage.sprayRange * 0.35f, 2);
        }

        /// <summary>
        /// A flat 2D test: Y is ignored, points beyond range are excluded and points within 0.01 of
        /// the origin count as inside. Otherwise the unit vector's dot product with forward must be
        /// at least cos(halfAngle). With a 30-degree half angle the threshold is about 0.866, so a
        /// player 45 degrees off the aim (dot about 0.707) is missed.
        /// </summary>
        private bool IsInCone(Vec3d pos, Vec3d origin, Vec3d forward, float range, float halfAngle)
        {
            Vec3d to = pos - origin;
            to.Y = 0;
            double dist = to.Length();
            if (dist > range) return false;
            if (dist < 0.01) return true;
            to = to.Mul(1.0 / dist);

            double dot = to.X * forward.X + to.Z * forward.Z;
            double cosHalf = Math.Cos(halfAngle);
            return dot >= cosHalf;
        }

        private void DrawConeFan(VenomStage stage, int color, float alpha, float height)
        {
            if (Sapi == null) return;

            float halfAngle = Math.Max(1f, stage.coneAngleDeg) * GameMath.DEG2RAD * 0.5f;
            // Seven rays spread evenly from -halfAngle to +halfAngle: t runs -1, -2/3, -1/3, 0,
            // 1/3, 2/3, 1.
            int lines = 7;
            for (int i = 0; i < lines; i++)
            {
                double t = (double)i / (lines - 1) * 2.0 - 1.0;
                double ang = t * halfAngle;
                double cos = Math.Cos(ang);
                double sin = Math.Sin(ang);
                // Rotates the flat cone direction by ang in the XZ plane, using the standard 2D
                // rotation formula.
                double dirX = coneDirection.X * cos - coneDirection.Z * sin;
                double dirZ = coneDirection.X * sin + coneDirection.Z * cos;

                // Each ray runs from a point above the origin down to 0.6 blocks above the
                // origin's height at full spray range.
                Vec3d a = coneOrigin.AddCopy(0, height, 0);
                Vec3d b = coneOrigin.AddCopy(dirX * stage.sprayRange, 0.6, dirZ * stage.sprayRange);
                ParticleUtils.SpawnLine(Sapi, a, b, color, 12, 0.25f);
            }
        }

        private void RemoveStatsFromPlayer(IServerPlayer sp)
        {
            if (sp?.Entity == null) return;
            EntityPlayer p = sp.Entity;
            if (p.Stats == null) return;
            // Setting the shared modifier code to 0 cancels both debuffs.
            p.Stats.Set("walkspeed", DebuffStatKey, 0f, true);
            p.Stats.Set("healingeffectivness", DebuffStatKey, 0f, true);
            BossBehaviorUtils.UpdatePlayerWalkSpeed(p, 0.001f);
            poisonedUids.Remove(sp.PlayerUID);
        }

        private void RegisterBossAbilityWarning(VenomStage stage)
        {
            float telegraphSeconds = stage.windupMs / 1000f;
            // The warning lasts for the windup (1.2 s by default). The filter keeps players within
            // 64 blocks, because 4096 is 64 squared.
            RegisterBossAbilityWarning(
                telegraphSeconds,
                64f,
                stage.debuffNameKey,
                "scorpion-venom-spray",
                "Venom Spray",
                "☠",
                "#22C55E",
                "bossscorpionvenomspray",
                pe => pe.Pos.SquareDistanceTo(this.entity.Pos.XYZ) <= 4096,
                null,
                stage);
        }

        protected override void StopAbility()
        {
            EndSpray();
        }

        // The debuffs outlast the spray, so a boss that dies or despawns before their timed
        // removal strips them here.
        public override void OnEntityDeath(DamageSource damageSourceForDeath)
        {
            EndSpray();
            base.OnEntityDeath(damageSourceForDeath);
        }

        public override void OnEntityDespawn(EntityDespawnData despawn)
        {
            EndSpray();
            base.OnEntityDespawn(despawn);
        }

        private void EndSpray()
        {
            sprayActive = false;
            SetAbilityActive(false);

            if (Sapi != null)
            {
                // The loop iterates over a copy, because RemoveStatsFromPlayer removes entries
                // from poisonedUids, and changing a HashSet inside its own foreach would throw.
                foreach (string uid in new List<string>(poisonedUids))
                {
                    IServerPlayer sp = QuestOnlinePlayers.GetByUid(uid);
                    // Players who are offline are skipped, and the Clear below forgets them
                    // anyway.
                    if (sp != null) RemoveStatsFromPlayer(sp);
                }
                poisonedUids.Clear();

                // This radius matches the 64-block range used by the warning.
                const float r = 64f;
                var players = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, this.entity.Pos.XYZ, r, r);
                for (int i = 0; i < players.Length; i++)
                {
                    IServerPlayer sp = players[i];
                    if (sp == null) continue;
                    StatusEffectHelper.Remove(Sapi, sp.PlayerUID, "bossscorpionvenomspray");
                }
            }
        }
    }
}
