/*
 * A boss ability that, after a windup, shoves one chosen player straight away from the boss for a
 * set time and hits them once if they stop moving under the push. ActivateAbility stores the
 * stage, target and timestamps, nearly stops the player's walking, blocks jumping and shows a HUD
 * status entry. OnAbilityTick then runs on that shared state: it draws a tether, waits out the
 * windup, writes a knockback vector each tick and checks whether the player is stuck. Returning
 * false ends the ability, and StopAbility clears the knockback attributes, the slow, the jump
 * block and the HUD entry.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Common;
using ArcanumLib.Data;
using ArcanumLib.Particles;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using VsQuest.Services;

namespace VsQuest
{
    public class EntityBehaviorBossSandTelekinesis : BossAbilityBase
    {
        /// <summary>
        /// Key under which the cooldown start time is kept, exposed through CooldownKey.
        /// </summary>
        private const string LastTelekinesisKey = "brinevan:bosssandtelekinesis:lastMs";
        /// <summary>
        /// Modifier code for the walkspeed slow, so StopAbility can remove exactly this modifier.
        /// </summary>
        private const string StatCode = "brinevan:bosssandtelekinesis";

        private class TelekinesisStage : BossAbilityStage
        {
            /// <summary>
            /// force is the length of the knockback vector written each tick; the other two are
            /// milliseconds.
            /// </summary>
            public float force; public float durationMs; public float windupMs;
            public float impactDamage; public float impactThreshold; public float stuckThreshold;
            public string windupSound; public string impactSound;
            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                force=json["force"].AsFloat(0.35f);
                // JSON gives seconds, for example the default 3 becomes 3000 ms.
                durationMs=json["duration"].AsFloat(3)*1000;
                windupMs=json["windupMs"].AsFloat(800);
                // The helper takes a damage level or a raw value, with 20 as the fallback; which
                // key wins is up to that helper.
                impactDamage = BossDamageTuning.Float(json["impactDamageLevel"], json["impactDamage"], 20f);
                // impactThreshold is a distance in blocks and stuckThreshold a sampling interval
                // in ms: with the defaults, a player who moves less than 0.08 blocks in 250 ms of
                // pushing counts as pinned.
                impactThreshold=json["impactThreshold"].AsFloat(0.08f);
                stuckThreshold=json["stuckThreshold"].AsFloat(250);
                windupSound=json["windupSound"].AsString("game:sounds/effect/translocate-active");
                sound=json["sound"].AsString("game:sounds/environment/wind*");
                impactSound=json["impactSound"].AsString("game:sounds/effect/largeexplosion");
                soundRange=json["soundRange"].AsFloat(32);
            }
        }

        /// <summary>
        /// Per-activation state shared by the tick and stop methods; lastPos and lastPosMs form the
        /// reference sample for the stuck check.
        /// </summary>
        private TelekinesisStage activeStage = null;
        private EntityPlayer targetPlayer = null;
        private long telekinesisStartMs = 0, telekinesisEndMs = 0, lastLineMs = 0, lastPosMs = 0;
        private Vec3d lastPos = null;
        private bool impactApplied = false, pushSoundPlayed = false;
        private List<TelekinesisStage> stages = new List<TelekinesisStage>();

        public EntityBehaviorBossSandTelekinesis(Entity entity) : base(entity) { }
        public override string PropertyName() => "bosssandtelekinesis";
        protected override string CooldownKey => LastTelekinesisKey;

        protected override void InitializeStages(JsonObject attributes) => stages = ParseStages<TelekinesisStage>(attributes);
        protected override int GetStageCount() => stages.Count;
        protected override object GetStage(int index) => stages[index];
        protected override float GetStageHealthThreshold(object stage) => ((TelekinesisStage)stage).whenHealthRelBelow;
        protected override float GetStageCooldown(object stage) => ((TelekinesisStage)stage).cooldownSeconds;
        protected override float GetMaxTargetRange(object stage) => ((TelekinesisStage)stage).maxTargetRange;

        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            var stage = stageObj as TelekinesisStage;
            if (stage == null || Sapi == null || target == null) return;
            MarkCooldownStart();
            activeStage = stage; targetPlayer = target;
            long now = Sapi.World.ElapsedMilliseconds;
            // Windup comes first, then the push: with now = 10000, windupMs 800 and duration 3000,
            // the push runs from 10800 to 13800.
            telekinesisStartMs = now + (long)stage.windupMs;
            telekinesisEndMs = now + (long)stage.windupMs + (long)stage.durationMs;
            // Setting lastLineMs to 0 draws the tether on the first tick. The stuck reference is
            // set again when the push starts.
            lastLineMs = 0; lastPos = target.Pos.XYZ.Clone(); lastPosMs = now;
            impactApplied = false; pushSoundPlayed = false;
            if (target.Stats != null)
            {
                // A -0.95 walkspeed modifier, after which the blended value is copied into
                // walkSpeed.
                target.Stats.Set("walkspeed", StatCode, -0.95f, true);
                target.walkSpeed = target.Stats.GetBlended("walkspeed");
                // Jumping is blocked through a watched attribute that StopAbility sets back to
                // true.
                target.SetAndMarkDirty("brinevan:canjump", false);
            }
            TryPlaySound(stage.windupSound, stage.soundRange, 0, stage.soundVolume);
            TryPlayAnimation("cast");
            // The HUD entry is only registered when the target is found among the online players.
            var sp = QuestOnlinePlayers.GetByUid(target.PlayerUID);
            if (sp != null)
            {
                string dbName = StatusEffectHelper.ResolveDebuffKey(stage.debuffNameKey, "sandtelekinesis", "Sand Telekinesis");
                string icon = !string.IsNullOrWhiteSpace(stage.hudIcon) ? stage.hudIcon : "★";
                string color = !string.IsNullOrWhiteSpace(stage.hudColor) ? stage.hudColor : "#C2B280";
                // The HUD duration covers only the push, not the windup.
                StatusEffectHelper.RegisterBossAbility(Sapi, sp.PlayerUID, "bosssandtelekinesis", dbName, icon, color, stage.durationMs / 1000f);
            }
        }

        protected override bool OnAbilityTick(float dt)
        {
            if (Sapi == null || activeStage == null) return false;
            long now = Sapi.World.ElapsedMilliseconds;
            // Past the end time the ability stops without an impact.
            if (now > telekinesisEndMs) return false;
            // The ability also ends if the target dies, is gone, or is in another dimension than
            // the boss.
            if (targetPlayer == null || !targetPlayer.Alive || targetPlayer.Pos?.Dimension != entity.Pos.Dimension) return false;

            // The tether is drawn at most every 250 ms, from the boss's upper body to the player's
            // chest.
            if (now - lastLineMs >= 250)
            {
                lastLineMs = now;
                var from = entity.Pos.XYZ.Add(0, 1.5, 0); var to = targetPlayer.Pos.XYZ.Add(0, 1.0, 0);
                ParticleUtils.SpawnLine(Sapi, from, to, QuestParticleUtils.GetThemedColor(entity), 8, 0.2f);
                // The aura ring around the target marks the windup phase only.
                if (now < telekinesisStartMs)
                {
                    QuestParticleUtils.SpawnThemedAuraRing(Sapi, entity, targetPlayer.Pos.XYZ.Add(0, 0.5, 0), 1.2f, 8, 0.3f);
                }
            }

            // During windup the player is slowed and tethered but not pushed.
            if (now < telekinesisStartMs) return true;
            // On the first push tick the stuck reference is reset, so the near-motionless windup
            // cannot count as being stuck.
            if (!pushSoundPlayed) { pushSoundPlayed = true; lastPos = targetPlayer.Pos.XYZ.Clone(); lastPosMs = now; TryPlaySound(activeStage.sound, activeStage.soundRange, 0, activeStage.soundVolume); TriggerScreenShake(activeStage.screenShake, activeStage.screenShakeRange, 0); }

            // Direction is from boss to player, normalized and scaled by force: a player 3 blocks
            // east gives (1,0,0) times 0.35 = (0.35,0,0). If the two positions nearly coincide,
            // normalizing is skipped.
            var pushDir = targetPlayer.Pos.XYZ.Sub(entity.Pos.XYZ);
            if (pushDir.Length() > 0.001) pushDir.Normalize();
            pushDir.Mul(activeStage.force);
            targetPlayer.SetAndMarkDirty("kbdirX", pushDir.X);
            targetPlayer.SetAndMarkDirty("kbdirY", pushDir.Y);
            targetPlayer.SetAndMarkDirty("kbdirZ", pushDir.Z);
            // onHurtCounter is raised on every tick, so each tick's knockback write carries a new
            // counter value.
            targetPlayer.SetAndMarkDirty("onHurt", 0.01f);
            targetPlayer.SetAndMarkDirty("onHurtCounter", targetPlayer.WatchedAttributes.GetInt("onHurtCounter", 0) + 1);

            // At most one impact per activation, checked once per stuckThreshold interval.
            if (!impactApplied && now - lastPosMs >= activeStage.stuckThreshold)
            {
                double moved = targetPlayer.Pos.DistanceTo(lastPos);
                // Moving less than impactThreshold since the last sample means the push is being
                // blocked, for example by a wall.
                if (moved < activeStage.impactThreshold)
                {
                    impactApplied = true;
                    targetPlayer.ReceiveDamage(DamageHelper.Create(entity, EnumDamageType.BluntAttack, true), activeStage.impactDamage);
                    TryPlaySound(activeStage.impactSound, activeStage.soundRange, 0, activeStage.soundVolume);
                    TriggerScreenShake(activeStage.screenShake * 1.5f, activeStage.screenShakeRange, 0);
                    ParticleUtils.SpawnImpact(Sapi, targetPlayer, QuestParticleUtils.GetThemedColorSecondary(entity), 14, 0.45f);
                    QuestParticleUtils.SpawnThemedShockwave(Sapi, entity, targetPlayer.Pos.XYZ, 2.5f, 20, 0.4f);
                    Sapi.World.SpawnParticles(new ParticleEffectBuilder().Count(6, 10).Color(QuestParticleUtils.GetThemedColorSecondary(entity))
                        .Position(targetPlayer.Pos.XYZ.AddCopy(-0.4f, 0.2f, -0.4f), targetPlayer.Pos.XYZ.AddCopy(0.4f, 1.4f, 0.4f))
                        .Velocity(new Vec3f(-0.3f, 0.2f, -0.3f), new Vec3f(0.3f, 0.9f, 0.3f)).Life(1f).Gravity(-0.5f)
                        .Size(0.35f, 0.2f).Quad().Build());
                    // Returning false ends the ability right after the impact.
                    return false;
                }
                // When not stuck, the sample window restarts from the current position.
                lastPos = targetPlayer.Pos.XYZ.Clone(); lastPosMs = now;
            }
            return true;
        }

        protected override void StopAbility()
        {
            // Clears the knockback vector and onHurt, and lifts the jump block and the slow set in
            // ActivateAbility.
            if (targetPlayer != null)
            {
                targetPlayer.SetAndMarkDirty("kbdirX", 0d);
                targetPlayer.SetAndMarkDirty("kbdirY", 0d);
                targetPlayer.SetAndMarkDirty("kbdirZ", 0d);
                targetPlayer.SetAndMarkDirty("onHurt", 0f);
                targetPlayer.SetAndMarkDirty("brinevan:canjump", true);
                if (targetPlayer.Stats != null)
                {
                    targetPlayer.Stats.Remove("walkspeed", StatCode);
                    targetPlayer.walkSpeed = targetPlayer.Stats.GetBlended("walkspeed");
                }
                var sp = QuestOnlinePlayers.GetByUid(targetPlayer.PlayerUID);
                if (sp != null) StatusEffectHelper.RemoveByAbility(Sapi, sp.PlayerUID, "bosssandtelekinesis");
            }
            // Clearing activeStage makes any later OnAbilityTick return false at once.
            activeStage = null; targetPlayer = null; impactApplied = false; pushSoundPlayed = false;
        }
    }
}
