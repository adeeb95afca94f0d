/*
 * Runs a boss ability that channels on one player. A windup draws particle lines to the target.
 * The channel then slows them and deals poison ticks, and if it runs its full length it lands a
 * burst and stuns them for a set time. ActivateAbility arms the timers and per-cast fields,
 * OnAbilityTick advances the phases and returns false once the channel is over, and EndChannel
 * tears down the shared state and undoes the debuffs of an unfinished channel. The channel ends
 * early when the target dies, changes dimension or leaves channel range, when damage to the boss
 * from entities or players reaches the stage threshold, or when an allowed jump escape roll
 * succeeds.
 */
using System.Collections.Generic;
using ArcanumLib.Common;
using ArcanumLib.Data;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Services;

namespace VsQuest
{
    public class EntityBehaviorBossMummification : BossAbilityBase
    {
        /// <summary>
        /// Returned as CooldownKey for the base class's cooldown tracking.
        /// </summary>
        private const string LastMummyKey = "brinevan:bossmummification:lastMs";
        /// <summary>
        /// Modifier code for every walkspeed and jumpheightmul change this behavior makes, so
        /// removing by this code takes off only this ability's modifiers.
        /// </summary>
        private const string StatCode = "brinevan:bossmummification";

        protected override string CooldownKey => LastMummyKey;

        /// <summary>
        /// Per-stage settings parsed from the behavior's JSON attributes; the base stage supplies
        /// the health threshold, cooldown, target range, sound volume, HUD and debuff fields used
        /// below.
        /// </summary>
        private class MummyStage : BossAbilityStage
        {
            public float windupMs;
            public float durationMs;
            public float stunMs;
            public float slowFactor;
            public float dotPerSecond;
            public float dotTickIntervalMs;
            public float breakDamageThreshold;
            public float maxChannelRange;
            public float jumpEscapeChance;
            public string windupSound;
            public string loopSound;
            public int loopIntervalMs;
            public string completeSound;
            public string breakSound;

            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                windupMs = json["windupMs"].AsFloat(1000);
                // duration and stunDuration are read in seconds and stored in milliseconds, so the
                // default 3 becomes 3000; windupMs and dotTickIntervalMs are read as milliseconds
                // directly.
                durationMs = json["duration"].AsFloat(3) * 1000f;
                stunMs = json["stunDuration"].AsFloat(4) * 1000f;
                slowFactor = json["slowFactor"].AsFloat(0.65f);
                dotPerSecond = json["dotPerSecond"].AsFloat(8f);
                dotTickIntervalMs = json["dotTickIntervalMs"].AsFloat(1000);
                breakDamageThreshold = json["breakDamageThreshold"].AsFloat(40f);
                maxChannelRange = json["maxChannelRange"].AsFloat(12f);
                // Zero, the default, turns jump escape off and also keeps the target's jumping
                // disabled for the whole channel.
                jumpEscapeChance = json["jumpEscapeChance"].AsFloat(0f);
                windupSound = json["windupSound"].AsString("game:sounds/effect/translocate-active");
                sound = json["sound"].AsString("game:sounds/creature/shiver/aggro");
                // An empty loop sound makes OnAbilityTick skip the periodic loop playback.
                loopSound = json["loopSound"].AsString("");
                loopIntervalMs = json["loopIntervalMs"].AsInt(1000);
                completeSound = json["completeSound"].AsString("game:sounds/effect/largeexplosion");
                breakSound = json["breakSound"].AsString("game:sounds/creature/shiver/hurt");
                soundRange = json["soundRange"].AsFloat(32f);
            }
        }

        /// <summary>
        /// Filled by InitializeStages; the base class reaches it through GetStageCount and
        /// GetStage.
        /// </summary>
        private List<MummyStage> stages = new List<MummyStage>();

