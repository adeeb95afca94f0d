/*
 * Static checks shared by the ability condition handlers: deciding whether an agent counts as an
 * NPC, looking for a required item by code or attribute key, and reading a health ratio. IsNpc
 * backs the IsNpc condition, ItemMatchesRequirement backs the HasItem condition and GetHealthRatio
 * backs the HealthBelow condition. None of them keeps any state between calls.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace VsQuest
{
    public static class AbilityConditionHelper
    {
        /// <summary>
        /// Detects entities that should be treated as NPCs by Ability Conditions.
        /// Matched via bot entity types, tamed state, EntityBehaviorQuestGiver, or entity codes containing "npc".
        /// </summary>
        public static bool IsNpc(EntityAgent agent)
        {
            if (agent is EntityPlayerBot) return true;
            if (agent is EntityAnimalBot) return true;
            if (AbilityDamage.IsTamed(agent)) return true;
            if (agent.GetBehavior<EntityBehaviorQuestGiver>() != null) return true;

            // The null-conditional only guards Code itself. Because the substring test ignores
            // case, paths such as "villager-npc" or "NPCGuard" both match.
            if (agent.Code?.Path != null && agent.Code.Path.Contains("npc", StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        /// <summary>
        /// When the context carries a stack, only that stack is tested and the player's inventories
        /// are never searched. Otherwise the "character" and "gear" inventories are scanned slot by
        /// slot, and the first match wins. Codes are compared as the exact string form of the
        /// collectible code, so letter case must match.
        /// </summary>
        public static bool ItemMatchesRequirement(AbilityContext ctx, string key, bool isAttribute)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;

            if (ctx?.Stack != null)
            {
                if (isAttribute)
                {
                    return ctx.Stack.Attributes?.HasAttribute(key) ?? false;
                }

                return ctx.Stack.Collectible?.Code?.ToString() == key;
            }

            // Without a stack or a player inventory manager there is nothing to search, so the
            // requirement fails.
            if (ctx?.Player?.InventoryManager == null) return false;

            foreach (var targetInvName in new[] { "character", "gear" })
            {
                var inv = ctx.Player.InventoryManager.GetOwnInventory(targetInvName);
                if (inv == null) continue;

                for (int i = 0; i < inv.Count; i++)
                {
                    var slot = inv[i];
                    if (slot?.Itemstack == null) continue;

                    if (isAttribute)
                    {
                        if (slot.Itemstack.Attributes?.HasAttribute(key) ?? false)
                            return true;
                    }
                    else
                    {
                        if (slot.Itemstack.Collectible?.Code?.ToString() == key)
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the entity's HP ratio if it exposes comparable health, otherwise null.
        /// Players only.
        /// </summary>
        public static float? GetHealthRatio(Entity entity)
        {
            if (entity is not EntityPlayer)
            {
                return null;
            }

            // The nested "health" tree is preferred. If the tree exists but maxhealth is zero or
            // missing, the result is null instead of a division by zero. Example: currenthealth 8
            // and maxhealth 20 give 0.4.
            var healthTree = entity.WatchedAttributes?.GetTreeAttribute("health");
            if (healthTree != null)
            {
                float maxHealth = healthTree.GetFloat("maxhealth", 0f);
                if (maxHealth > 0f)
                {
                    return healthTree.GetFloat("currenthealth", 0f) / maxHealth;
                }
                return null;
            }

            // This is the fallback for players without the tree. It reads the flat maxHealth and
            // health attributes with the same zero guard.
            float maxHealthAttr = entity.WatchedAttributes.GetFloat("maxHealth", 0f);
            if (maxHealthAttr <= 0f) return null;
            return entity.WatchedAttributes.GetFloat("health", 0f) / maxHealthAttr;
        }
    }
}
