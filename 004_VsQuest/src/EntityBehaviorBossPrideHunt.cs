/*
 * Drives a boss's one-time "pride hunt" phase on the server. Once the boss's health fraction falls
 * to the threshold, it roars and enters a windup that draws a rotating particle ring. When the
 * windup ends, it marks a random nearby living player, slowing them and showing a HUD debuff.
 * While the mark lasts, ticks deal contact damage at intervals, launch a limited number of pounces
 * and draw a tether line. A player other than the marked one who hits the boss takes over the
 * mark. The mark ends when it expires or when its holder is offline, dead or in another dimension;
 * ending it removes the slow and the HUD entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using ArcanumLib.Common;

namespace VsQuest
{
    public class EntityBehaviorBossPrideHunt : EntityBehavior
    {
        #region Fields
        /// <summary>
        /// Health fraction that starts the phase; with the default 0.55 and a max health of 200, it
        /// triggers once health is 110 or lower.
        /// </summary>
        private float    threshold;
        private float    damageBonus;
        private float    damageIntervalMs;
        private float    damageRange;
        private float    markDurationMs;

        private float    windupMs;
        private int      pounceCount;
        private float    pounceIntervalMs;
        private float    pounceDamage;
        private float    pounceRange;
        private float    pounceKnockback;
        private float    chargeRadius;
        private float    slowFactor;
        private string   debuffNameKey;
        private string   hudIcon;
        private string   hudColor;
        private string   markSound;
        private string   roarSound;
        private string   pounceSound;
        private string   transferSound;
        private float    soundRange;
        private float    screenShake;
        private float    screenShakeRange;

        /// <summary>
        /// Timestamps in server elapsed milliseconds; zero means the event has not happened yet for
        /// the current mark.
        /// </summary>
        private long     windupEndMs;
        private long     markEndMs;
        private long     lastDamageMs;
        private long     lastParticleMs;
        private long     lastPounceMs;
        private int      pouncesDone;
        /// <summary>
        /// Null or empty means no player is marked, which stops damage, pounces, the tether and
        /// mark transfer.
        /// </summary>
        private string   markedUid;
        /// <summary>
        /// Set once and never cleared, so the phase can start only once per entity instance.
        /// </summary>
        private bool     triggered;
        private bool     inWindup;

        private ICoreServerAPI sapi;
        #endregion

        #region Constructor
        public EntityBehaviorBossPrideHunt(Entity entity) : base(entity) { }
        public override string PropertyName() => "bosspridehunt";
        #endregion

        #region Initialization
        /// <summary>
        /// Reads tuning from the behavior's JSON attributes; each null-conditional chain falls back
        /// to the literal default when attributes are absent. The two damage values come from
        /// BossDamageTuning.Float, which is given both a level key and a plain key.
        /// </summary>
        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            threshold       = attributes?["threshold"].AsFloat(0.55f) ?? 0.55f;
            damageBonus     = BossDamageTuning.Float(attributes?["damageBonusLevel"], attributes?["damageBonus"], 10f);
            damageIntervalMs= attributes?["damageIntervalMs"].AsFloat(1000f) ?? 1000f;
            damageRange     = attributes?["damageRange"].AsFloat(2.5f) ?? 2.5f;
            markDurationMs  = attributes?["markDurationMs"].AsFloat(8000f) ?? 8000f;

            windupMs        = attributes?["windupMs"].AsFloat(1200f) ?? 1200f;
            pounceCount     = attributes?["pounceCount"].AsInt(3) ?? 3;
            pounceIntervalMs= attributes?["pounceIntervalMs"].AsFloat(1400f) ?? 1400f;
            pounceDamage    = BossDamageTuning.Float(attributes?["pounceDamageLevel"], attributes?["pounceDamage"], 18f);
            pounceRange     = attributes?["pounceRange"].AsFloat(3f) ?? 3f;
            pounceKnockback = attributes?["pounceKnockback"].AsFloat(1.2f) ?? 1.2f;
            chargeRadius    = attributes?["chargeRadius"].AsFloat(8f) ?? 8f;
            slowFactor      = attributes?["slowFactor"].AsFloat(-0.25f) ?? -0.25f;
            debuffNameKey   = attributes?["debuffNameKey"].AsString("") ?? "";
            hudIcon         = attributes?["hudIcon"].AsString("⚡") ?? "⚡";
            hudColor        = attributes?["hudColor"].AsString("#DC2626") ?? "#DC2626";
            markSound       = attributes?["markSound"].AsString("melnevio:sounds/duat/generated/pridehunt") ?? "melnevio:sounds/duat/generated/pridehunt";
            roarSound       = attributes?["roarSound"].AsString("game:sounds/creature/wolf/growl*") ?? "game:sounds/creature/wolf/growl*";
            pounceSound     = attributes?["pounceSound"].AsString("game:sounds/creature/wolf/hurt") ?? "game:sounds/creature/wolf/hurt";
            transferSound   = attributes?["transferSound"].AsString("game:sounds/creature/wolf/hurt") ?? "game:sounds/creature/wolf/hurt";
            soundRange      = attributes?["soundRange"].AsFloat(32f) ?? 32f;
            screenShake      = attributes?["screenShake"].AsFloat(1.2f) ?? 1.2f;
            screenShakeRange = attributes?["screenShakeRange"].AsFloat(24f) ?? 24f;

            // Stays null on the client, so every other method returns early there and the whole
            // ability runs server-side.
            sapi = entity.Api as ICoreServerAPI;
        }
        #endregion

        #region Gameplay Ticking
        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            if (sapi == null || !entity.Alive) return;
            long now = sapi.World.ElapsedMilliseconds;

            if (!triggered)
            {
                var health = entity.GetBehavior<EntityBehaviorHealth>();
                // The MaxHealth > 0 check keeps the division from running on a zero maximum.
                if (health != null && health.MaxHealth > 0 && health.Health / health.MaxHealth <= threshold)
                {
                    triggered = true;
                    inWindup = true;
                    windupEndMs = now + (long)windupMs;
                    BossEffectPlayer.PlaySound(sapi, entity, roarSound, soundRange, 0.5f);
                }
            }

            // Returning here keeps the mark logic from running during the windup; the ring is
            // redrawn at most every 150 ms.
            if (inWindup)
            {
                if (now - lastParticleMs >= 150) { lastParticleMs = now; SpawnPrideRing(); }
                // If PickMark finds no candidates, markedUid stays empty and no more windups can
                // start, so the phase produces nothing further.
                if (now >= windupEndMs) { inWindup = false; PickMark(now); }
                return;
            }

            if (string.IsNullOrEmpty(markedUid)) return;
            if (now >= markEndMs) { ClearMark(); return; }

            var marked = VsQuest.Services.QuestOnlinePlayers.GetByUid(markedUid);
            // A null from GetByUid is treated like death or a dimension change: the mark is
            // dropped.
            if (marked?.Entity == null || !marked.Entity.Alive || marked.Entity.Pos.Dimension != entity.Pos.Dimension)
            {
                ClearMark();
                return;
            }

            double dist = marked.Entity.Pos.DistanceTo(entity.Pos);
            // SetMark resets lastDamageMs to 0, so a newly marked player within damageRange is hit
            // on the first tick; after that, hits come every damageIntervalMs, 1000 by default.
            if (dist <= damageRange && now - lastDamageMs >= (long)damageIntervalMs)
            {
                lastDamageMs = now;
                marked.Entity.ReceiveDamage(DamageHelper.Create(entity, EnumDamageType.SlashingAttack, true), damageBonus);
                ArcanumLib.Particles.ParticleUtils.SpawnImpact(sapi, marked.Entity, QuestParticleUtils.GetThemedColor(entity), 5, 0.25f);
            }

            // SetMark sets lastPounceMs to the mark time, so pounces start one interval after
            // marking; with the defaults, three pounces land at 1.4, 2.8 and 4.2 seconds, within
            // the 8-second mark.
            if (pouncesDone < pounceCount && now - lastPounceMs >= (long)pounceIntervalMs)
            {
                lastPounceMs = now;
                pouncesDone++;
                PounceAtTarget(marked.Entity);
            }

            // Shares lastParticleMs with the windup ring; SetMark zeroes it, so the first tether
            // line appears at once, then every 400 ms.
            if (now - lastParticleMs >= 400) { lastParticleMs = now; ArcanumLib.Particles.ParticleUtils.SpawnLine(sapi, entity.Pos.XYZ.Add(0, 1.4, 0), marked.Entity.Pos.XYZ.Add(0, 1, 0), QuestParticleUtils.GetThemedColor(entity), 6, 0.25f); }
        }
        #endregion

        /// <summary>
        /// Moves the mark to any player other than the current target who damages the boss. The
        /// incoming damage is left unchanged. The cause entity is checked before the direct source,
        /// so a projectile's shooter also counts.
        /// </summary>
        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            base.OnEntityReceiveDamage(damageSource, ref damage);
            if (sapi == null || string.IsNullOrEmpty(markedUid)) return;
            var attacker = damageSource?.GetCauseEntity() as EntityPlayer ?? damageSource?.SourceEntity as EntityPlayer;
            if (attacker == null) return;
            string attackerUid = attacker.PlayerUID;
            if (attackerUid == markedUid) return;

            // ClearMark runs first so the previous target loses the slow modifier and HUD entry
            // before the new mark is set with a full duration and a fresh pounce count.
            ClearMark();
            SetMark(attackerUid, sapi.World.ElapsedMilliseconds);
            var newMarked = VsQuest.Services.QuestOnlinePlayers.GetByUid(attackerUid);
            if (newMarked != null)
            {
                string localizedName = StatusEffectHelper.ResolveDebuffKey(debuffNameKey, "pride-hunt", "Pride Hunt");
                StatusEffectHelper.RegisterBossAbility(sapi, newMarked.PlayerUID, "bosspridehunt", localizedName, hudIcon, hudColor, markDurationMs / 1000f);
                if (newMarked.Entity?.Stats != null)
                {
                    // Uses the same modifier key as PickMark, so ClearMark removes the slow
                    // whichever way the mark was given.
                    newMarked.Entity.Stats.Set("walkspeed", "brinevan:pridehunt", slowFactor, false);
                    newMarked.Entity.walkSpeed = newMarked.Entity.Stats.GetBlended("walkspeed");
                }
            }
            BossEffectPlayer.PlaySound(sapi, entity, transferSound, soundRange, 0.5f);
        }

        #region Pride Hunt Core
        /// <summary>
        /// Draws eight short arcs, each spanning 0.4 radians, on a circle of chargeRadius around
        /// the boss. The start angle advances by one radian per 1200 ms of world time, so repeated
        /// calls make the ring appear to rotate.
        /// </summary>
        private void SpawnPrideRing()
        {
            if (sapi == null) return;
            var c = entity.Pos.XYZ;
            int pts = 8;
            int color = QuestParticleUtils.GetThemedColor(entity);
            for (int i = 0; i < pts; i++)
            {
                double ang = (sapi.World.ElapsedMilliseconds / 1200.0 + 2 * Math.PI * i / pts);
                var a = c.AddCopy(Math.Cos(ang) * chargeRadius, 0.1, Math.Sin(ang) * chargeRadius);
                var b = c.AddCopy(Math.Cos(ang + 0.4) * chargeRadius, 0.1, Math.Sin(ang + 0.4) * chargeRadius);
                ArcanumLib.Particles.ParticleUtils.SpawnLine(sapi, a, b, color, 4, 0.2f);
            }
        }

        /// <summary>
        /// Picks a random point on a circle of chargeRadius around the target and draws a streak
        /// from there into the target. The hit counts if the target is within pounceRange of that
        /// point or of the boss. With the defaults, that point is 8 blocks out against a range of
        /// 3, so hits land only when the boss itself is close.
        /// </summary>
        private void PounceAtTarget(EntityPlayer target)
        {
            if (sapi == null || target == null) return;
            double angle = sapi.World.Rand.NextDouble() * 2 * Math.PI;
            var start = target.Pos.XYZ.AddCopy(Math.Cos(angle) * chargeRadius, 0.2, Math.Sin(angle) * chargeRadius);
            int color = QuestParticleUtils.GetThemedColor(entity);
            ArcanumLib.Particles.ParticleUtils.SpawnLine(sapi, start.Add(0, 1, 0), target.Pos.XYZ.Add(0, 1, 0), color, 12, 0.35f);
            BossEffectPlayer.PlaySound(sapi, entity, pounceSound, soundRange, 0.5f);

            double distStart = target.Pos.DistanceTo(start);
            double distEntity = target.Pos.DistanceTo(entity.Pos);
            if (distStart <= pounceRange || distEntity <= pounceRange)
            {
                float dmg = pounceDamage;
                target.ReceiveDamage(DamageHelper.Create(entity, EnumDamageType.SlashingAttack, true), dmg);
                // Knockback is horizontal, away from the boss, with a vertical lift; for example,
                // a pounceKnockback of 1.2 gives a horizontal push of 1.2 and an upward 0.36. It
                // is skipped when the two are under 0.1 apart, to avoid normalizing a near-zero
                // vector.
                var dir = target.Pos.XYZ - entity.Pos.XYZ;
                dir.Y = 0;
                double len = dir.Length();
                if (len > 0.1)
                {
                    dir = dir.Mul(1 / len);
                    var kb = new Vec3d(dir.X * pounceKnockback, 0.3f * pounceKnockback, dir.Z * pounceKnockback);
                    BossBehaviorUtils.ApplyPlayerKnockback(target, kb, 2.0);
                }
                TriggerScreenShake(screenShake, screenShakeRange);
                ArcanumLib.Particles.ParticleUtils.SpawnImpact(sapi, target, color, 8, 0.35f);
            }

            // The aura ring at the launch point is drawn whether or not the pounce hit.
            QuestParticleUtils.SpawnThemedAuraRing(sapi, entity, start, 1.5f, 10, 0.25f);
        }
        #endregion

        #region Pride Hunt Helpers
        /// <summary>
        /// Chooses uniformly at random among living players in the boss's dimension from a search
        /// of 40 around the boss, then applies the slow, registers the HUD debuff for
        /// markDurationMs converted to seconds, and plays the mark sound.
        /// </summary>
        private void PickMark(long now)
        {
            var candidates = BossBehaviorUtils.GetOnlinePlayersAround(sapi, entity.Pos.XYZ, 40f, 40f)
                .Where(p => p.Entity != null && p.Entity.Alive && p.Entity.Pos.Dimension == entity.Pos.Dimension)
                .ToArray();
            if (candidates.Length == 0) return;

            int pick = sapi.World.Rand.Next(candidates.Length);
            var chosen = candidates[pick];
            SetMark(chosen.PlayerUID, now);
            if (chosen.Entity?.Stats != null)
            {
                chosen.Entity.Stats.Set("walkspeed", "brinevan:pridehunt", slowFactor, false);
                chosen.Entity.walkSpeed = chosen.Entity.Stats.GetBlended("walkspeed");
            }
            string localizedName = StatusEffectHelper.ResolveDebuffKey(debuffNameKey, "pride-hunt", "Pride Hunt");
            StatusEffectHelper.RegisterBossAbility(sapi, chosen.PlayerUID, "bosspridehunt", localizedName, hudIcon, hudColor, markDurationMs / 1000f);
            BossEffectPlayer.PlaySound(sapi, entity, markSound, soundRange, 0.5f);

            // Places eight particle pillars at 45-degree steps on a circle of chargeRadius around
            // the chosen player.
            for (int i = 0; i < 8; i++)
            {
                double ang = 2 * Math.PI * i / 8;
                var p = chosen.Entity.Pos.XYZ.AddCopy(Math.Cos(ang) * chargeRadius, 0.1, Math.Sin(ang) * chargeRadius);
                ArcanumLib.Particles.ParticleUtils.SpawnPillar(sapi, p, 4f, 0.6f, QuestParticleUtils.GetThemedColor(entity), 6);
            }
        }

        /// <summary>
        /// Starts a mark: damage and tether timers go to 0 so both fire on the next tick, while the
        /// pounce timer is set to now so the first pounce waits a full interval.
        /// </summary>
        private void SetMark(string uid, long now)
        {
            markedUid = uid;
            markEndMs = now + (long)markDurationMs;
            lastDamageMs = 0;
            lastParticleMs = 0;
            lastPounceMs = now;
            pouncesDone = 0;
        }

        /// <summary>
        /// Removes the slow modifier and recomputes walkSpeed, then drops the HUD entry, but only
        /// when a mark exists and the server API is present. The mark fields are reset in every
        /// case.
        /// </summary>
        private void ClearMark()
        {
            if (!string.IsNullOrEmpty(markedUid) && sapi != null)
            {
                var p = VsQuest.Services.QuestOnlinePlayers.GetByUid(markedUid);
                if (p?.Entity?.Stats != null)
                {
                    p.Entity.Stats.Remove("walkspeed", "brinevan:pridehunt");
                    p.Entity.walkSpeed = p.Entity.Stats.GetBlended("walkspeed");
                }
                StatusEffectHelper.RemoveByAbility(sapi, markedUid, "bosspridehunt");
            }
            markedUid = null;
            markEndMs = 0;
            pouncesDone = 0;
        }

        /// <summary>
        /// For each online player within range, writes a shake strength, increments onHurtCounter
        /// and marks both watched attributes dirty so the new values are sent to clients.
        /// </summary>
        private void TriggerScreenShake(float shake, float range)
        {
            if (sapi == null) return;
            foreach (var pb in BossBehaviorUtils.GetOnlinePlayersAround(sapi, entity.Pos.XYZ, range, range))
            {
                if (pb == null) continue;
                pb.Entity?.WatchedAttributes?.SetFloat("bsscreenShkStrength", shake);
                pb.Entity?.WatchedAttributes?.SetInt("onHurtCounter", pb.Entity.WatchedAttributes.GetInt("onHurtCounter", 0) + 1);
                pb.Entity?.WatchedAttributes?.MarkPathDirty("bsscreenShkStrength");
                pb.Entity?.WatchedAttributes?.MarkPathDirty("onHurtCounter");
            }
        }
        #endregion
    }
}
