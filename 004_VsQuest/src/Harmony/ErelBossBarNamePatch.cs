/*
 * Localizes the name returned by the Erel boss behaviour's BossName getter, treating that name as
 * a translation key after the original runs.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace VsQuest.Harmony;

[HarmonyPatch(typeof(EntityBehaviorErelBoss), nameof(EntityBehaviorErelBoss.BossName), MethodType.Getter)]
public static class ErelBossBarNamePatch
{
    public static void Postfix(ref string? __result)
    {
        if (!HarmonyPatchSwitches.BossEnabled(HarmonyPatchSwitches.Boss_BossBarName)) return;
        try
        {
            if (string.IsNullOrWhiteSpace(__result)) return;
            string translated = LocalizationUtils.GetSafeStrictDomains(__result);
            // The name is kept unchanged when the lookup is blank or equals the key ignoring case,
            // which means no translation exists.
            if (!string.IsNullOrWhiteSpace(translated) && !string.Equals(translated, __result, StringComparison.OrdinalIgnoreCase))
            {
                __result = translated;
            }
        }
        catch (Exception ex)
        {
            // Errors are logged, and the untranslated name stays.
            VsQuest.QuestLog.Swallow(ex, "bosses/boss-combat", "[ErelBossBarNamePatch]");
        }
    }
}
