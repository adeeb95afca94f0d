/*
 * Overrides Entity.GetName with the mob display-name helper for entities in quest domains, and for
 * entities in two fixed domains that carry a quest boss, quest target or boss behaviour. If no
 * rule applies, the helper returns blank, or anything throws, the game's own name is returned.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace VsQuest.Harmony;

[HarmonyPatch(typeof(Entity), nameof(Entity.GetName))]
public static class EntityGetNamePatch
{
    public static bool Prefix(Entity __instance, ref string __result)
    {
        if (!HarmonyPatchSwitches.EntityMiscEnabled(
                HarmonyPatchSwitches.EntityMisc_EntityGetName)) return true;
        try
        {
            if (__instance == null) return true;
            var domain = __instance.Code?.Domain;
            // The domain test is the one shared with EntityPrefixAndCreatureNamePatch.
            bool isQuestDomain = EntityPrefixAndCreatureNamePatch.IsQuestDomain(domain);
            // Names from IsQuestDomain domains are always replaced. "vsquest" and
            // "brinevan" entities are replaced only when they carry a quest boss, quest
            // target or boss behaviour.
            bool isQuestToken = string.Equals(domain, "vsquest",        StringComparison.OrdinalIgnoreCase)
                              || string.Equals(domain, "brinevan", StringComparison.OrdinalIgnoreCase);
            if (!isQuestDomain && !isQuestToken) return true;
            if (__instance.GetBehavior<EntityBehaviorQuestBoss>() == null
                && __instance.GetBehavior<EntityBehaviorQuestTarget>() == null
                && __instance.GetBehavior<EntityBehaviorBoss>() == null
                && !isQuestDomain) return true;

            string displayName = MobLocalizationUtils.GetMobDisplayName(__instance);
            // A blank helper result keeps the original name instead of showing an empty one.
            if (string.IsNullOrWhiteSpace(displayName)) return true;

            __result = displayName;
            return false;
        }
        catch
        {
            // Any exception falls back to the original GetName.
            return true;
        }
    }
}
