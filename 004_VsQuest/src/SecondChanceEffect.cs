using System;
using VsQuest.Harmony.Players;
using ArcanumLib.Sounds;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Second Chance proc used as a <em>custom ability</em>.
    /// When lethal damage is intercepted and the equipped charm holds at least one charge, the player is restored to 5% of max
    /// health (at least 2), receives a short heal over time, one charge is spent and a <c>secondchanceregen</c> status is shown.
    /// </summary>
    public class SecondChanceEffect : IAbilityEffect, IAbilityPreDamageEffect
    {
        public string Type => "SecondChance";

        public void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            // No cast-time behavior; the effect works through InterceptLethal().
        }

        public bool InterceptLethal(AbilityContext ctx, AbilityState state, EntityBehaviorHealth health, ref float damage)
        {
            // Returning false leaves the lethal damage untouched, so the player dies normally.
            if (ctx?.Source is not EntityPlayer player || ctx.Sapi == null) return false;
            // Only lethal damage to the charm wearer is intercepted, never damage to other
            // entities.
            if (health == null || health.entity != player) return false;
            if (!SecondChanceHelper.TryGetSecondChanceSlot(player, out var slot)) return false;
            float chargesStored = SecondChanceHelper.GetSecondChanceCharges(slot.Itemstack);
            if (chargesStored < 1f) return false;

            // For example, 20 max health gives max(2, 1) = 2, and 100 max health gives 5.
            float targetHealth = Math.Max(2f, health.MaxHealth * 0.05f);
            try
            {
                health.Health = targetHealth;
                // This heals 8 over 4 seconds in 4 ticks on top of the restored health.
                health.ApplyDoTEffect(
                    EnumDamageSource.Unknown,
                    EnumDamageType.Heal,
                    0,
                    8f,
                    TimeSpan.FromSeconds(4),
                    4,
                    EnumDamageOverTimeEffectType.Unknown);
                // Zeroing the ref damage cancels the hit that would have killed the player.
                damage = 0f;

                // A charge is spent only after the heal is applied; if anything above throws, no
                // charge is spent.
                SecondChanceHelper.SetSecondChanceCharges(slot.Itemstack, chargesStored - 1f, player);
                slot.MarkDirty();

                var server = player.Player as IServerPlayer;
                StatusEffectHelper.Register(
                    ctx.Sapi,
                    server?.PlayerUID,
                    "secondchanceregen",
                    null,
                    null,
                    "#22C55E",
                    4f,
                    0,
                    true,
                    null);
                SecondChanceHelper.TryPlaySecondChanceSound(player);
                return true;
            }
            catch (Exception ex)
            {
                QuestLog.Error("quests/quest-events", "[SecondChanceEffect] Proc failed: {0}", new object[] { ex });
                return false;
            }
        }
    }
}
