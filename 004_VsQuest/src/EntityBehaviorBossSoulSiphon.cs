/*
 * Runs a boss channel that, after a wind-up, drains one player with piercing damage and heals the
 * boss by a share of each hit. ActivateAbility fixes the wind-up and end times, snapshots the
 * boss's last-damaged time, slows the target and registers a HUD debuff. OnAbilityTick ends the
 * channel when time runs out, the target dies, changes dimension, moves too far, or the boss is
 * hit. StopAbility always removes the same walk-speed modifier and HUD entry.
 */
using ArcanumLib.Common;
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Lingering drain — channels onto a single player, drains DPS and heals the boss.
    /// Player must move away from the boss to break the channel; if the boss takes damage
    /// during the channel, the channel is also cancelled.
    /// </summary>
    public class EntityBehaviorBossSoulSiphon : BossAbilityBase
    {
        private const string LastSiphonKey = "brinevan:bosssoulsiphon:lastMs";
        protected override string CooldownKey => LastSiphonKey;
        /// <summary>
        /// Modifier key for the walk-speed penalty; set and removed under this same key so only the
        /// siphon's slow is touched.
        /// </summary>
        private const string StatCode = "brinevan:bosssoulsiphon";

        private List<SiphonStage> stages = new List<SiphonStage>();

        private SiphonStage? activeStage;
        private EntityPlayer? targetPlayer;
        private long siphonStartMs;
        private long siphonEndMs;
        private long lastDrainMs;
        private long lastLineMs;
        /// <summary>
        /// Boss's lastDamageByEntityMs at activation; any later value means the boss was hit during
        /// the channel.
        /// </summary>
        private long damageAtStart;

        public EntityBehaviorBossSoulSiphon(Entity entity) : base(entity) { }

        public override string PropertyName() => "bosssoulsiphon";

        protected override void InitializeStages(JsonObject attributes)
        {
            stages = ParseStages<SiphonStage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;
        protected override object GetStage(int index) => stages[index];

        protected override float GetStageHealthThreshold(object stage) => ((SiphonStage)stage).whenHealthRelBelow;
        protected override float GetStageCooldown(object stage) => ((SiphonStage)stage).cooldownSeconds;
        protected override float GetMaxTargetRange(object stage) => ((SiphonStage)stage).maxTargetRange;

        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            if (stageObj is not SiphonStage stage || Sapi == null || target == null) return;

            MarkCooldownStart();

            activeStage = stage;
            targetPlayer = target;

            long now = Sapi.World.ElapsedMilliseconds;
            // Drain starts after the wind-up and ends duration seconds later: with defaults 800 ms
            // and 4 s, it runs from 800 ms to 4800 ms after activation.
            siphonStartMs = now + (long)stage.windupMs;
            siphonEndMs = now + (long)stage.windupMs + (long)(stage.duration * 1000f);
            // Zero makes the first drain and first line fire on the first tick after wind-up.
            lastDrainMs = 0;
            lastLineMs = 0;
            damageAtStart = entity?.WatchedAttributes?.GetLongSafe("lastDamageByEntityMs", 0) ?? 0;

            // The slow applies from activation, wind-up included; walkSpeed is refreshed from the
            // blended stat so the change takes effect.
            target.Stats.Set("walkspeed", StatCode, -0.4f, true);
            target.walkSpeed = target.Stats.GetBlended("walkspeed");

            TryPlaySound(stage.sound, stage.soundRange, 0, stage.soundVolume);

            TryPlayAnimation("cast");

            // HUD entry falls back to a default key, icon and color when the stage leaves them
            // blank; its duration covers only the drain time, not the wind-up.
            IServerPlayer? foundPlayer = VsQuest.Services.QuestOnlinePlayers.GetByUid(target.PlayerUID);
            if (foundPlayer != null)
            {
                string debuffKey = StatusEffectHelper.ResolveDebuffKey(stage.debuffNameKey, "soulsiphon", "Soul Siphon");
                string icon = !string.IsNullOrWhiteSpace(stage.hudIcon) ? stage.hudIcon : "♠";
                string color = !string.IsNullOrWhiteSpace(stage.hudColor) ? stage.hudColor : "#7F1D1D";
                StatusEffectHelper.RegisterBossAbility(Sapi, foundPlayer.PlayerUID, "bosssoulsiphon", debuffKey, icon, color, stage.duration);
            }
        }

        protected override bool OnAbilityTick(float dt)
        {
            if (Sapi == null || activeStage == null) return false;

            long now = Sapi.World.ElapsedMilliseconds;
            if (now > siphonEndMs) return false;

            if (targetPlayer == null || !targetPlayer.Alive || targetPlayer.Pos?.Dimension != entity.Pos.Dimension) return false;

            double dist = targetPlayer.Pos.DistanceTo(entity.Pos);
            // Breaks once the target is farther than 1.5 times the targeting range, e.g. beyond 30
            // blocks for a 20-block range.
            if (dist > activeStage.maxTargetRange * 1.5) return false;

            long damageNow = entity.WatchedAttributes.GetLongSafe("lastDamageByEntityMs", 0);
            // Checked before the wind-up gate, so a hit during wind-up also cancels the channel
            // and plays the interrupt sound.
            if (damageNow > damageAtStart)
            {
                // Boss took damage during channel — interrupt
                TryPlaySound(activeStage.interruptSound, activeStage.soundRange, 0, activeStage.soundVolume);
                return false;
            }

            // During wind-up nothing is drawn or drained, but the break checks above still apply.
            if (now < siphonStartMs) return true;

            // Line and aura run at most every 250 ms, from about head height on the boss to the
            // player.
            if (now - lastLineMs >= 250)
            {
                lastLineMs = now;
                Vec3d bossHead = entity.Pos.XYZ.Add(0, 1.5, 0);
                Vec3d playerHead = targetPlayer.Pos.XYZ.Add(0, 1.0, 0);
                ArcanumLib.Particles.ParticleUtils.SpawnLine(Sapi, bossHead, playerHead, QuestParticleUtils.GetThemedColor(entity), 8, 0.25f);
                ArcanumLib.Particles.ParticleUtils.SpawnEntityAura(Sapi, targetPlayer, QuestParticleUtils.GetThemedColorSecondary(entity), 4, 0.35f, 0.35f);
            }

            if (now - lastDrainMs >= activeStage.drainInterval)
            {
                lastDrainMs = now;
                // Converts DPS to per-tick damage: 12 × 500 / 1000 = 6 before the multiplier.
                float tickDmg = ApplyDamageMultiplier(activeStage.dps * (activeStage.drainInterval / 1000f));
                targetPlayer.ReceiveDamage(
                    ArcanumLib.Common.DamageHelper.Create(entity, EnumDamageType.PiercingAttack, piercing: true),
                    tickDmg);

                // Heal uses the already multiplied damage, capped at max health; 6 × 0.8 = 4.8 HP
                // per drain with defaults.
                float healAmount = tickDmg * activeStage.healRatio;
                var bossHealth = entity.GetBehavior<EntityBehaviorHealth>();
                if (bossHealth != null)
                {
                    float newHp = Math.Min(bossHealth.Health + healAmount, bossHealth.MaxHealth);
                    bossHealth.Health = newHp;
                }
            }

            return true;
        }

        /// <summary>
        /// Undoes the slow and HUD entry set at activation, then clears the target so nothing
        /// further reaches that player.
        /// </summary>
        protected override void StopAbility()
        {
            if (targetPlayer != null)
            {
                targetPlayer.Stats?.Remove("walkspeed", StatCode);
                targetPlayer.walkSpeed = targetPlayer.Stats.GetBlended("walkspeed");
                IServerPlayer? sp = VsQuest.Services.QuestOnlinePlayers.GetByUid(targetPlayer.PlayerUID);
                if (sp != null) StatusEffectHelper.RemoveByAbility(Sapi, sp.PlayerUID, "bosssoulsiphon");
            }
            activeStage = null;
            targetPlayer = null;
        }

        private class SiphonStage : BossAbilityStage
        {
            public float duration;
            public float windupMs;
            public float dps;
            public float healRatio;
            public float drainInterval;
            public string interruptSound = null!;

            /// <summary>
            /// Stage defaults: 4 s channel, 800 ms wind-up, 12 DPS via BossDamageTuning.Float, 80%
            /// heal, one drain per 500 ms.
            /// </summary>
            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                duration = json["duration"].AsFloat(4f);
                windupMs = json["windupMs"].AsFloat(800f);
                dps = BossDamageTuning.Float(json["dpsLevel"], json["dps"], 12f);
                healRatio = json["healRatio"].AsFloat(0.8f);
                drainInterval = json["drainInterval"].AsFloat(500f);
                sound = json["sound"].AsString("game:sounds/effect/translocate-active");
                soundRange = json["soundRange"].AsFloat(32f);
                interruptSound = json["interruptSound"].AsString("game:sounds/effect/translocate-breakdimension");
            }
        }
    }
}
