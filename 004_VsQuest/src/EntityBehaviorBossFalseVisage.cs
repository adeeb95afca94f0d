/*
 * Runs a timed boss ability that fakes out a player: after a wind-up the boss leaves a frozen
 * one-health copy of itself where it stood, teleports to the nearest player, slashes and slows
 * them, and later the copy explodes. ActivateAbility stores the stage and three deadlines, and
 * OnAbilityTick compares the world clock against them to run the slash, the detonation and the
 * timeout in that order. The slowing stat modifier and the "bossfalsevisage" status effect are
 * cleared again in EndAbility. The boss takes no damage from activation until EndAbility runs.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using ArcanumLib.Commands;
using ArcanumLib.Particles;
using ArcanumLib.Common;
using ArcanumLib.Data;

namespace VsQuest
{
    public class EntityBehaviorBossFalseVisage : BossAbilityBase
    {
        /// <summary>
        /// Key passed to the base class as CooldownKey.
        /// </summary>
        private const string LastVisageKey = "brinevan:bossfalsevisage:lastMs";

        /// <summary>
        /// Per-stage tuning read from JSON. All times are milliseconds, and distances and radii are
        /// blocks.
        /// </summary>
        private class Stage : BossAbilityStage
        {
            public float windupMs;
            public float blastDelayMs;
            public float blastRadius;
            public float blastDamage;
            public float slashDamage;
            public float slashKnockback;
            public float teleportDistance;
            public float decoyLifetimeMs;
            public float slowFactor;
            public string windupSound;
            public string blastSound;

            /// <summary>
            /// Each key falls back to its default when absent, so an empty stage object still gives
            /// a working stage.
            /// </summary>
            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                windupMs = json["windupMs"].AsFloat(1200);
                blastDelayMs = json["blastDelayMs"].AsFloat(1800);
                blastRadius = json["blastRadius"].AsFloat(5f);
                // Damage goes through BossDamageTuning with a level key, an explicit key and a
                // fallback (18 for the blast, 22 for the slash).
                blastDamage = BossDamageTuning.Float(json["blastDamageLevel"], json["blastDamage"], 18f);
                slashDamage = BossDamageTuning.Float(
                    json["slashDamageLevel"],
                    json["slashDamage"],
                    22f);
                slashKnockback = json["slashKnockback"].AsFloat(1.4f);
                teleportDistance = json["teleportDistance"].AsFloat(5f);
                decoyLifetimeMs = json["decoyLifetimeMs"].AsFloat(2500f);
                // Written into the target's walkspeed stat under its own key, so the default of
                // -0.25 is a slowing modifier.
                slowFactor = json["slowFactor"].AsFloat(-0.25f);
                windupSound = json["windupSound"].AsString("game:sounds/effect/translocate-active");
                sound = json["sound"].AsString("melnevio:duat/duat-amon-ra-teleport");
                blastSound = json["blastSound"].AsString("game:sounds/effect/largeexplosion");
                soundRange = json["soundRange"].AsFloat(32f);
            }
        }

        private List<Stage> stages = new List<Stage>();
        private Stage activeStage;
        /// <summary>
        /// Absolute world times in ms. With defaults and activation at 10000: windup ends at 11200,
        /// the blast at 13000 and the decoy lifetime at 13700.
        /// </summary>
        private long windupEndMs;
        private long blastEndMs;
        private long decoyEndMs;
        /// <summary>
        /// Boss position at activation. The decoy spawns here, and it is the blast centre if the
        /// decoy is gone.
        /// </summary>
        private Vec3d decoyPos;
        private Entity decoy;
        /// <summary>
        /// Guard flags so the slash and the blast each fire at most once per activation, even
        /// though both the tick and a callback can reach DetonateDecoy.
        /// </summary>
        private bool slashed;
        private bool blasted;
        private bool invulnerable;

        public EntityBehaviorBossFalseVisage(Entity entity) : base(entity) { }

        public override string PropertyName() => "bossfalsevisage";

        protected override void InitializeStages(JsonObject attributes)
        {
            stages = ParseStages<Stage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;
        protected override object GetStage(int index) => stages[index];
        protected override float GetStageHealthThreshold(object stage) => ((Stage)stage).whenHealthRelBelow;
        protected override float GetStageCooldown(object stage) => ((Stage)stage).cooldownSeconds;
        protected override float GetMaxTargetRange(object stage) => ((Stage)stage).maxTargetRange;

        protected override string CooldownKey => LastVisageKey;

        /// <summary>
        /// The target passed in is only checked for null. The slash target is chosen again by
        /// GetCurrentTarget when the windup ends.
        /// </summary>
        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            if (!(stageObj is Stage stage) || Sapi == null || target == null) return;

            MarkCooldownStart();
            SetAbilityActive(true);
            activeStage = stage;
            slashed = false;
            blasted = false;
            invulnerable = true;

            var now = Sapi.World.ElapsedMilliseconds;
            windupEndMs = now + (long)stage.windupMs;
            blastEndMs = windupEndMs + (long)stage.blastDelayMs;
            decoyEndMs = windupEndMs + (long)stage.decoyLifetimeMs;
            // Cloned so later boss movement and the teleport do not shift the stored decoy
            // position.
            decoyPos = entity.Pos.XYZ.Clone();
            TryPlaySound(stage.windupSound, stage.soundRange, soundVolume: stage.soundVolume);
            TryPlayAnimation("cast");

            QuestParticleUtils.SpawnThemedAuraRing(Sapi, entity, decoyPos, stage.blastRadius);
            ParticleUtils.SpawnPillar(Sapi, decoyPos, 8f, 1.2f, QuestParticleUtils.GetThemedColor(entity));

            RegisterBossAbilityWarning(stage);
        }

        /// <summary>
        /// Returns true while the ability still waits on a deadline. It returns false once the
        /// ability has ended, no decoy exists, or the decoy lifetime runs out.
        /// </summary>
        protected override bool OnAbilityTick(float dt)
        {
            if (Sapi == null || activeStage == null) return false;
            var now = Sapi.World.ElapsedMilliseconds;

            if (now < windupEndMs) return true; // still winding up

            // Runs once, on the first tick at or past windupEndMs. ExecuteBaitAndSwitch may itself
            // end the ability when no target is found, which the next check catches.
            if (now >= windupEndMs && !slashed)
            {
                ExecuteBaitAndSwitch(activeStage);
                slashed = true;
            }

            if (!IsAbilityActive || activeStage == null) return false;

            // DetonateDecoy calls EndAbility, so after a blast the following check returns false.
            if (now >= blastEndMs && !blasted)
            {
                DetonateDecoy(activeStage);
                blasted = true;
            }

            if (!IsAbilityActive || activeStage == null || decoy == null) return false;

            // Covers a decoy lifetime shorter than the blast delay, or a decoy killed early.
            // EndAbility then despawns it without a blast.
            if (now >= decoyEndMs || (decoy != null && !decoy.Alive))
            {
                EndAbility();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Leaves the decoy behind, teleports the boss near the target, deals slash damage and
        /// knockback, and applies the slow.
        /// </summary>
        private void ExecuteBaitAndSwitch(Stage stage)
        {
            if (Sapi == null || entity == null || activeStage == null) return;
            var target = GetCurrentTarget();
            if (target == null || !target.Alive)
            {
                EndAbility();
                return;
            }

            // Horizontal unit direction from the decoy spot to the target. If they stand within
            // 0.01 blocks, +X is used so the division never hits zero.
            var toTarget = target.Pos.XYZ - decoyPos;
            toTarget.Y = 0;
            double len = toTarget.Length();
            if (len < 0.01) toTarget = new Vec3d(1, 0, 0);
            else toTarget = toTarget.Mul(1.0 / len);

            // Lands teleportDistance blocks from the target on the decoy's side. For example,
            // decoy at x=0, target at x=10 and distance 5 puts the boss at x=5.
            var slashPos = target.Pos.XYZ.AddCopy(
                -toTarget.X * stage.teleportDistance,
                0,
                -toTarget.Z * stage.teleportDistance);

            // The decoy must spawn before the teleport so it takes the pre-teleport position.
            SpawnDecoy(decoyPos, stage);
            entity.TeleportTo(slashPos);

            // Teleport particles
            ParticleUtils.SpawnShadowExplosion(Sapi, decoyPos, 2f, 2);
            ParticleUtils.SpawnShadowExplosion(Sapi, slashPos, 1.5f, 2);
            TryPlaySound(stage.sound, stage.soundRange, soundVolume: stage.soundVolume);

            float damage = ApplyDamageMultiplier(stage.slashDamage);
            target.ReceiveDamage(DamageHelper.Create(entity, EnumDamageType.Crushing, true), damage);
            
            // Pushes the target back toward the decoy side, with a lift of a quarter of the
            // strength. The default of 1.4 gives (-1.4, 0.35, 0) in the example above.
            var kb = new Vec3d(-toTarget.X * stage.slashKnockback, 0.25f * stage.slashKnockback, -toTarget.Z * stage.slashKnockback);
            BossBehaviorUtils.ApplyPlayerKnockback(target, kb);

            if (target.Stats != null)
            {
                target.Stats.Set("walkspeed", "brinevan:falsevisage", stage.slowFactor, true);
                BossBehaviorUtils.UpdatePlayerWalkSpeed(target);
            }
            TryPlayAnimation("attack");

            // Slash visual feedback
            ParticleUtils.SpawnImpact(Sapi, target, QuestParticleUtils.GetThemedColor(entity));
            // The warning effect is dropped from the slashed player as soon as the hit lands.
            StatusEffectHelper.Remove(Sapi, target.PlayerUID, "bossfalsevisage");
        }

        /// <summary>
        /// Builds a copy of the boss from its own entity properties. Any failure is logged and
        /// leaves decoy null, which makes the next tick return false.
        /// </summary>
        private void SpawnDecoy(Vec3d pos, Stage stage)
        {
            if (Sapi == null) return;
            try
            {
                var props = entity.Properties;
                decoy = Sapi.World.ClassRegistry.CreateEntity(props);
                if (decoy == null) return;

                // The Y coordinate carries the dimension offset (Dimension times
                // DimensionBoundary), so the copy appears in the boss's dimension.
                decoy.Pos.SetPosWithDimension(new Vec3d(pos.X, pos.Y + entity.Pos.Dimension * BlockPos.DimensionBoundary, pos.Z));
                decoy.Pos.SetFrom(decoy.Pos);
                decoy.SetAndMarkDirty("brinevan:falsevisage", true);
                decoy.WatchedAttributes.SetBool("brinevan:bossclone", true);
                decoy.SetAndMarkDirty("showHealthbar", false);

                Sapi.World.SpawnEntity(decoy);

                // Health is set after SpawnEntity, and one hit is enough to kill the decoy.
                var health = decoy.GetBehavior<EntityBehaviorHealth>();
                if (health != null)
                {
                    health.MaxHealth = 1f;
                    health.Health = 1f;
                }

                BossBehaviorUtils.StopAiAndFreeze(decoy);

                // Backup detonation blastDelayMs after spawning, which matches blastEndMs. The
                // blasted flag and the null decoy left by EndAbility stop a second or late blast.
                RegisterCallbackTracked(_ =>
                {
                    if (decoy != null && !blasted) DetonateDecoy(stage);
                }, (int)stage.blastDelayMs);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[FalseVisage] Failed to spawn decoy: {0}", ex);
            }
        }

        /// <summary>
        /// Explodes at the decoy's current position if it is still alive, otherwise at decoyPos,
        /// then ends the ability.
        /// </summary>
        private void DetonateDecoy(Stage stage)
        {
            if (Sapi == null || blasted) return;
            blasted = true;
            var pos = decoyPos;
            if (decoy != null && decoy.Alive)
            {
                pos = decoy.Pos.XYZ;
                Sapi.World.DespawnEntity(decoy, new EntityDespawnData { Reason = EnumDespawnReason.Removed });
            }

            float damage = ApplyDamageMultiplier(stage.blastDamage);
            float radius = stage.blastRadius;

            TryPlaySound(stage.blastSound, stage.soundRange, soundVolume: stage.soundVolume);
            TriggerScreenShake(1.8f, 30f);
            ParticleUtils.SpawnShadowExplosion(Sapi, pos, radius, 3);
            ParticleUtils.SpawnShockwave(Sapi, pos, radius * 1.2f, QuestParticleUtils.GetThemedColor(entity));

            // The player query is only a box around the blast. The squared-distance test below
            // trims it to a sphere, for example radius 5 compares against 25.
            foreach (var p in BossBehaviorUtils.GetOnlinePlayersAround(Sapi, pos, radius, radius))
            {
                if (p == null) continue;
                var ep = p.Entity;
                if (ep == null || !ep.Alive) continue;
                if (ep.Pos.Dimension != entity.Pos.Dimension) continue;

                if (ep.Pos.SquareDistanceTo(pos) <= radius * radius)
                {
                    ep.ReceiveDamage(DamageHelper.Create(entity, EnumDamageType.Fire, true), damage);
                    var diff = ep.Pos.XYZ - pos;
                    diff.Y = 0;
                    double len = diff.Length();
                    // Players within 0.1 blocks horizontally get damage but no knockback, because
                    // they have no usable direction.
                    if (len > 0.1)
                    {
                        diff = diff.Mul(1.0 / len);
                        var kb = new Vec3d(diff.X * 1.2f, 0.35f, diff.Z * 1.2f);
                        BossBehaviorUtils.ApplyPlayerKnockback(ep, kb);
                    }
                }
            }

            EndAbility();
        }

        /// <summary>
        /// Nearest living player in the boss's dimension within the stage's target range, or within
        /// 30 blocks when no stage is active. The comparison uses squared distance.
        /// </summary>
        private EntityPlayer GetCurrentTarget()
        {
            if (Sapi == null) return null;
            float maxTargetRange = activeStage?.maxTargetRange ?? 30f;
            var players = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, maxTargetRange, maxTargetRange);
            EntityPlayer closest = null;
            double minDist = double.MaxValue;
            foreach (var p in players)
            {
                if (p == null) continue;
                var ep = p.Entity;
                if (ep == null || !ep.Alive) continue;
                if (ep.Pos.Dimension != entity.Pos.Dimension) continue;
                double d = ep.Pos.SquareDistanceTo(entity.Pos.XYZ);
                if (d < minDist)
                {
                    minDist = d;
                    closest = ep;
                }
            }
            return closest;
        }

        private void RegisterBossAbilityWarning(Stage stage)
        {
            // totalDuration = windupMs + blastDelayMs
            float totalDuration = (stage.windupMs + stage.blastDelayMs) / 1000f;
            RegisterBossAbilityWarning(
                totalDuration,
                64f,
                stage.debuffNameKey,
                "false-visage",
                "False Visage",
                "✦",
                "#A855F7",
                "bossfalsevisage");
        }

        protected override void StopAbility()
        {
            EndAbility();
        }

        /// <summary>
        /// Shared teardown for the timeout, the blast, the missing target and external stops. It
        /// removes the decoy, lifts invulnerability and resets the walkspeed modifier to 0.
        /// </summary>
        private void EndAbility()
        {
            SetAbilityActive(false);
            invulnerable = false;
            if (Sapi != null)
            {
                if (decoy != null && decoy.Alive)
                {
                    Sapi.World.DespawnEntity(decoy, new EntityDespawnData { Reason = EnumDespawnReason.Removed });
                }

                // The cleanup reaches only players within 64 blocks of the boss's current
                // position.
                var players = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, 64f, 64f);
                foreach (var player in players)
                {
                    if (player == null) continue;
                    StatusEffectHelper.Remove(Sapi, player.PlayerUID, "bossfalsevisage");
                    if (player.Entity?.Stats != null)
                    {
                        player.Entity.Stats.Set("walkspeed", "brinevan:falsevisage", 0f, true);
                        BossBehaviorUtils.UpdatePlayerWalkSpeed(player.Entity);
                    }
                }
            }
            activeStage = null;
            decoy = null;
        }

        /// <summary>
        /// The base handler runs first, then the damage is zeroed while the ability is active.
        /// </summary>
        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            base.OnEntityReceiveDamage(damageSource, ref damage);
            if (invulnerable) damage = 0;
        }
    }
}
