using HarmonyLib;
using Vintagestory.GameContent;

namespace VsQuest.Harmony.Blocks
{
    /// <summary>
    /// Sets PlacedPriorityInteract = true on BlockMultiblock instances when they are loaded.
    /// </summary>
    [HarmonyPatch(typeof(BlockMultiblock), "OnLoaded")]
    public static class MultiblockPlacedPriorityPatch
    {
        /// <summary>
        /// Runs after OnLoaded so the flag set here is not overwritten by the base load.
        /// </summary>
        public static void Postfix(BlockMultiblock __instance)
        {
            if (!HarmonyPatchSwitches.BlockMiscEnabled(HarmonyPatchSwitches.BlockMisc_MultiblockPlacedPriority)) return;
            if (__instance == null) return;
            // With this set, interaction on a placed multiblock part is handled before the held
            // item's own interaction.
            __instance.PlacedPriorityInteract = true;
        }
    }
}
