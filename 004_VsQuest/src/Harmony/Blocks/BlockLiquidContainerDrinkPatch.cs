/*
 * Wraps the liquid container's tryEatStop so the prefix snapshots the container's content before
 * drinking and the postfix, after vanilla has run, hands that snapshot to
 * DrinkItemPatch.TryFireDrinkEvent with the seconds used, the slot and the drinking entity.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using VsQuest.Harmony.Items;

namespace VsQuest.Harmony.Blocks
{
    [HarmonyPatch(typeof(BlockLiquidContainerBase), "tryEatStop")]
    public class BlockLiquidContainerDrinkPatch
    {
        public static void Prefix(BlockLiquidContainerBase __instance, ItemSlot slot, ref ItemStack __state)
        {
            if (!HarmonyPatchSwitches.BlockMiscEnabled(HarmonyPatchSwitches.BlockMisc_BlockLiquidContainerDrink)) return;
            // Clone keeps the pre-drink content apart from whatever tryEatStop does to the stack;
            // Harmony passes __state from Prefix to Postfix, and it is null for an empty slot or a
            // container without content.
            __state = __instance?.GetContent(slot?.Itemstack)?.Clone();
        }

        public static void Postfix(BlockLiquidContainerBase __instance, float secondsUsed, ItemSlot slot, EntityAgent byEntity, ItemStack __state)
        {
            if (!HarmonyPatchSwitches.BlockMiscEnabled(HarmonyPatchSwitches.BlockMisc_BlockLiquidContainerDrink)) return;
            // The amount drunk can only be judged after vanilla ran, hence the postfix.
            DrinkItemPatch.TryFireDrinkEvent(__instance, secondsUsed, slot, byEntity, __state);
        }
    }
}
