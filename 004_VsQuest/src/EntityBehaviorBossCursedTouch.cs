/*
 * Applies a stacking curse to living players standing within a set distance of the boss, at a
 * fixed interval. On each interval the boss raises every nearby player's stack count up to a cap,
 * stored in the player's watched attributes. It then sets damage and walk-speed penalties that
 * scale with the stacks, deals damage over time, and registers a HUD status entry. Each hit also
 * schedules a deferred check that clears all of these once the stored expiry time has passed. On
 * the boss's death, players still in range are cleared at once.
 */
using System.Linq;
using ArcanumLib.Data;
using ArcanumLib.Particles;
using ArcanumLib.Common;
using VsQuest;
using VsQuest.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class EntityBehaviorBossCursedTouch : EntityBehavior
    {
        private float touchRange;
        /// <summary>
        /// Minimum gap between curse pulses, in milliseconds.
        /// </summary>
        private float tickIntervalMs;
        private float dotDamage;
        private float damageBoostOnVictim;
        private float slowFactor;
        /// <summary>
        /// Cap on stacks per player. At the cap, further pulses still deal damage but no longer
        /// move the expiry time forward.
        /// </summary>
        private int maxStacks;
        private float stackDurationSec;
        private string dotType;
        private long lastTickMs;
        private long lastParticleMs;
        private ICoreServerAPI sapi;
        /// <summary>
        /// An empty key makes ResolveDebuffKey choose the debuff label from its fallback arguments.
        /// </summary>
        private string debuffNameKey = "";
        private string hudIcon = "☠";
        private string hudColor = "#4C1D95";

        public EntityBehaviorBossCursedTouch(Entity entity) : base(entity) { }

        public override string PropertyName() => "bosscursedtouch";

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            touchRange = attributes?["touchRange"].AsFloat(2.5f) ?? 2.5f;
            tickIntervalMs = attributes?["tickIntervalMs"].AsFloat(1500f) ?? 1500f;
            dotDamage = BossDamageTuning.Float(attributes?["dotDamageLevel"], attributes?["dotDamage"], 4f);
            damageBoostOnVictim = attributes?["damageBoostOnVictim"].AsFloat(0.2f) ?? 0.2f;
            slowFactor = attributes?["slowFactor"].AsFloat(0.15f) ?? 0.15f;
            maxStacks = attributes?["maxStacks"].AsInt(2) ?? 2;
            stackDurationSec = attributes?["stackDurationSec"].AsFloat(8f) ?? 8f;
            dotType = attributes?["dotType"].AsString("PiercingAttack") ?? "PiercingAttack";
            debuffNameKey = attributes?["debuffNameKey"].AsString("") ?? "";
            hudIcon = attributes?["hudIcon"].AsString("☠") ?? "☠";
            hudColor = attributes?["hudColor"].AsString("#4C1D95") ?? "#4C1D95";
            sapi = entity.Api as ICoreServerAPI;
        }

        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            if (sapi == null || !entity.Alive) return;
            long now = sapi.World.ElapsedMilliseconds;
            // Work runs only once per tickIntervalMs, which paces the stacks, the damage and the
            // particles together.
            if (now - lastTickMs < (long)tickIntervalMs) return;
            lastTickMs = now;

            var players = BossBehaviorUtils.GetOnlinePlayersAround(sapi, entity.Pos.XYZ, touchRange, touchRange)
                .Where(p => p.Entity != null && p.Entity.Alive && p.Entity.Pos.Dimension == entity.Pos.Dimension).ToArray();
            if (players.Length == 0) return;

            foreach (var sp in players)
            {
                var plr = sp.Entity;
                if (plr.Pos.DistanceTo(entity.Pos) > touchRange) continue;

                int stacks = plr.WatchedAttributes.GetInt("brinevan:cursedtouch:stacks", 0);
                // Stacks and the expiry time grow together. A player at maxStacks keeps the older
                // expiry, so the curse lapses stackDurationSec after the last increment.
                if (stacks < maxStacks)
                {
                    stacks++;
                    plr.SetAndMarkDirty("brinevan:cursedtouch:stacks", stacks);
                    plr.SetAndMarkDirty("brinevan:cursedtouch:until", now + (long)(stackDurationSec * 1000f));
                }

                // Each stack lowers outgoing weapon damage by damageBoostOnVictim, down to a floor
                // of 0.1. With the defaults, 2 stacks give 1 − 0.4 = 0.6, stored as a −0.4
                // modifier.
                float damageMult = GameMath.Clamp(1f - damageBoostOnVictim * stacks, 0.1f, 1f);
                plr.Stats.Set("meleeWeaponsDamage", "bosscursedtouch", damageMult - 1f, false);
                plr.Stats.Set("rangedWeaponsDamage", "bosscursedtouch", damageMult - 1f, false);
                // The slow is 0.15 per stack, capped at 1, so 2 stacks give −0.3. walkSpeed is
                // then re-read so the blended value takes effect.
                plr.Stats.Set("walkspeed", "bosscursedtouch", -GameMath.Clamp(slowFactor * stacks, 0f, 1f), false);
                plr.walkSpeed = plr.Stats.GetBlended("walkspeed");

                float dmgMult = entity.GetTierAttributeFloat("abilityDamageMult", 1f);
                // Damage is dotDamage × stacks × the tier multiplier, for example 4 × 2 × 1 = 8
                // per pulse.
                plr.ReceiveDamage(DamageHelper.Create(entity, EnumDamageType.PiercingAttack, true), dotDamage * stacks * dmgMult);

                StatusEffectHelper.Register(sapi, sp.PlayerUID, "bosscursedtouch",
                    StatusEffectHelper.ResolveDebuffKey(debuffNameKey, "cursed-touch", "Cursed Touch"), hudIcon, hudColor, stackDurationSec);

                // The callback runs 50 ms after the stack duration and clears the effects only if
                // the stored expiry has passed. If a later pulse has moved the expiry forward,
                // this callback does nothing.
                QuestDeferred.Schedule("boss-cursedtouch-" + sp.PlayerUID, () =>
                {
                    if (plr?.WatchedAttributes == null) return;
                    var untilMs = plr.WatchedAttributes.GetLongSafe("brinevan:cursedtouch:until", 0L);
                    if (sapi.World.ElapsedMilliseconds >= untilMs)
                    {
                        plr.SetAndMarkDirty("brinevan:cursedtouch:stacks", 0);
                        plr.Stats.Remove("meleeWeaponsDamage", "bosscursedtouch");
                        plr.Stats.Remove("rangedWeaponsDamage", "bosscursedtouch");
                        plr.Stats.Remove("walkspeed", "bosscursedtouch");
                        plr.walkSpeed = plr.Stats.GetBlended("walkspeed");
                        StatusEffectHelper.RemoveByAbility(sapi, sp.PlayerUID, "bosscursedtouch");
                    }
                }, (int)(stackDurationSec * 1000f) + 50);
            }

            // Aura particles fire at most every 500 ms, and only on pulses that found at least one
            // player.
            if (now - lastParticleMs >= 500L)
            {
                lastParticleMs = now;
                ParticleUtils.SpawnEntityAura(sapi, entity, QuestParticleUtils.GetThemedColor(entity), 6, 0.4f, 0.45f);
            }
        }

        public override void OnEntityDeath(DamageSource source)
        {
            base.OnEntityDeath(source);
            ClearCursedTouch();
        }

        /// <summary>
        /// Only players within touchRange at the moment of death are cleared. Players elsewhere
        /// keep their effects until their scheduled check runs.
        /// </summary>
        private void ClearCursedTouch()
        {
            if (sapi == null || entity == null) return;
            var players = BossBehaviorUtils.GetOnlinePlayersAround(sapi, entity.Pos.XYZ, touchRange, touchRange)
                .Where(p => p.Entity != null).ToArray();
            foreach (var sp in players)
            {
                var plr = sp.Entity;
                if (plr.Pos.DistanceTo(entity.Pos) > touchRange) continue;
                plr.SetAndMarkDirty("brinevan:cursedtouch:stacks", 0);
                plr.Stats?.Remove("meleeWeaponsDamage", "bosscursedtouch");
                plr.Stats?.Remove("rangedWeaponsDamage", "bosscursedtouch");
                plr.Stats?.Remove("walkspeed", "bosscursedtouch");
                if (plr.Stats != null) plr.walkSpeed = plr.Stats.GetBlended("walkspeed");
                StatusEffectHelper.RemoveByAbility(sapi, sp.PlayerUID, "bosscursedtouch");
            }
        }
    }
}
