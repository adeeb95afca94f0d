/*
 * Hooks EntityAgent.GetInfoText from both sides: the prefix may replace the text with an empty
 * string and skip the original method, and the postfix then passes whatever result exists through
 * ResolveInfoTextLangKey. The same switch gates both.
 */
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VsQuest.Harmony
{
    /// <summary>
    /// Patch to hide the info text of an EntityAgent when it should be hidden.
    /// </summary>
    [HarmonyPatch(typeof(EntityAgent), nameof(EntityAgent.GetInfoText))]
    public static class EntityAgentInfoTextPatch
    {
        public static bool Prefix(EntityAgent __instance, ref string __result)
        {
            // Any exception returns true, so the original GetInfoText still runs.
            try
            {
                if (!HarmonyPatchSwitches.EntityInfoTextEnabled(HarmonyPatchSwitches.EntityInfoText_EntityAgent_GetInfoText)) return true;
                if (__instance == null) return true;
                if (EntityInfoTextPatch.ShouldHideInfo(__instance))
                {
                    __result = string.Empty;
                    return false;
                }
                return true;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Harmony runs this even when Prefix skipped the original, so it can receive the empty
        /// string that Prefix set.
        /// </summary>
        public static void Postfix(EntityAgent __instance, ref string __result)
        {
            try
            {
                if (!HarmonyPatchSwitches.EntityInfoTextEnabled(HarmonyPatchSwitches.EntityInfoText_EntityAgent_GetInfoText)) return;
                __result = EntityInfoTextPatch.ResolveInfoTextLangKey(__instance, __result);
            }
            catch (System.Exception ex)
            {
                QuestLog.Swallow(ex, "bosses/boss-combat", "[EntityAgentInfoTextPatch]", null);
            }
        }
    }
}
