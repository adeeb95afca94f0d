/*
 * Runs a boss ability in which the boss charges up with a windup, then releases a single radial
 * burst that damages, knocks back and slows nearby players for a set time. ActivateAbility starts
 * the windup and shows a HUD warning to the target. OnAbilityTick moves through three phases:
 * windup particles, one ReleaseGust call, then waiting until slowEndMs before it removes the slows
 * and HUD entries and ends itself. Slowed players are kept in slowedPlayers so that
 * ClearSlowedPlayers or StopAbility can undo the modifier. While the ability is active, the boss
 * can also take less incoming damage.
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
    public class EntityBehaviorBossDesertWindGust : BossAbilityBase
    {
        /// <summary>
        /// Settings for one health stage; with no overrides the gust has a 1 s windup, deals 10
        /// base damage and slows for 3 s.
        /// </summary>
        private class GustStage : BossAbilityStage
        {
            public float windupMs;
            public float force;
            public float upward;
            public float damage;
            public float slowFactor;
            public float slowDurationMs;
            public float damageReduction;
            public float windupSoundRange;
            public string windupSound;
            public string gustSound;
            public string animation;

            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                windupMs = json["windupMs"].AsFloat(1000f);
                force = json["force"].AsFloat(0.6f);
                upward = json["upward"].AsFloat(0.25f);
                damage = BossDamageTuning.Float(json["damageLevel"], json["damage"], 10f);
                // This value is stored as it is, so a negative value slows and the default −0.25
                // cuts walkspeed by a quarter.
                slowFactor = json["slowFactor"].AsFloat(-0.25f);
                slowDurationMs = json["slowDurationMs"].AsFloat(3000f);
                // Clamped to 0–1 so that OnEntityReceiveDamage can never make damage negative or
                // larger.
                damageReduction = GameMath.Clamp(json["damageReduction"].AsFloat(0f), 0f, 1f);
                windupSound = json["windupSound"].AsString("game:sounds/environment/wind*");
                gustSound = json["gustSound"].AsString("game:sounds/environment/wind*");
                soundRange = json["soundRange"].AsFloat(32f);
                windupSoundRange = json["windupSoundRange"].AsFloat(32f);
                animation = json["animation"].AsString("cast");
            }
        }

        private const string LastGustKey = "brinevan:bossdesertwindgust:lastMs";
        /// <summary>
        /// A stat code just for this ability, so removing it leaves other walkspeed modifiers
        /// untouched.
        /// </summary>
        private const string SlowStatCode = "brinevan:bossdesertwindgust:slow";

        private List<GustStage> stages = new List<GustStage>();
        private GustStage activeStage;
        private long windupEndMs = 0;
        private long slowEndMs = 0;
        /// <summary>
        /// Makes sure ReleaseGust runs exactly once per activation.
        /// </summary>
        private bool gustReleased = false;
        /// <summary>
        /// Entities that were slowed, with no duplicates; ClearSlowedPlayers empties it.
        /// </summary>
        private readonly List<EntityPlayer> slowedPlayers = new List<EntityPlayer>();

        protected override string CooldownKey => LastGustKey;

        public EntityBehaviorBossDesertWindGust(Entity entity) : base(entity) { }

        public override string PropertyName() => "bossdesertwindgust";

        protected override void InitializeStages(JsonObject attributes)
        {
            stages = ParseStages<GustStage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;
        protected override object GetStage(int index) => stages[index];
        protected override float GetStageHealthThreshold(object stage) => ((GustStage)stage).whenHealthRelBelow;
        protected override float GetStageCooldown(object stage) => ((GustStage)stage).cooldownSeconds;
        protected override float GetMaxTargetRange(object stage) => ((GustStage)stage).maxTargetRange;

        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            if (!(stageObj is GustStage stage) || Sapi == null) return;

            MarkCooldownStart();
            // The ability is marked active from the start of the windup, so the damage reduction
            // also applies while the boss charges.
            SetAbilityActive(true);
            activeStage = stage;
            gustReleased = false;

            long now = Sapi.World.ElapsedMilliseconds;
            windupEndMs = now + (long)stage.windupMs;
            // Until the release, slowEndMs is set to the start time; ReleaseGust sets the real end
            // time before the slow-phase check reads it.
            slowEndMs = now;

            // Windup sound + animation + dust across the AoE
            TryPlaySound(stage.windupSound, stage.windupSoundRange, 0, stage.soundVolume);
            TryPlayAnimation(stage.animation);
            int color = QuestParticleUtils.GetThemedColor(entity);
            int color2 = QuestParticleUtils.GetThemedColorSecondary(entity);
            // The particle radii grow with maxTargetRange, so the spread of the dust hints at the
            // area the gust will hit.
            ParticleUtils.SpawnPillar(Sapi, entity.Pos.XYZ, 4.5f, stage.maxTargetRange * 0.25f, color, 18);
            ParticleUtils.SpawnSpiral(Sapi, entity.Pos.XYZ, stage.maxTargetRange * 0.4f, 3.5f, color2, 20, 0.35f);
            QuestParticleUtils.SpawnThemedAuraRing(Sapi, entity, entity.Pos.XYZ, stage.maxTargetRange * 0.5f, 20, 0.45f);
            ParticleUtils.SpawnRising(Sapi, entity.Pos.XYZ, stage.maxTargetRange * 0.3f, 3f, color2, 10, 0.35f, 0.08f);

            // Send boss ability HUD
            IServerPlayer serverPlayer = VsQuest.Services.QuestOnlinePlayers.GetByUid(target.PlayerUID);
            if (serverPlayer != null)
            {
                string debuffKey = StatusEffectHelper.ResolveDebuffKey(stage.debuffNameKey, "desert-wind-gust", "Desert Wind Gust");
                string hudIcon = !string.IsNullOrWhiteSpace(stage.hudIcon) ? stage.hudIcon : "☆";
                string hudColor = !string.IsNullOrWhiteSpace(stage.hudColor) ? stage.hudColor : "#E8C97A";
                // The warning lasts for the windup plus 0.5 s, so it stays up just past the
                // release.
                StatusEffectHelper.RegisterBossAbility(Sapi, serverPlayer.PlayerUID, "bossdesertwindgust", debuffKey, hudIcon, hudColor, stage.windupMs / 1000f + 0.5f);
            }
        }

        protected override bool OnAbilityTick(float dt)
        {
            if (Sapi == null || activeStage == null) return false;

            long now = Sapi.World.ElapsedMilliseconds;

            // Windup phase
            if (now < windupEndMs)
            {
                // Particles spawn only on ticks that fall in the first 50 ms of each 240 ms
                // window, which limits bursts to a few per second.
                if (now % 240 < 50)
                {
                    int color = QuestParticleUtils.GetThemedColor(entity);
                    int color2 = QuestParticleUtils.GetThemedColorSecondary(entity);
                    // windupEndMs − windupMs gives back the start time; 500 ms into a 1000 ms
                    // windup gives a progress of 0.5.
                    float windupProgress = Math.Min(1f, (now - (windupEndMs - activeStage.windupMs)) / activeStage.windupMs);
                    // The aura grows from 0.35 to 0.75 of maxTargetRange; at a progress of 0.5
                    // with a range of 20, it is 11 blocks.
                    float auraRange = activeStage.maxTargetRange * (0.35f + 0.4f * windupProgress);
                    QuestParticleUtils.SpawnThemedAuraRing(Sapi, entity, entity.Pos.XYZ, auraRange, 16, 0.4f);
                    ParticleUtils.SpawnSpiral(Sapi, entity.Pos.XYZ, auraRange * 0.7f, 2.5f, color2, 10, 0.3f);
                    ParticleUtils.SpawnRising(Sapi, entity.Pos.XYZ, auraRange * 0.4f, 2.5f, color, 8, 0.3f, 0.08f);
                }
                return true;
            }

            // Release gust once
            if (!gustReleased)
            {
                gustReleased = true;
                // Runs on the first tick after the windup and sets slowEndMs, so the check below
                // then waits out the slow.
                ReleaseGust(activeStage);
            }

            // Slow duration phase
            if (now < slowEndMs)
            {
                return true;
            }

            // End ability and clear status
            ClearSlowedPlayers();

            // A second sweep within maxTargetRange for players who may have been slowed but are no
            // longer in the list.
            IServerPlayer[] players = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, activeStage.maxTargetRange, activeStage.maxTargetRange);
            foreach (var p in players)
            {
                if (p == null) continue;
                
                // Remove the speed modifier only once the slow phase has ended
                if (p.Entity?.Stats != null)
                {
                    p.Entity.Stats.Remove("walkspeed", SlowStatCode);
                    p.Entity.walkSpeed = p.Entity.Stats.GetBlended("walkspeed");
                }

                // Clear debuff HUD and boss ability HUD from ALL abilities that used this behavior
                StatusEffectHelper.RemoveByAbility(Sapi, p.PlayerUID, "bossdesertwindgust");
            }

            // Returning false together with SetAbilityActive(false) finishes the cast; activeStage
            // is cleared so later damage is not reduced.
            SetAbilityActive(false);
            activeStage = null;
            return false;
        }

        /// <summary>
        /// Does the single burst: it plays effects, starts the slow timer and then applies damage
        /// with distance falloff plus a radial knockback.
        /// </summary>
        private void ReleaseGust(GustStage stage)
        {
            // Play gust release sound
            TryPlaySound(stage.gustSound, stage.soundRange, 0, stage.soundVolume);

            // Animation + camera jolt
            TryPlayAnimation("attack");
            // Stage values of zero or less fall back to a strength of 1.2 and a range of 20.
            TriggerScreenShake(stage.screenShake > 0 ? stage.screenShake : 1.2f, stage.screenShakeRange > 0 ? stage.screenShakeRange : 20f);

            int color = QuestParticleUtils.GetThemedColor(entity);
            int color2 = QuestParticleUtils.GetThemedColorSecondary(entity);
            
            // Ground burst with themed particles
            QuestParticleUtils.SpawnThemedExplosion(Sapi, entity, entity.Pos.XYZ, stage.maxTargetRange * 0.4f, 3);
            
            // Themed pillar shooting up high
            ParticleUtils.SpawnPillar(Sapi, entity.Pos.XYZ, 5.5f, stage.maxTargetRange * 0.3f, color2, 28);
            
            // Big spiral of sand debris spinning outwards across the ground
            ParticleUtils.SpawnSpiral(Sapi, entity.Pos.XYZ, stage.maxTargetRange * 0.5f, 3.5f, color, 24, 0.4f);
            
            // Classic expanding shockwave of dust clouds moving outward
            SpawnExpandingShockwaves(entity.Pos.XYZ, stage.maxTargetRange * 0.45f, stage.maxTargetRange * 0.35f, 3, color, color2, 140, 0.5f);

            // Damage and knockback modifiers
            float range = stage.maxTargetRange;
            float dmg = ApplyDamageMultiplier(stage.damage);
            long now = Sapi.World.ElapsedMilliseconds;
            // The slow phase is counted from the release, not from the activation.
            slowEndMs = now + (long)stage.slowDurationMs;

            // Falloff is 1 − dist/range with a minimum of 0.35; with range 20, a player 5 blocks
            // away takes 0.75 of the damage and one 15 blocks away takes 0.35.
            ApplyRadialDamage(entity.Pos.XYZ, range, dmg, EnumDamageType.PiercingAttack, dist => Math.Max(0.35, 1d - dist / range), null, (plr) => {
                int colorInner = QuestParticleUtils.GetThemedColor(entity);
                ParticleUtils.SpawnImpact(Sapi, plr, colorInner, 8, 0.3f);

                if (plr.Stats != null)
                {
                    // A player hit again gets the same code, which replaces the old value instead
                    // of stacking.
                    plr.Stats.Set("walkspeed", SlowStatCode, stage.slowFactor, false);
                    plr.walkSpeed = plr.Stats.GetBlended("walkspeed");
                    // Each entity is added only once, so the list stays free of duplicates.
                    if (!slowedPlayers.Contains(plr)) slowedPlayers.Add(plr);
                }

                // Register debuff HUD
                IServerPlayer serverPlayer = VsQuest.Services.QuestOnlinePlayers.GetByUid(plr.PlayerUID);
                if (serverPlayer != null)
                {
                    // Remove any previous gust debuff entries before registering a new one
                    StatusEffectHelper.RemoveByAbility(Sapi, serverPlayer.PlayerUID, "bossdesertwindgust");

                    string debuffKey = StatusEffectHelper.ResolveDebuffKey(stage.debuffNameKey, "desert-wind-gust", "Desert Wind Gust");
                    string hudIcon = !string.IsNullOrWhiteSpace(stage.hudIcon) ? stage.hudIcon : "☆";
                    string hudColor = !string.IsNullOrWhiteSpace(stage.hudColor) ? stage.hudColor : "#E8C97A";
                    // This HUD entry lasts as long as the slow, replacing the warning that
                    // ActivateAbility showed.
                    StatusEffectHelper.Register(Sapi, serverPlayer.PlayerUID, "bossdesertwindgust", debuffKey, hudIcon, hudColor, stage.slowDurationMs / 1000f);
                }
            });
            ApplyRadialKnockback(entity.Pos.XYZ, range, stage.force, stage.upward, 0.35f, true);
        }

        /// <summary>
        /// Undoes every effect for players within 64 blocks and for every tracked slowed player,
        /// then marks the ability inactive.
        /// </summary>
        protected override void StopAbility()
        {
            if (Sapi == null) return;

            IServerPlayer[] players = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, 64f, 64f);
            foreach (var p in players)
            {
                if (p == null) continue;
                
                if (p.Entity?.Stats != null)
                {
                    p.Entity.Stats.Remove("walkspeed", SlowStatCode);
                    p.Entity.walkSpeed = p.Entity.Stats.GetBlended("walkspeed");
                }

                StatusEffectHelper.RemoveByAbility(Sapi, p.PlayerUID, "bossdesertwindgust");
            }
            ClearSlowedPlayers();
            SetAbilityActive(false);
            activeStage = null;
        }

        /// <summary>
        /// Removes the slow from every player the gust hit, wherever they are now.
        /// </summary>
        private void ClearSlowedPlayers()
        {
            foreach (var slowed in slowedPlayers)
            {
                if (slowed?.Stats == null) continue;
                slowed.Stats.Remove("walkspeed", SlowStatCode);
                slowed.walkSpeed = slowed.Stats.GetBlended("walkspeed");
            }
            slowedPlayers.Clear();
        }

        /// <summary>
        /// Reduces the damage the boss takes only while a gust is active and the stage has a
        /// positive reduction; other damage passes through unchanged.
        /// </summary>
        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            base.OnEntityReceiveDamage(damageSource, ref damage);
            if (!IsAbilityActive || activeStage == null || activeStage.damageReduction <= 0f || damage <= 0) return;
            // A damageReduction of 0.4 turns 10 incoming damage into 6.
            damage *= (1f - activeStage.damageReduction);
        }
    }
}