        /// <summary>
        /// State of the one running channel; activeStage and targetPlayer are null between casts,
        /// which OnAbilityTick and EndChannel check first.
        /// </summary>
        private MummyStage activeStage;
        private EntityPlayer targetPlayer;
        private long windupEndMs;
        private long channelEndMs;
        private long lastDotTickMs;
        private long lastLoopMs;
        private long lastLineMs;
        /// <summary>
        /// Damage the boss has taken from entities or players during this cast, compared with
        /// breakDamageThreshold.
        /// </summary>
        private float accumulatedBreakDamage;
        /// <summary>
        /// While completed is true, EndChannel leaves the stun slow and the stun HUD entry in
        /// place.
        /// </summary>
        private bool completed;
        private bool broken;
        /// <summary>
        /// Previous tick's jump input, so only a new press, not a held key, gets an escape roll.
        /// </summary>
        private bool wasJumping;
        /// <summary>
        /// Makes the channel slow apply once per cast.
        /// </summary>
        private bool channelEffectsApplied;
        private readonly BossBehaviorUtils.LoopSound loopSoundPlayer = new BossBehaviorUtils.LoopSound();

        public EntityBehaviorBossMummification(Entity entity) : base(entity)
        {
        }

        public override string PropertyName() => "bossmummification";

        protected override void InitializeStages(JsonObject attributes)
        {
            stages = ParseStages<MummyStage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;

        protected override object GetStage(int index) => stages[index];

        /// <summary>
        /// Each of these accessors casts the object to MummyStage and would throw on any other
        /// type.
        /// </summary>
        protected override float GetStageHealthThreshold(object stage) => ((MummyStage)stage).whenHealthRelBelow;

        protected override float GetStageCooldown(object stage) => ((MummyStage)stage).cooldownSeconds;

        protected override float GetMaxTargetRange(object stage) => ((MummyStage)stage).maxTargetRange;

        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            MummyStage stage = stageObj as MummyStage;
            if (stage == null || Sapi == null || target == null) return;

            // The cooldown is marked when the cast begins, whatever way the channel later ends.
            MarkCooldownStart();
            SetAbilityActive(true);
            activeStage = stage;
            targetPlayer = target;
            // Every per-cast flag is reset here because these fields persist on the behavior
            // between casts.
            accumulatedBreakDamage = 0f;
            completed = false;
            broken = false;
            wasJumping = false;
            channelEffectsApplied = false;

            long now = Sapi.World.ElapsedMilliseconds;
            // With defaults, a cast at now = 10000 gives windupEndMs 11000 and channelEndMs 14000;
            // the DoT clock starts at windup end, so the first tick lands one interval into the
            // channel.
            windupEndMs = now + (long)stage.windupMs;
            channelEndMs = windupEndMs + (long)stage.durationMs;
            lastDotTickMs = windupEndMs;
            // Zero lets the first loop sound and particle line fire on the first eligible tick.
            lastLoopMs = 0;
            lastLineMs = 0;

            TryPlaySound(stage.windupSound, stage.soundRange, 0, stage.soundVolume);
            TryPlayAnimation("cast");

            ParticleUtils.SpawnPillar(Sapi, target.Pos.XYZ, 6f, 1f, QuestParticleUtils.GetThemedColorSecondary(entity), 10);

            // The HUD entry is registered only for a player found online and lasts windup plus
            // duration, 4 seconds with defaults.
            IServerPlayer serverPlayer = QuestOnlinePlayers.GetByUid(target.PlayerUID);
            if (serverPlayer != null)
            {
                string debuffKey = StatusEffectHelper.ResolveDebuffKey(stage.debuffNameKey, "mummification", "Mummification");
                string icon = !string.IsNullOrWhiteSpace(stage.hudIcon) ? stage.hudIcon : "⚰";
                string color = !string.IsNullOrWhiteSpace(stage.hudColor) ? stage.hudColor : "#B9A28C";
                StatusEffectHelper.RegisterBossAbility(Sapi, serverPlayer.PlayerUID, PropertyName(), debuffKey, icon, color, (stage.windupMs + stage.durationMs) / 1000f);
            }
        }

