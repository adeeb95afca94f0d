using HarmonyLib;
using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;

namespace VsQuest.Harmony.Items
{
    /// <summary>
    /// Makes equipped shields respect the brokenAtZero attribute from JSON.
    /// Vanilla ignores brokenAtZero on shields because ModSystemWearableStats
    /// always sets destroyOnZeroDurability=true when the "shield" attribute
    /// exists. We hook DamageItem to override that, clamp the damage amount,
    /// and set a "broken" flag on the itemstack.
    /// </summary>
    public class ShieldDurabilityPatches
    {
        /// <summary>
        /// Returns true if the item slot is a shield with brokenAtZero set.
        /// </summary>
        private static bool ShouldHandle(ItemSlot itemSlot)
        {
            if (itemSlot?.Itemstack == null) return false;
            // Any collectible with brokenAtZero qualifies, not only items with a "shield"
            // attribute.
            return itemSlot.Itemstack.Collectible?.Attributes?["brokenAtZero"].AsBool(false) ?? false;
        }

        [HarmonyPatch(typeof(CollectibleObject), nameof(CollectibleObject.DamageItem),
            new[] { typeof(IWorldAccessor), typeof(Entity), typeof(ItemSlot), typeof(int), typeof(bool) })]
        public class CollectibleObject_DamageItem_BrokenAtZero_Patch
        {
            // Because the prefix overrides destroyOnZeroDurability, the item stays in the slot at
            // zero durability instead of being removed.
            public static void Prefix(IWorldAccessor world, Entity byEntity, ItemSlot itemSlot, ref int amount, ref bool destroyOnZeroDurability)
            {
                if (!HarmonyPatchSwitches.ItemMiscEnabled(HarmonyPatchSwitches.ItemMisc_ShieldDurability)) return;
                if (!ShouldHandle(itemSlot)) return;
                destroyOnZeroDurability = false;
                int currentDurability = itemSlot.Itemstack.Collectible.GetRemainingDurability(itemSlot.Itemstack);
                // Clamping stops durability at exactly zero; e.g. durability 3 and amount 5
                // becomes 3, and a negative amount becomes 0.
                amount = Math.Max(0, Math.Min(amount, currentDurability));
            }

            public static void Postfix(IWorldAccessor world, Entity byEntity, ItemSlot itemSlot, int amount, bool destroyOnZeroDurability)
            {
                if (!HarmonyPatchSwitches.ItemMiscEnabled(HarmonyPatchSwitches.ItemMisc_ShieldDurability)) return;
                if (!ShouldHandle(itemSlot)) return;

                // Reads durability after the original has applied damage, so the flag is set on
                // the hit that reaches zero.
                if (itemSlot.Itemstack.Collectible.GetRemainingDurability(itemSlot.Itemstack) <= 0)
                {
                    // Mark it broken so other systems can check this state.
                    itemSlot.Itemstack.Attributes.SetBool("brinevan:broken", true);
                    // Syncs the new broken attribute to clients.
                    itemSlot.MarkDirty();
                }
            }
        }

        [HarmonyPatch(typeof(CollectibleObject), nameof(CollectibleObject.GetHeldItemInfo))]
        public class CollectibleObject_GetHeldItemInfo_BrokenAtZero_Patch
        {
            public static void Postfix(ItemSlot inSlot, StringBuilder dsc)
            {
                if (!HarmonyPatchSwitches.ItemMiscEnabled(HarmonyPatchSwitches.ItemMisc_ShieldDurability)) return;
                if (inSlot?.Itemstack == null) return;
                if (!ShouldHandle(inSlot)) return;
                // The tooltip needs both brokenAtZero on the collectible and the broken flag on
                // the stack.
                if (!ItemAttributeUtils.IsBroken(inSlot.Itemstack)) return;

                dsc.AppendLine();
                dsc.AppendLine("<font color=\"#EF4444\">" + Lang.Get("brinevan:item-broken-tooltip") + "</font>");
            }
        }
    }
}
