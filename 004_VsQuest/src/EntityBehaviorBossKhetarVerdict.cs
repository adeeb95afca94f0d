/*
 * Runs a boss ability that pins a player to the spot they stood on when it fired, tracks how far
 * they stray horizontally during a windup, then hands down a guilty or innocent verdict.
 * ActivateAbility records the target, bind point and deadlines; OnAbilityTick updates the peak
 * displacement, draws a rotating scale and warning rings, and calls ExecuteVerdict once the windup
 * is over. A guilty target takes damage and a walkspeed penalty, an innocent one a walkspeed
 * bonus, both under one stat code and shown as a status effect. Ticks keep the ability alive past
 * the linger until that modifier expires; StopAbility strips it and clears per-cast state.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Common;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using VsQuest.Services;

namespace VsQuest
{
    /// <summary>
    /// Per-cast state lives in the instance fields below, so one boss runs at most one verdict at a
    /// time; ActivateAbility overwrites everything a previous cast left behind.
    /// </summary>
    public class EntityBehaviorBossKhetarVerdict : BossAbilityBase
    {
        /// <summary>
        /// Serves as the cooldown key through CooldownKey, so MarkCooldownStart and the base
        /// class's cooldown bookkeeping share one stored timestamp.
        /// </summary>
        private const string LastKey = "brinevan:bosskhetarverdict:lastMs";
        /// <summary>
        /// Identifies this ability's walkspeed modifier, so Set replaces only its own contribution
        /// and Remove takes out only that, leaving other walkspeed modifiers blended in.
        /// </summary>
        private const string StatCode = "brinevan:khetarverdict";

        protected override string CooldownKey => LastKey;

        /// <summary>
        /// Holds the tuning for one health stage; the base class picks a stage through the
        /// health-threshold, cooldown and range accessors below.
        /// </summary>
        private class VerdictStage : BossAbilityStage
        {
            public float windupMs;
            public float verdictLingerMs;
            public float movementThreshold;
            public float guiltyDamage;
            public int guiltyDamageTier;
            public float guiltySlowFactor;
            public float guiltySlowDurationSec;
            public float innocentSpeedBoost;
            public float innocentSpeedDurationSec;
            public string windupSound;
            public string guiltySound;
            public string innocentSound;

            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                windupMs = json["windupMs"].AsFloat(2200);
                verdictLingerMs = json["verdictLingerMs"].AsFloat(1200);
                movementThreshold = json["movementThreshold"].AsFloat(0.35f);
                // Damage and tier are resolved through BossDamageTuning from guiltyDamageLevel
                // together with the direct guiltyDamage and guiltyDamageTier keys, with 32 and 3
                // passed as the fallbacks.
                guiltyDamage = BossDamageTuning.Float(json["guiltyDamageLevel"], json["guiltyDamage"], 32f);
                guiltyDamageTier = BossDamageTuning.Int(json, "guiltyDamageLevel", json["guiltyDamageTier"], 3);
                guiltySlowFactor = json["guiltySlowFactor"].AsFloat(0.45f);
                guiltySlowDurationSec = json["guiltySlowDurationSec"].AsFloat(5f);
                innocentSpeedBoost = json["innocentSpeedBoost"].AsFloat(0.25f);
                innocentSpeedDurationSec = json["innocentSpeedDurationSec"].AsFloat(4f);
                soundRange = json["soundRange"].AsFloat(32f);
                windupSound = json["windupSound"].AsString("game:sounds/effect/translocate-active");
                guiltySound = json["guiltySound"].AsString("game:sounds/effect/largeexplosion");
                innocentSound = json["innocentSound"].AsString("game:sounds/effect/translocate-breakdimension");
            }
        }

        /// <summary>
        /// Starts empty so GetStageCount returns 0 before InitializeStages has run.
        /// </summary>
        private List<VerdictStage> stages = new List<VerdictStage>();
        private VerdictStage activeStage;
        private EntityPlayer targetPlayer;
        /// <summary>
        /// Fixed at cast time; all displacement is measured horizontally from here, so moving
        /// vertically never counts toward guilt.
        /// </summary>
        private Vec3d bindPosition;
        /// <summary>
        /// Absolute ElapsedMilliseconds deadlines; buffEndMs uses 0 to mean no timed walkspeed
        /// modifier is active.
        /// </summary>
        private long windupEndMs;
        private long verdictEndMs;
        private long buffEndMs;
        private bool verdictExecuted;
        private bool isGuilty;
        /// <summary>
        /// Peak horizontal distance from the bind point, not the current one, so a player who steps
        /// out 0.5 and comes back to 0.1 stays guilty.
        /// </summary>
        private float maxMovement;
        /// <summary>
        /// Throttle timestamps for particle bursts; lastScaleMs is shared by the pre-verdict scale
        /// and the post-verdict embers, since only one of them runs on a given tick.
        /// </summary>
        private long lastRingMs;
        private long lastScaleMs;

        public EntityBehaviorBossKhetarVerdict(Entity entity) : base(entity) { }

        public override string PropertyName() => "bosskhetarverdict";

        protected override void InitializeStages(JsonObject attributes)
        {
            stages = ParseStages<VerdictStage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;
        protected override object GetStage(int index) => stages[index];
        /// <summary>
        /// These accessors cast the untyped stage back to VerdictStage, so passing any other object
        /// throws.
        /// </summary>
        protected override float GetStageHealthThreshold(object stage) => ((VerdictStage)stage).whenHealthRelBelow;
        protected override float GetStageCooldown(object stage) => ((VerdictStage)stage).cooldownSeconds;
        protected override float GetMaxTargetRange(object stage) => ((VerdictStage)stage).maxTargetRange;

        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            var stage = stageObj as VerdictStage;
            if (stage == null || Sapi == null || target == null || !target.Alive) return;

            // The cooldown starts here, before the checks on the cast can fail, so it applies even
            // if the target later dies mid-windup.
            MarkCooldownStart();

            activeStage = stage;
            targetPlayer = target;
            bindPosition = target.Pos.XYZ.Clone();
            long now = Sapi.World.ElapsedMilliseconds;
            windupEndMs = now + (long)stage.windupMs;
            // With the defaults the verdict lands 2200 ms after cast and the linger ends 1200 ms
            // later, 3400 ms in all; ExecuteVerdict later resets this to the real verdict time
            // plus the linger.
            verdictEndMs = windupEndMs + (long)stage.verdictLingerMs;
            buffEndMs = 0;
            verdictExecuted = false;
            isGuilty = false;
            maxMovement = 0f;
            lastRingMs = 0;
            lastScaleMs = 0;

            TryPlayAnimation("cast");
            TryPlaySound(stage.windupSound, stage.soundRange, 0, stage.soundVolume);

            ParticleUtils.SpawnPillar(Sapi, bindPosition, 7f, 1.2f, ParticleUtils.Colors.HolyGold, 18);
            QuestParticleUtils.SpawnThemedAuraRing(Sapi, entity, bindPosition, 2.5f, 20, 0.5f);
            RegisterBossAbilityWarning(stage);
        }

        protected override bool OnAbilityTick(float dt)
        {
            if (Sapi == null || activeStage == null) return false;

            long now = Sapi.World.ElapsedMilliseconds;
            // Past the linger, the ability ends once no timed buff is still running.
            if (now > verdictEndMs && buffEndMs == 0) return false;

            if (targetPlayer == null || !targetPlayer.Alive || targetPlayer.Pos?.Dimension != entity.Pos.Dimension)
                return false;

            // HorDistanceTo ignores height, and the running maximum makes guilt sticky once the
            // threshold has been crossed.
            float currentDist = (float)targetPlayer.Pos.HorDistanceTo(bindPosition);
            if (currentDist > maxMovement) maxMovement = currentDist;

            if (!verdictExecuted)
            {
                // The divisor is floored at 0.1 so a zero or tiny threshold cannot divide by zero.
                // With threshold 0.35 and a peak of 0.2, ratio is about 0.57; at 0.5 it clamps to
                // 1.
                float ratio = GameMath.Clamp(maxMovement / Math.Max(0.1f, activeStage.movementThreshold), 0f, 1f);
                // Strictly greater: a peak exactly equal to the threshold still counts as
                // innocent.
                isGuilty = maxMovement > activeStage.movementThreshold;

                DrawJudgmentScale(targetPlayer, ratio);

                if (now - lastRingMs >= 600)
                {
                    lastRingMs = now;
                    // Maps ratio 0..1 onto 0.35..0.7 for the ring's last argument, and the ring
                    // radius is 2.5 times the threshold, 0.875 with the default 0.35.
                    float guiltRatio = 0.35f + ratio * 0.35f;
                    int color = isGuilty ? ParticleUtils.Colors.Fire : ParticleUtils.Colors.HolyGold;
                    ParticleUtils.SpawnAuraRing(Sapi, bindPosition, activeStage.movementThreshold * 2.5f, color, 16, guiltRatio);
                }

                // The verdict fires on the first tick at or after the deadline, so its real timing
                // depends on tick spacing.
                if (now >= windupEndMs)
                {
                    ExecuteVerdict(now);
                }
            }
            else
            {
                // After the verdict, embers rise from the player every 150 ms until the linger
                // ends; later ticks only wait for the buff to expire.
                if (now <= verdictEndMs && now - lastScaleMs >= 150)
                {
                    lastScaleMs = now;
                    int color = isGuilty ? ParticleUtils.Colors.Fire : ParticleUtils.Colors.HolyGold;
                    ParticleUtils.SpawnEmbers(Sapi, targetPlayer.Pos.XYZ.Add(0, 0.5, 0), 0.8f, 6, 0.2f);
                }
            }

            // buffEndMs of 0 means no timed modifier is active. This cleanup only runs on ticks
            // that reach here, which continue past verdictEndMs while a buff is running.
            if (buffEndMs > 0 && now >= buffEndMs)
            {
                // Removing the modifier and then reading the blended value gives walkSpeed back
                // what the remaining modifiers produce.
                targetPlayer.Stats?.Remove("walkspeed", StatCode);
                targetPlayer.walkSpeed = targetPlayer.Stats.GetBlended("walkspeed");
                buffEndMs = 0;
            }

            return true;
        }

        /// <summary>
        /// Draws a two-pan balance above the player; the pans spin with time, and guiltyRatio sets
        /// both their tilt and the color.
        /// </summary>
        private void DrawJudgmentScale(EntityPlayer player, float guiltyRatio)
        {
            if (Sapi == null || player?.Pos == null) return;

            long now = Sapi.World.ElapsedMilliseconds;
            // Throttled to one draw per 150 ms even though it is called every tick during the
            // windup.
            if (now - lastScaleMs < 150) return;
            lastScaleMs = now;

            Vec3d center = player.Pos.XYZ.Add(0, 2.8, 0);
            float radius = 1.6f;
            // At most 0.55 rad of tilt. pan1 is placed at angle phase minus tilt and pan2 at phase
            // plus tilt plus pi, so at ratio 0 they sit exactly opposite and at ratio 1 they are
            // 1.1 rad away from opposite.
            double tilt = guiltyRatio * 0.55;
            double phase = now / 1200.0;

            Vec3d pan1 = center.AddCopy(Math.Cos(phase - tilt) * radius, 0, Math.Sin(phase - tilt) * radius);
            Vec3d pan2 = center.AddCopy(Math.Cos(phase + tilt + Math.PI) * radius, 0, Math.Sin(phase + tilt + Math.PI) * radius);

            // This color switches at half the threshold, not at the threshold itself: with
            // threshold 0.35 a peak of 0.2 shows fire while isGuilty is still false.
            int color = guiltyRatio > 0.5 ? ParticleUtils.Colors.Fire : ParticleUtils.Colors.HolyGold;
            ParticleUtils.SpawnLine(Sapi, pan1, pan2, color, 10, 0.35f);

            for (int i = 0; i < 2; i++)
            {
                Vec3d p = i == 0 ? pan1 : pan2;
                ParticleUtils.SpawnAuraSphere(Sapi, p, 0.25f, color, 4, 0.25f);
                ParticleUtils.SpawnLine(Sapi, p, p.Add(0, -1.2, 0), color, 5, 0.12f);
            }

            ParticleUtils.SpawnLine(Sapi, player.Pos.XYZ.Add(0, 1.5, 0), center, color, 7, 0.18f);
        }

        /// <summary>
        /// Sets verdictExecuted before anything else, so the windup branch of OnAbilityTick never
        /// runs again for this cast, even if the target died.
        /// </summary>
        private void ExecuteVerdict(long now)
        {
            verdictExecuted = true;
            // The linger is counted from the real verdict tick, not from the planned windupEndMs.
            verdictEndMs = now + (long)activeStage.verdictLingerMs;

            if (targetPlayer == null || !targetPlayer.Alive) return;

            if (isGuilty)
            {
                ExecuteGuiltyVerdict();
            }
            else
            {
                ExecuteInnocentVerdict();
            }
        }

        private void ExecuteGuiltyVerdict()
        {
            if (targetPlayer == null || !targetPlayer.Alive) return;

            TryPlaySound(activeStage.guiltySound, activeStage.soundRange, 0, activeStage.soundVolume);
            TriggerScreenShake(2.2f, 34f, 0);

            Vec3d center = targetPlayer.Pos.XYZ;
            Vec3d from = center.AddCopy(0, 18, 0);
            Vec3d targetPos = center.AddCopy(0, 1.2, 0);
            ParticleUtils.SpawnLine(Sapi, from, targetPos, ParticleUtils.Colors.HolyGold, 20, 0.55f);
            ParticleUtils.SpawnLine(Sapi, from.Add(0.15, 0, 0.15), targetPos.Add(0.15, 0, 0.15), ParticleUtils.Colors.Fire, 14, 0.4f);
            ParticleUtils.SpawnImpact(Sapi, targetPlayer, ParticleUtils.Colors.HolyGold, 14, 0.5f);
            ParticleUtils.SpawnShockwave(Sapi, center, 3.5f, ParticleUtils.Colors.Fire, 24, 0.45f);
            QuestParticleUtils.SpawnThemedExplosion(Sapi, entity, center, 2.5f, 2);

            // The stage damage is scaled by ApplyDamageMultiplier before a blunt damage source at
            // the stage tier is built with the boss as source.
            float dmg = ApplyDamageMultiplier(activeStage.guiltyDamage);
            var dmgSrc = DamageHelper.Create(entity, EnumDamageType.BluntAttack, activeStage.guiltyDamageTier, true);
            targetPlayer.ReceiveDamage(dmgSrc, dmg);

            // The factor is stored as an offset: the default 0.45 becomes -0.55 blended into
            // walkspeed. Set replaces any earlier value under StatCode instead of stacking with
            // it.
            targetPlayer.Stats.Set("walkspeed", StatCode, activeStage.guiltySlowFactor - 1f, true);
            targetPlayer.walkSpeed = targetPlayer.Stats.GetBlended("walkspeed");
            // A nonzero buffEndMs keeps OnAbilityTick returning true past the linger, so with
            // defaults the ability runs about 5 s after the verdict until the slow is removed.
            buffEndMs = Sapi.World.ElapsedMilliseconds + (long)(activeStage.guiltySlowDurationSec * 1000f);

            // The status effect is registered only when the player is found among online players;
            // the stat change above applies either way.
            var serverPlayer = QuestOnlinePlayers.GetByUid(targetPlayer.PlayerUID);
            if (serverPlayer != null)
            {
                string icon = !string.IsNullOrWhiteSpace(activeStage.hudIcon) ? activeStage.hudIcon : "⚖";
                string color = !string.IsNullOrWhiteSpace(activeStage.hudColor) ? activeStage.hudColor : "#9F1239";
                StatusEffectHelper.Register(Sapi, serverPlayer.PlayerUID, "bosskhetarverdict",
                    StatusEffectHelper.ResolveDebuffKey(activeStage.debuffNameKey, "khetar-verdict", "Khetar's Verdict"),
                    icon, color,
                    activeStage.guiltySlowDurationSec, 1, true,
                    StatusEffectHelper.ResolveDebuffKey(activeStage.debuffNameKey, "khetar-verdict-desc", "Guilty: movement reduced"));
            }
        }

        private void ExecuteInnocentVerdict()
        {
            if (targetPlayer == null || !targetPlayer.Alive) return;

            TryPlaySound(activeStage.innocentSound, activeStage.soundRange, 0, activeStage.soundVolume);

            Vec3d center = targetPlayer.Pos.XYZ;
            QuestParticleUtils.SpawnThemedExplosion(Sapi, entity, center, 2.2f, 2);
            ParticleUtils.SpawnAuraSphere(Sapi, center.Add(0, 1.5, 0), 2f, ParticleUtils.Colors.HolyGold, 20, 0.35f);
            ParticleUtils.SpawnRising(Sapi, center, 1.5f, 3.0f, ParticleUtils.Colors.HolyGold, 12, 0.25f, 0.08f);

            float boost = activeStage.innocentSpeedBoost;
            // Unlike the guilty factor, the boost is used directly as the offset, so 0.25 adds a
            // quarter to blended walkspeed for innocentSpeedDurationSec.
            targetPlayer.Stats.Set("walkspeed", StatCode, boost, true);
            targetPlayer.walkSpeed = targetPlayer.Stats.GetBlended("walkspeed");
            buffEndMs = Sapi.World.ElapsedMilliseconds + (long)(activeStage.innocentSpeedDurationSec * 1000f);

            var serverPlayer = QuestOnlinePlayers.GetByUid(targetPlayer.PlayerUID);
            if (serverPlayer != null)
            {
                string icon = !string.IsNullOrWhiteSpace(activeStage.hudIcon) ? activeStage.hudIcon : "⚖";
                string color = !string.IsNullOrWhiteSpace(activeStage.hudColor) ? activeStage.hudColor : "#F59E0B";
                StatusEffectHelper.Register(Sapi, serverPlayer.PlayerUID, "bosskhetarverdict",
                    StatusEffectHelper.ResolveDebuffKey(activeStage.debuffNameKey, "khetar-verdict", "Khetar's Verdict"),
                    icon, color,
                    activeStage.innocentSpeedDurationSec, 1, true,
                    StatusEffectHelper.ResolveDebuffKey(activeStage.debuffNameKey, "khetar-verdict-desc", "Innocent: haste blessing"));
            }
        }

        /// <summary>
        /// Warns for the whole windup plus linger, 3.4 s with the defaults, to players within at
        /// least 64 blocks even when the stage range is smaller.
        /// </summary>
        private void RegisterBossAbilityWarning(VerdictStage stage)
        {
            float leadSeconds = (stage.windupMs + stage.verdictLingerMs) / 1000f;
            RegisterBossAbilityWarning(
                leadSeconds,
                Math.Max(64f, stage.maxTargetRange),
                stage.debuffNameKey,
                "khetar-verdict",
                "Khetar's Verdict",
                "⚖",
                "#F59E0B",
                "bosskhetarverdict",
                null,
                null,
                stage);
        }

        /// <summary>
        /// Undoes everything a cast may have applied, whether or not the verdict has run, then
        /// clears the target, stage and bind point.
        /// </summary>
        protected override void StopAbility()
        {
            if (targetPlayer != null)
            {
                targetPlayer.Stats?.Remove("walkspeed", StatCode);
                // Falls back to 1 when the player has no Stats to blend from.
                targetPlayer.walkSpeed = targetPlayer.Stats?.GetBlended("walkspeed") ?? 1f;
                var serverPlayer = QuestOnlinePlayers.GetByUid(targetPlayer.PlayerUID);
                if (serverPlayer != null)
                {
                    StatusEffectHelper.RemoveByAbility(Sapi, serverPlayer.PlayerUID, "bosskhetarverdict");
                }
            }

            if (Sapi != null)
            {
                // Also clears the status effect from every online player within 64 of the boss,
                // not only the stored target.
                var players = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, 64f, 64f);
                foreach (var p in players)
                {
                    if (p == null) continue;
                    StatusEffectHelper.RemoveByAbility(Sapi, p.PlayerUID, "bosskhetarverdict");
                }
            }

            activeStage = null;
            targetPlayer = null;
            bindPosition = null;
        }
    }
}
