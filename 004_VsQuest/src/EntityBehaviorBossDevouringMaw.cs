/*
 * Runs a boss area attack in three timed steps: a windup, then one inward pull, then a bite with
 * damage and outward knockback. ActivateAbility starts the cooldown, plays the cast effects and
 * schedules two chained callbacks. The first callback runs ExecutePull after windupMs; the second
 * runs ExecuteBite after a further biteDelayMs and then EndMaw. The mawActive flag is set at
 * activation and cleared by EndMaw or StopAbility, and OnAbilityTick reports it.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Common;
using ArcanumLib.Particles;
using VsQuest;
using ArcanumLib.Utils;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Singular radial hazard ability providing a strong gravity well
    /// that pulls players in towards the boss center.
    /// After the pull reaches the boss, deals damage and a massive knockback wave.
    /// </summary>
    public class EntityBehaviorBossDevouringMaw : BossAbilityBase
    {
        /// <summary>
        /// Stored through CooldownKey so the base class can read and write the time of the last
        /// use.
        /// </summary>
        private const string LastMawKey = "brinevan:bossdevouringmaw:lastMs";
        /// <summary>
        /// True from ActivateAbility until EndMaw or StopAbility clears it; OnAbilityTick reports
        /// this value.
        /// </summary>
        private bool mawActive = false;

        protected override string CooldownKey => LastMawKey;

        private List<MawStage> stages = new List<MawStage>();

        /// <summary>
        /// Per-stage tuning, parsed from JSON by ParseStages; the base stage also supplies the
        /// health threshold, cooldown, sound volume and debuff name key used below.
        /// </summary>
        private class MawStage : BossAbilityStage
        {
            public float mawRadius;
            public float pullRadius;
            public float damage;
            public float windupMs;
            public float biteDelayMs;
            public float pullStrength;
            public float knockbackStrength;
            public string windupSound;
            public string biteSound;

            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                // The defaults give a 5-block bite zone inside a 12-block pull zone, so players
                // between the two radii get pulled.
                mawRadius = json["mawRadius"].AsFloat(5f);
                pullRadius = json["pullRadius"].AsFloat(12f);
                // Damage comes from BossDamageTuning using the stage's damageLevel and damage
                // entries, with 14 as the fallback.
                damage = BossDamageTuning.Float(json["damageLevel"], json["damage"], 14f);
                windupMs = json["windupMs"].AsFloat(1200f);
                biteDelayMs = json["biteDelayMs"].AsFloat(250f);
                pullStrength = json["pullStrength"].AsFloat(0.55f);
                knockbackStrength = json["knockbackStrength"].AsFloat(1.3f);
                windupSound = json["windupSound"].AsString("game:sounds/effect/translocate-active");
                biteSound = json["biteSound"].AsString("game:sounds/effect/largeexplosion");
                // soundRange is an inherited stage field; both the windup and bite sounds use it.
                soundRange = json["soundRange"].AsFloat(40f);
            }
        }

        public EntityBehaviorBossDevouringMaw(Entity entity) : base(entity) { }

        public override string PropertyName() => "bossdevouringmaw";

        protected override void InitializeStages(JsonObject attributes)
        {
            // Replaces the default empty list, so GetStageCount is 0 until attributes with stages
            // are parsed.
            stages = ParseStages<MawStage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;
        protected override object GetStage(int index) => stages[index];
        protected override float GetStageHealthThreshold(object stage) => ((MawStage)stage).whenHealthRelBelow;
        protected override float GetStageCooldown(object stage) => ((MawStage)stage).cooldownSeconds;
        /// <summary>
        /// Target range equals pullRadius, so the ability can start against any player the pull can
        /// reach.
        /// </summary>
        protected override float GetMaxTargetRange(object stage) => ((MawStage)stage).pullRadius;

        protected override bool OnAbilityTick(float dt)
        {
            // The attack runs on callbacks rather than per tick, so the tick only reports whether
            // a maw is still in progress.
            return mawActive;
        }

        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            // Any other stage type, or no server API, leaves the boss untouched and starts no
            // cooldown.
            if (!(stageObj is MawStage stage) || Sapi == null) return;

            // The cooldown is marked before any effect runs, so it is counted from activation
            // rather than from the bite.
            MarkCooldownStart();
            mawActive = true;
            SetAbilityActive(true);
            TryPlayAnimation("cast");
            TryPlaySound(stage.windupSound, stage.soundRange, 0, stage.soundVolume);
            // This position snapshot feeds only the windup visuals; ExecutePull and ExecuteBite
            // each read the boss position again, so a moving boss bites where it stands at that
            // moment.
            Vec3d mawCenter = entity.Pos.XYZ;

            // Aura indicator during windup
            QuestParticleUtils.SpawnThemedAuraRing(this.Sapi, entity, mawCenter, stage.mawRadius, 24, 0.5f);
            ArcanumLib.Particles.ParticleUtils.SpawnPillar(this.Sapi, mawCenter, 5f, stage.mawRadius * 0.15f, QuestParticleUtils.GetThemedColor(entity), 16);

            // Show warning marker during windup so players know the aura is dangerous.
            RegisterBossAbilityWarning(stage);

            // Timeline with the defaults: the pull fires 1200 ms after activation and the bite 250
            // ms after that, so 1450 ms in total.
            RegisterCallbackTracked((float elapsed) =>
            {
                // If the boss died or is gone during the windup, there is no pull and no bite, and
                // only the cleanup runs.
                if (entity == null || !entity.Alive)
                {
                    EndMaw();
                    return;
                }

                ExecutePull(stage);

                // The bite callback is scheduled from inside the pull callback, so its delay
                // counts from the pull and not from activation.
                RegisterCallbackTracked((float _) =>
                {
                    if (entity != null && entity.Alive)
                    {
                        ExecuteBite(stage);
                    }
                    // EndMaw runs whether or not the bite happened, so the flag and status effects
                    // are always cleared once this callback fires.
                    EndMaw();
                }, (int)stage.biteDelayMs);
            }, (int)stage.windupMs);
        }

        /// <summary>
        /// Pull all nearby players toward the Maw center.
        /// </summary>
        private void ExecutePull(MawStage stage)
        {
            // Without the server API there is no player lookup, so the pull does nothing.
            if (Sapi == null) return;
            
            Vec3d mawCenter = entity.Pos.XYZ;
            int particleColor = QuestParticleUtils.GetThemedColor(entity);
            
            // Candidates come from a search around the boss using pullRadius for both ranges; each
            // player gets a single velocity push, not a continuous pull.
            foreach (var player in BossBehaviorUtils.GetOnlinePlayersAround(Sapi, mawCenter, stage.pullRadius, stage.pullRadius))
            {
                if (player == null) continue;
                
                EntityPlayer playerEntity = player.Entity;
                if (playerEntity == null || !playerEntity.Alive) continue;
                if (playerEntity.Pos.Dimension != entity.Pos.Dimension) continue;

                double distSq = playerEntity.Pos.SquareDistanceTo(mawCenter);
                // Players already inside the bite zone are not pulled; they are left where the
                // bite will reach them.
                if (distSq <= stage.mawRadius * stage.mawRadius) continue;

                // Calculate pull direction
                double dist = Math.Sqrt(distSq);
                double dx = mawCenter.X - playerEntity.Pos.X;
                double dz = mawCenter.Z - playerEntity.Pos.Z;

                // Example: a player 6 blocks west and 8 blocks south at the same height has dist
                // 10, which gives a pull direction of (0.6, 0.8) toward the boss.
                double pullX = dx / dist;
                double pullZ = dz / dist;

                // Apply pull knockback toward boss
                Vec3d pullVelocity = new Vec3d(
                    pullX * stage.pullStrength,
                    0.25f * stage.pullStrength,
                    pullZ * stage.pullStrength
                );

                // With the default strength of 0.55, the example direction becomes the velocity
                // (0.33, 0.1375, 0.44); the small upward part lifts the player slightly toward the
                // boss.
                BossBehaviorUtils.ApplyPlayerKnockback(playerEntity, pullVelocity, verticalScale: 0.8);

                // Pull particles along the path
                ArcanumLib.Particles.ParticleUtils.SpawnLine(
                    this.Sapi, playerEntity.Pos.XYZ.Add(0, 1.2, 0), mawCenter.AddCopy(0, 1.5, 0), particleColor, 8, 0.25f);
            }
        }

        /// <summary>
        /// Deal damage and massive knockback to players in the Maw center after pull impact.
        /// </summary>
        private void ExecuteBite(MawStage stage)
        {
            if (Sapi == null) return;

            // The bite sound and screen shake play even if no player is in range.
            TryPlaySound(stage.biteSound, stage.soundRange, 0, stage.soundVolume);
            TriggerScreenShake(2.0f, 36f);
            
            Vec3d mawCenter = entity.Pos.XYZ;
            // Damage is computed once per bite and used for every player hit.
            float effectiveDamage = ApplyDamageMultiplier(stage.damage);
            int particleColor = QuestParticleUtils.GetThemedColor(entity);
            
            // This search uses mawRadius, so only players who ended up inside the bite zone are
            // checked.
            foreach (var player in BossBehaviorUtils.GetOnlinePlayersAround(Sapi, mawCenter, stage.mawRadius, stage.mawRadius))
            {
                if (player == null) continue;
                
                EntityPlayer playerEntity = player.Entity;
                if (playerEntity == null || !playerEntity.Alive) continue;
                if (playerEntity.Pos.Dimension != entity.Pos.Dimension) continue;

                double distSq = playerEntity.Pos.SquareDistanceTo(mawCenter);
                // A sphere check around the live boss position decides who is bitten.
                if (distSq <= stage.mawRadius * stage.mawRadius)
                {
                    double dist = Math.Sqrt(distSq);
                    // The offset points from the boss to the player, the reverse of the pull, so
                    // the knockback throws players outward.
                    double dx = playerEntity.Pos.X - mawCenter.X;
                    double dz = playerEntity.Pos.Z - mawCenter.Z;

                    // Each bitten player takes damage once, before any knockback.
                    playerEntity.ReceiveDamage(DamageHelper.Create(entity, EnumDamageType.PiercingAttack, true), effectiveDamage);

                    // Massive outward knockback wave
                    if (dist > 0.1)
                    {
                        // This step only runs beyond 0.1 blocks from the centre; a player standing
                        // on the centre still takes damage but gets no push, which avoids dividing
                        // by a near-zero distance.
                        double normX = dx / dist;
                        double normZ = dz / dist;

                        Vec3d knockbackVector = new Vec3d(
                            normX * stage.knockbackStrength,
                            0.35f * stage.knockbackStrength,
                            normZ * stage.knockbackStrength
                        );

                        // With the default strength of 1.3, a player due east gets the velocity
                        // (1.3, 0.455, 0); the vertical scale passed here is larger than the one
                        // used for the pull.
                        BossBehaviorUtils.ApplyPlayerKnockback(playerEntity, knockbackVector, verticalScale: 2.0);
                    }

                    ArcanumLib.Particles.ParticleUtils.SpawnImpact(
                        this.Sapi, playerEntity, particleColor, 8, 0.35f);
                }
            }

            // Massive shockwave burst effect (Devouring Maw is a gravity well burst)
            QuestParticleUtils.SpawnThemedExplosion(this.Sapi, entity, mawCenter, stage.mawRadius, QuestParticleUtils.EffectStyle.AreaDenial);
            // The closing burst is drawn around the centre after the loop, whether or not anyone
            // was bitten.
            ArcanumLib.Particles.ParticleUtils.SpawnShockwave(this.Sapi, mawCenter, stage.mawRadius, particleColor, 28, 0.5f);
        }

        private void RegisterBossAbilityWarning(MawStage stage)
        {
            // The warning lasts for the windup plus the bite delay; with the defaults that is
            // (1200 + 250) / 1000 = 1.45 s.
            float durationSeconds = (stage.windupMs + stage.biteDelayMs) / 1000f;

            // Only players within 64 blocks of the boss get the warning, which matches the radius
            // EndMaw uses to remove it.
            RegisterBossAbilityWarning(
                durationSeconds: durationSeconds,
                maxWarnDistance: 64f,
                debuffNameKey: stage.debuffNameKey,
                fallbackDebuffId: "devouring-maw",
                fallbackDebuffName: "Devouring Maw",
                icon: "☠",
                color: "#9F1239",
                warningId: $"{PropertyName()}",
                playerFilter: pe => pe.Pos.SquareDistanceTo(entity.Pos.XYZ) <= 64.0 * 64.0
            );
        }

        /// <summary>
        /// Ends a normal run: it clears the flag, marks the ability inactive, and removes the
        /// status effect from players within 64 blocks.
        /// </summary>
        private void EndMaw()
        {
            mawActive = false;
            SetAbilityActive(false);

            if (Sapi != null)
            {
                foreach (var player in BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, 64f, 64f))
                {
                    if (player == null) continue;
                    StatusEffectHelper.Remove(Sapi, player.PlayerUID, "bossdevouringmaw");
                }
            }
        }

        /// <summary>
        /// Clears mawActive and removes the same status effect from players within 64 blocks, like
        /// EndMaw, but does not call SetAbilityActive; callbacks that are already scheduled are not
        /// cancelled here.
        /// </summary>
        protected override void StopAbility()
        {
            mawActive = false;
            if (Sapi != null)
            {
                foreach (var player in BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, 64f, 64f))
                {
                    if (player == null) continue;
                    StatusEffectHelper.Remove(Sapi, player.PlayerUID, "bossdevouringmaw");
                }
            }
        }
    }
}
