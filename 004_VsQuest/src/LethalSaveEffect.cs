/*
 * Turns a hit passed to InterceptLethal into a save while the ability is off cooldown. It sets
 * health to 8% of maximum (at least 2), zeroes the damage, starts a cooldown and runs a 12-radius,
 * power-6 knockback through KnockbackEffect with the same context. Apply does nothing; a true
 * result from InterceptLethal means the hit was absorbed. The cooldown shortens with the quality
 * of a worn ward item.
 */
using System;
using ArcanumLib.Core;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Lethal-save ability effect: intercepts a lethal hit on a protected player and converts it
    /// into a heal-to-X% + radial knockback, with a quality-scaled cooldown.
    /// </summary>
    public class LethalSaveEffect : IAbilityEffect, IAbilityPreDamageEffect
    {
        private const float BaseCooldownSeconds = 480f;
        private const float HealPercent = 0.08f;
        private const string ItemPrefix = "trial-guardian-ward";

        public string Type => "LethalSave";

        public void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
        }

        public bool InterceptLethal(AbilityContext ctx, AbilityState state, EntityBehaviorHealth health, ref float damage)
        {
            var player = ctx?.Source as EntityPlayer;
            if (player == null || ctx.Sapi == null || state == null) return false;
            // Only the health behavior that belongs to the source player itself is protected.
            if (health == null || health.entity != player) return false;

            if (state.IsOnCooldown) return false;

            float cooldownSeconds = BaseCooldownSeconds * QualityMult(player);

            try
            {
                // For example, max health 15 gives 1.2, which is raised to 2; max health 50 gives
                // 4.
                health.Health = Math.Max(2f, health.MaxHealth * HealPercent);
                damage = 0f;
                // The cooldown is given in milliseconds. The base 480 s becomes 408 s, 336 s or
                // 264 s for the three known qualities.
                state.SetCooldown((long)(cooldownSeconds * 1000f));

                var kb = new AbilityEffect { Type = "Knockback" };
                kb.Args["radius"] = 12f;
                kb.Args["knockbackPower"] = 6f;
                // Knockback args not set here, such as knockbackY and sound, take
                // KnockbackEffect's defaults.
                new KnockbackEffect().Apply(ctx, state, kb);

                return true;
            }
            catch (Exception ex)
            {
                QuestLog.Error("quests/quest-events", "[LethalSaveEffect] Proc failed: {0}", ex);
                return false;
            }
        }

        /// <summary>
        /// Quality multiplier on cooldown; 1.0 if no ward item with a known quality is worn.
        /// </summary>
        private static float QualityMult(EntityPlayer player)
        {
            var inv = player.Player?.InventoryManager?.GetOwnInventory("character");
            if (inv == null) return 1f;
            // The first character slot whose item path starts with the prefix decides the
            // multiplier, even if its quality is unknown.
            foreach (var slot in inv)
            {
                var stack = slot?.Itemstack;
                if (stack?.Collectible?.Code?.Path is not { } path) continue;
                if (!path.StartsWith(ItemPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                string quality = stack.Attributes?.GetString("brinevan:qualityId") ?? "";
                return quality switch
                {
                    "trial-shimmer" => 0.85f,
                    "trial-radiant" => 0.70f,
                    "trial-abyssal" => 0.55f,
                    _ => 1f
                };
            }
            return 1f;
        }
    }
}
