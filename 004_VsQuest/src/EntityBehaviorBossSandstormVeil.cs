/*
 * A boss ability that surrounds the boss with a damaging, slowing area for a fixed time and then
 * leaves the boss open to extra damage for a while. ActivateAbility sets the veil flags, shows a
 * HUD entry to players within 64 blocks, starts a 500 ms tick listener and schedules EndVeil.
 * OnVeilTick damages and slows players inside the radius. EndVeil stops the listener, removes
 * slows and HUD entries, records the vulnerability multiplier and schedules EndVulnerability,
 * which clears it and marks the ability inactive. StopAbility cancels the listener and both
 * callbacks and reverts the same state whenever it is called.
 */
using System.Collections.Generic;
using VsQuest;
using ArcanumLib.Common;
using ArcanumLib.Data;
using ArcanumLib.Particles;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest
{
    public class EntityBehaviorBossSandstormVeil : BossAbilityBase
    {
        /// <summary>
        /// Key for the cooldown start time, exposed through CooldownKey.
        /// </summary>
        private const string LastVeilKey = "brinevan:bossandstormveil:lastMs";
        /// <summary>
        /// Watched attribute on the boss that is true while the veil is up.
        /// </summary>
        private const string VeilActiveKey = "brinevan:bossandstormveil:active";

        private class VeilStage : BossAbilityStage
        {
            /// <summary>
            /// dotPerSecond is applied in halves on a 500 ms tick; slowFactor becomes a negative
            /// walkspeed modifier; the Ms fields are milliseconds.
            /// </summary>
            public float radius; public float dotPerSecond; public float slowFactor; public float veilDurationMs; public float windupMs;
            public float vulnerabilityMs; public float vulnerabilityDamageMult;
            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                radius=json["radius"].AsFloat(8); dotPerSecond=json["dotPerSecond"].AsFloat(2);
                slowFactor=json["slowFactor"].AsFloat(0.4f); veilDurationMs=json["veilDurationMs"].AsFloat(5000);
                windupMs=json["windupMs"].AsFloat(600); vulnerabilityMs=json["vulnerabilityMs"].AsFloat(3000);
                vulnerabilityDamageMult=json["vulnerabilityDamageMult"].AsFloat(1.5f);
                sound=json["sound"].AsString("environment/wind-1");
                soundRange=json["soundRange"].AsFloat(32);
            }
        }

        private long tickListenerId = 0;
        private string veilEndCallbackId;
        private string vulnerabilityEndCallbackId;
        private VeilStage activeStage = null;
        private bool isVeiling = false;
        private List<VeilStage> stages = new List<VeilStage>();

        public EntityBehaviorBossSandstormVeil(Entity entity) : base(entity) { }
        public override string PropertyName() => "bossandstormveil";

        /// <summary>
        /// True only in the veil phase, not in the vulnerability phase that follows.
        /// </summary>
        public override bool IsDealingDamage => isVeiling;

        protected override string CooldownKey => LastVeilKey;

        protected override void InitializeStages(JsonObject attributes) => stages = ParseStages<VeilStage>(attributes);
        protected override int GetStageCount() => stages.Count;
        protected override object GetStage(int index) => stages[index];
        protected override float GetStageHealthThreshold(object stage) => ((VeilStage)stage).whenHealthRelBelow;
        protected override float GetStageCooldown(object stage) => ((VeilStage)stage).cooldownSeconds;
        protected override float GetMaxTargetRange(object stage) => ((VeilStage)stage).maxTargetRange;

        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            var stage = stageObj as VeilStage;
            if (stage == null) return;
            MarkCooldownStart();
            activeStage = stage; isVeiling = true;
            TryPlayAnimation("attack");
            TryPlaySound(stage.sound, stage.soundRange, 0, stage.soundVolume);
            // Zero or negative configured values fall back to a shake of 0.8 over 20 blocks.
            TriggerScreenShake(stage.screenShake > 0 ? stage.screenShake : 0.8f, stage.screenShakeRange > 0 ? stage.screenShakeRange : 20f, 0);
            var bp = entity.Pos.XYZ.Clone();
            ParticleUtils.SpawnAuraSphere(Sapi, bp, stage.radius, QuestParticleUtils.GetThemedColor(entity), 24, 0.4f);
            if (Sapi != null)
            {
                float veilSec = stage.veilDurationMs / 1000f;
                float hudRange = 64f;
                // Every alive player within 64 blocks gets a HUD entry lasting the veil duration,
                // not only the chosen target.
                BossBehaviorUtils.ForEachAlivePlayerInRange(
                    Sapi, entity.Pos.XYZ, entity.Pos.Dimension, hudRange, (sp, pe) =>
                {
                    string vIcon = !string.IsNullOrWhiteSpace(stage.hudIcon) ? stage.hudIcon : "☀";
                    string vColor = !string.IsNullOrWhiteSpace(stage.hudColor) ? stage.hudColor : "#D4A44A";
                    StatusEffectHelper.RegisterBossAbility(
                        Sapi, sp.PlayerUID, "bossandstormveil",
                        StatusEffectHelper.ResolveDebuffKey(stage.debuffNameKey, "sandstorm-veil", "Sandstorm Veil"),
                        vIcon, vColor, veilSec);
                });
            }
            entity.SetAndMarkDirty(VeilActiveKey, true);
            // Damage is applied every 500 ms, which is why OnVeilTick halves dotPerSecond.
            tickListenerId = Sapi.Event.RegisterGameTickListener(OnVeilTick, 500, 500);
            // The callback is tracked so StopAbility can cancel it if the ability is interrupted.
            veilEndCallbackId = RegisterCallbackTracked(_ => EndVeil(), (int)stage.veilDurationMs);
        }

        private void OnVeilTick(float dt)
        {
            // The listener removes itself if the boss dies or the stage has been cleared.
            if (Sapi == null || entity == null || !entity.Alive || activeStage == null) { StopTickListener(); return; }
            // Per-tick damage is half the per-second value before the multiplier: dotPerSecond 2
            // gives 1 per tick.
            var pos = entity.Pos.XYZ; float dmg = ApplyDamageMultiplier(activeStage.dotPerSecond * 0.5f);
            // The query uses the radius for both ranges, and the squared-distance check below
            // keeps it to a sphere: radius 8 keeps players with dsq up to 64.
            foreach (var ep in BossBehaviorUtils.GetOnlinePlayersAround(Sapi, pos, activeStage.radius, activeStage.radius))
            {
                if (ep == null) continue;
                var pe = ep.Entity;
                if (pe == null || !pe.Alive) continue;
                if (pe.Pos.Dimension != entity.Pos.Dimension) continue;
                double dsq = pe.Pos.SquareDistanceTo(pos);
                if (dsq <= activeStage.radius * activeStage.radius)
                {
                    pe.ReceiveDamage(DamageHelper.Create(entity, EnumDamageType.Injury, true), dmg);
                    // The slow is set again each tick; players the query returns outside the
                    // sphere lose it in the else branch.
                    pe.Stats.Set("walkspeed", "sandstormveil", -activeStage.slowFactor, false);
                    ParticleUtils.SpawnEntityAura(Sapi, pe, QuestParticleUtils.GetThemedColor(entity), 4, 0.3f, 0.3f);
                }
                else pe.Stats.Remove("walkspeed", "sandstormveil");
            }
        }

        private void EndVeil()
        {
            // The listener is stopped before the null check, so it stops even if the stage is
            // already cleared.
            StopTickListener(); isVeiling = false;
            if (activeStage == null) return;
            entity.SetAndMarkDirty(VeilActiveKey, false);
            // Slows are removed within 64 blocks, wider than the veil radius, to reach players who
            // walked out of it.
            RemoveSlowFromAll();
            if (Sapi != null)
            {
                float hudRange = 64f;
                foreach (var ep in BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, hudRange, hudRange))
                {
                    if (ep == null) continue;
                    StatusEffectHelper.Remove(Sapi, ep.PlayerUID, "bossandstormveil");
                }
            }
            // An invulnerable modifier of 0 is set under its own code for the vulnerability
            // window; EndVulnerability removes it.
            entity.Stats.Set("invulnerable", "sandstormveil-vuln", 0f, false);
            var health = entity.GetBehavior<EntityBehaviorHealth>();
            // The multiplier, 1.5 by default, is stored as a watched attribute, but only when the
            // boss has a health behavior.
            if (health != null) entity.SetAndMarkDirty("brinevan:sandstormveil:vulnMult", activeStage.vulnerabilityDamageMult);
            var bp = entity.Pos.XYZ;
            ParticleUtils.SpawnAuraRing(Sapi, bp, 3f, QuestParticleUtils.GetThemedColor(entity), 12, 0.2f);
            // The vulnerability window starts when the veil ends and lasts vulnerabilityMs, 3000
            // ms by default.
            vulnerabilityEndCallbackId = RegisterCallbackTracked(_ => EndVulnerability(), (int)activeStage.vulnerabilityMs);
        }

        private void EndVulnerability()
        {
            entity?.Stats?.Remove("invulnerable", "sandstormveil-vuln");
            entity?.WatchedAttributes?.RemoveAttribute("brinevan:sandstormveil:vulnMult");
            // In this file the ability is marked inactive only here, so it counts as active
            // through both the veil and the vulnerability phases.
            activeStage = null; SetAbilityActive(false);
        }

        private void StopTickListener()
        {
            // An id of zero means no listener is registered, which makes repeated calls harmless.
            if (tickListenerId != 0 && Sapi != null) { Sapi.Event.UnregisterGameTickListener(tickListenerId); tickListenerId = 0; }
        }

        private void RemoveSlowFromAll()
        {
            if (Sapi == null || entity?.Pos == null) return;
            float range = 64f;
            foreach (var p in BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, range, range))
            { if (p == null) continue; p.Entity?.Stats?.Remove("walkspeed", "sandstormveil"); }
        }

        /// <summary>
        /// Can run during either phase, so both callback ids are cancelled along with the listener.
        /// </summary>
        protected override void StopAbility()
        {
            StopTickListener();
            UnregisterCallbackSafe(ref veilEndCallbackId);
            UnregisterCallbackSafe(ref vulnerabilityEndCallbackId);
            isVeiling = false; activeStage = null;
            if (entity?.WatchedAttributes != null)
            {
                entity.SetAndMarkDirty(VeilActiveKey, false);
                entity.WatchedAttributes.RemoveAttribute("brinevan:sandstormveil:vulnMult");
            }
            RemoveSlowFromAll();
            if (Sapi != null) {
                float hudRange = 64f;
                foreach (var ep in BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, hudRange, hudRange))
                { if (ep == null) continue; StatusEffectHelper.Remove(Sapi, ep.PlayerUID, "bossandstormveil"); }
            }
        }
    }
}
