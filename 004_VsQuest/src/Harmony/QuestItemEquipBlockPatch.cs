/*
 * Keeps flagged quest items out of character equipment slots by prefixing both
 * ItemSlotCharacter.CanHold and CanTakeFrom, each under its own switch. Both use the same
 * item-attribute check. A blocked item makes the slot answer false and skips the original check;
 * all other items go to the game's normal logic.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace VsQuest.Harmony
{
    public class QuestItemEquipBlockPatch
    {
        /// <summary>
        /// An empty or null source slot is never blocked, so those cases still reach the original.
        /// </summary>
        private static bool IsBlockedQuestItem(ItemSlot? sourceSlot)
        {
            if (sourceSlot?.Itemstack == null) return false;
            return ItemAttributeUtils.IsActionItemBlockedEquip(sourceSlot.Itemstack);
        }

        [HarmonyPatch(typeof(Vintagestory.API.Common.ItemSlotCharacter), nameof(Vintagestory.API.Common.ItemSlotCharacter.CanHold))]
        public class ItemSlotCharacter_CanHold_Patch
        {
            public static bool Prefix(Vintagestory.API.Common.ItemSlotCharacter __instance,
                ItemSlot itemstackFromSourceSlot, ref bool __result)
            {
                if (!HarmonyPatchSwitches.QuestItemEquipBlockEnabled(
                        HarmonyPatchSwitches.QuestItemEquipBlock_ItemSlotCharacter_CanHold)) return true;
                if (IsBlockedQuestItem(itemstackFromSourceSlot))
                {
                    __result = false;
                    // Returning false skips the original, so its own checks cannot overturn the
                    // forced false.
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Vintagestory.API.Common.ItemSlotCharacter), nameof(Vintagestory.API.Common.ItemSlotCharacter.CanTakeFrom))]
        public class ItemSlotCharacter_CanTakeFrom_Patch
        {
            public static bool Prefix(Vintagestory.API.Common.ItemSlotCharacter __instance,
                ItemSlot sourceSlot, EnumMergePriority priority, ref bool __result)
            {
                if (!HarmonyPatchSwitches.QuestItemEquipBlockEnabled(
                        HarmonyPatchSwitches.QuestItemEquipBlock_ItemSlotCharacter_CanTakeFrom)) return true;
                // This check has a separate switch, so it can be turned off while CanHold stays
                // patched, and the reverse.
                if (IsBlockedQuestItem(sourceSlot))
                {
                    __result = false;
                    return false;
                }
                return true;
            }
        }
    }
}