        /// <summary>
        /// Returns true while the ability should keep ticking and false once it has ended or
        /// completed; every early exit calls EndChannel first so the shared state is cleared.
        /// </summary>
        protected override bool OnAbilityTick(float dt)
        {
            if (Sapi == null || activeStage == null) return false;

            long now = Sapi.World.ElapsedMilliseconds;

            // A dead target, one without a position, or one in another dimension ends the channel
            // without break effects.
            if (targetPlayer == null || !targetPlayer.Alive || targetPlayer.Pos?.Dimension != entity.Pos.Dimension)
            {
                EndChannel(false);
                return false;
            }

            double dist = targetPlayer.Pos.DistanceTo(entity.Pos);
            // Range is checked on every tick, windup included, so moving beyond maxChannelRange
            // (12 by default) cancels the cast.
            if (dist > activeStage.maxChannelRange)
            {
                EndChannel(false);
                return false;
            }

            if (broken)
            {
                EndChannel(false);
                return false;
            }

            // Windup phase: visuals only, throttled to every 150 ms, with no damage or slow yet.
            if (now < windupEndMs)
            {
                if (now - lastLineMs >= 150)
                {
                    lastLineMs = now;
                    Vec3d start = entity.Pos.XYZ.Add(0, 1.5, 0);
                    Vec3d end = targetPlayer.Pos.XYZ.Add(0, 1.0, 0);
                    ParticleUtils.SpawnLine(Sapi, start, end, QuestParticleUtils.GetThemedColorSecondary(entity), 4, 0.15f);
                    ParticleUtils.SpawnEntityAura(Sapi, targetPlayer, QuestParticleUtils.GetThemedColorSecondary(entity), 4, 0.35f, 0.35f);
                }
                return true;
            }

            if (now >= windupEndMs && !completed)
            {
                // Time-based throttle: with a 1000 ms interval and a 3 s channel, ticks fire about
                // 1, 2 and 3 s in, and the DoT runs before the completion check, so three hits
                // land.
                if (now - lastDotTickMs >= activeStage.dotTickIntervalMs)
                {
                    lastDotTickMs = now;
                    ApplyDotTick(activeStage);
                }

                if (now - lastLineMs >= 250)
                {
                    lastLineMs = now;
                    Vec3d start = entity.Pos.XYZ.Add(0, 1.5, 0);
                    Vec3d end = targetPlayer.Pos.XYZ.Add(0, 1.0, 0);
                    ParticleUtils.SpawnLine(Sapi, start, end, QuestParticleUtils.GetThemedColor(entity), 8, 0.25f);
                    QuestParticleUtils.SpawnThemedAuraRing(Sapi, entity, targetPlayer.Pos.XYZ.Add(0, 0.5, 0), 0.7f, 14, 0.35f);
                }

                if (!string.IsNullOrWhiteSpace(activeStage.loopSound) && now - lastLoopMs >= activeStage.loopIntervalMs)
                {
                    lastLoopMs = now;
                    TryPlaySound(activeStage.loopSound, activeStage.soundRange, 0, activeStage.soundVolume);
                }

                bool allowJumpEscape = activeStage.jumpEscapeChance > 0;
                // The slow is applied on the first channel tick rather than at cast, so the target
                // can move during windup; a null Stats defers it to a later tick.
                if (!channelEffectsApplied && targetPlayer.Stats != null)
                {
                    channelEffectsApplied = true;
                    // Keyed modifiers of -0.9 walk speed and -0.8 jump height; walkSpeed is
                    // refreshed from the blended value so movement picks up the change at once.
                    targetPlayer.Stats.Set("walkspeed", StatCode, -0.9f, true);
                    targetPlayer.Stats.Set("jumpheightmul", StatCode, -0.8f, true);
                    targetPlayer.walkSpeed = targetPlayer.Stats.GetBlended("walkspeed");
                    // canjump follows allowJumpEscape, so the target can jump only when an escape
                    // roll is possible.
                    targetPlayer.SetAndMarkDirty("brinevan:canjump", allowJumpEscape);
                }

                if (allowJumpEscape)
                {
                    bool isJumpingNow = targetPlayer.Controls.Jump;
                    // Only a fresh press while on the ground rolls; with jumpEscapeChance 0.25
                    // each such press has a one-in-four chance to break the channel with break
                    // effects.
                    if (isJumpingNow && !wasJumping && targetPlayer.OnGround)
                    {
                        if (Sapi.World.Rand.NextDouble() < activeStage.jumpEscapeChance)
                        {
                            broken = true;
                            EndChannel(true);
                            return false;
                        }
                    }
                    wasJumping = isJumpingNow;
                }

                // completed is set before the call so the EndChannel inside CompleteMummification
                // keeps the stun in place.
                if (now >= channelEndMs)
                {
                    completed = true;
                    CompleteMummification(activeStage);
                }
            }

            // False after completion tells the base class the ability has finished.
            return !completed;
        }

        /// <summary>
        /// Per-tick damage is the per-second rate times the interval in seconds, scaled by 0.8: 8 ×
        /// 1.0 × 0.8 = 6.4 poison with defaults. Unlike the completion burst, it does not go
        /// through ApplyDamageMultiplier.
        /// </summary>
        private void ApplyDotTick(MummyStage stage)
        {
            if (targetPlayer == null || !targetPlayer.Alive) return;
            float dmg = stage.dotPerSecond * (stage.dotTickIntervalMs / 1000f) * 0.8f;
            DamageSource src = DamageHelper.Create(entity, EnumDamageType.Poison, true);
            targetPlayer.ReceiveDamage(src, dmg);

            Sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(1, 2)
                .Color(QuestParticleUtils.GetThemedColorSecondary(entity))
                .Position(targetPlayer.Pos.XYZ.AddCopy(-0.3f, 0.2f, -0.3f), targetPlayer.Pos.XYZ.AddCopy(0.3f, 1.6f, 0.3f))
                .Velocity(new Vec3f(-0.05f, -0.1f, -0.05f), new Vec3f(0.05f, 0.3f, 0.05f))
                .Life(0.8f)
                .Gravity(-0.2f)
                .Size(0.3f, 0.15f)
                .Quad()
                .Build(), null);
        }

        /// <summary>
        /// Applies the burst and the stun, schedules the stun's removal, then ends the channel with
        /// completed set so the stun outlives EndChannel.
        /// </summary>
        private void CompleteMummification(MummyStage stage)
        {
            // If the target has died between the range check and completion, nothing is applied
            // and the channel is ended here as an incomplete channel, so its effects are undone.
            if (targetPlayer == null || !targetPlayer.Alive)
            {
                // completed is restored to true afterwards so OnAbilityTick, which returns
                // !completed, reports the ability as finished.
                completed = false;
                EndChannel(false);
                completed = true;
                return;
            }

            TryPlaySound(stage.completeSound, stage.soundRange, 0, stage.soundVolume);
            TryPlayAnimation("attack");
            TriggerScreenShake(1.5f, 28f, 0);

            QuestParticleUtils.SpawnThemedAuraRing(Sapi, entity, targetPlayer.Pos.XYZ, 2.5f, 24, 0.5f);
            ParticleUtils.SpawnImpact(Sapi, targetPlayer, QuestParticleUtils.GetThemedColor(entity), 12, 0.4f);

            // The burst is twice the per-second DoT before the multiplier, 16 with the default 8.
            float dmg = ApplyDamageMultiplier(stage.dotPerSecond * 2.0f);
            DamageSource src = DamageHelper.Create(entity, EnumDamageType.Poison, true);
            targetPlayer.ReceiveDamage(src, dmg);

            // The stun replaces the channel slow: slowFactor is clamped to 0–1, so the default
            // 0.65 becomes a walkspeed modifier of -0.35; the jump modifier is dropped, and
            // jumping and item use are switched off instead.
            float slowFactor = GameMath.Clamp(stage.slowFactor, 0f, 1f);
            targetPlayer.Stats.Set("walkspeed", StatCode, slowFactor - 1f, true);
            targetPlayer.Stats.Remove("jumpheightmul", StatCode);
            targetPlayer.walkSpeed = targetPlayer.Stats.GetBlended("walkspeed");
            targetPlayer.SetAndMarkDirty("brinevan:canjump", false);
            targetPlayer.SetAndMarkDirty("brinevan:canuseitems", false);

            IServerPlayer sp = QuestOnlinePlayers.GetByUid(targetPlayer.PlayerUID);
            if (sp != null)
            {
                // The channel HUD entry is swapped for a separate stun entry under its own key,
                // lasting stunMs in seconds, 4 with defaults.
                StatusEffectHelper.RemoveByAbility(Sapi, sp.PlayerUID, PropertyName());
                string icon = !string.IsNullOrWhiteSpace(stage.hudIcon) ? stage.hudIcon : "⚰";
                string color = !string.IsNullOrWhiteSpace(stage.hudColor) ? stage.hudColor : "#B9A28C";
                StatusEffectHelper.Register(Sapi, sp.PlayerUID, $"{PropertyName()}:stun", StatusEffectHelper.ResolveDebuffKey(stage.debuffNameKey, "mummified", "Mummified"), icon, color, stage.stunMs / 1000f);
            }

            // Captured locally because EndChannel below clears targetPlayer before the callback
            // runs.
            EntityPlayer victim = targetPlayer;
            // After stunMs (4000 ms by default) the callback removes both keyed modifiers,
            // restores jumping and item use and clears the stun HUD entry, using null checks so a
            // victim without Stats or attributes does not throw.
            RegisterCallbackTracked((_) =>
            {
                if (victim?.Stats != null)
                {
                    victim.Stats.Remove("walkspeed", StatCode);
                    victim.Stats.Remove("jumpheightmul", StatCode);
                    victim.walkSpeed = victim.Stats.GetBlended("walkspeed");
                }
                victim?.WatchedAttributes?.SetBool("brinevan:canjump", true);
                victim?.WatchedAttributes?.SetBool("brinevan:canuseitems", true);
                victim?.WatchedAttributes?.MarkPathDirty("brinevan:canjump");
                victim?.WatchedAttributes?.MarkPathDirty("brinevan:canuseitems");
                if (Sapi != null && sp != null) StatusEffectHelper.RemoveByAbility(Sapi, sp.PlayerUID, $"{PropertyName()}:stun");
            }, (int)stage.stunMs);

            // completed is true here, so EndChannel only clears the channel state and leaves the
            // stun to the callback.
            EndChannel(false);
        }

        /// <summary>
        /// The activeStage guard means a second call after cleanup returns at once; playBreak adds
        /// the break sound and particles, and only for an unfinished channel.
        /// </summary>
        private void EndChannel(bool playBreak)
        {
            if (Sapi == null || activeStage == null) return;

            SetAbilityActive(false);
            loopSoundPlayer.Stop();

            if (targetPlayer != null)
            {
                // Only an unfinished channel has its slow removed and its flags restored here; for
                // a completed one, the stun callback does that.
                if (!completed)
                {
                    if (targetPlayer.Stats != null)
                    {
                        targetPlayer.Stats.Remove("walkspeed", StatCode);
                        targetPlayer.Stats.Remove("jumpheightmul", StatCode);
                        targetPlayer.walkSpeed = targetPlayer.Stats.GetBlended("walkspeed");
                    }
                    targetPlayer.SetAndMarkDirty("brinevan:canjump", true);
                    targetPlayer.SetAndMarkDirty("brinevan:canuseitems", true);

                    if (playBreak)
                    {
                        TryPlaySound(activeStage.breakSound, activeStage.soundRange, 0, activeStage.soundVolume);
                        QuestParticleUtils.SpawnThemedAuraRing(Sapi, entity, targetPlayer.Pos.XYZ, 2.0f, 16, 0.4f);
                        ParticleUtils.SpawnImpact(Sapi, targetPlayer, QuestParticleUtils.GetThemedColor(entity), 8, 0.35f);
                    }
                }

                IServerPlayer sp = QuestOnlinePlayers.GetByUid(targetPlayer.PlayerUID);
                if (sp != null)
                {
                    StatusEffectHelper.RemoveByAbility(Sapi, sp.PlayerUID, PropertyName());
                    // After completion the stun entry is kept, since the stun callback removes it.
                    if (!completed) StatusEffectHelper.RemoveByAbility(Sapi, sp.PlayerUID, $"{PropertyName()}:stun");
                }
            }

            // Clearing activeStage and targetPlayer marks the behavior idle for OnAbilityTick and
            // OnEntityReceiveDamage.
            channelEffectsApplied = false;
            activeStage = null;
            targetPlayer = null;
        }

        /// <summary>
        /// A stop from the base class is handled as a quiet, unfinished end.
        /// </summary>
        protected override void StopAbility()
        {
            EndChannel(false);
        }

        /// <summary>
        /// Counts damage taken by the boss itself, not by the target, toward breaking the channel;
        /// this includes hits during windup.
        /// </summary>
        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            base.OnEntityReceiveDamage(damageSource, ref damage);

            if (!IsAbilityActive || activeStage == null || broken) return;
            // Only damage from entities or players counts; other source kinds, such as falls, do
            // not.
            if (damageSource.Source != EnumDamageSource.Entity && damageSource.Source != EnumDamageSource.Player) return;

            // Hits add up: with the default threshold of 40, hits of 15, 15 and 10 break the
            // channel on the third, with the break sound and particles.
            accumulatedBreakDamage += damage;
            if (accumulatedBreakDamage >= activeStage.breakDamageThreshold)
            {
                broken = true;
                EndChannel(true);
            }
        }
    }
}
