/*
 * Replaces a boss's shown name by trying names in order: a prefixandcreature key built from the
 * entity code, then an item-creature key, then the mob display-name helper. The first non-blank
 * result is returned and the original getter is skipped. If all three are blank, the switch is
 * off, or anything throws, the original getter runs.
 */
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace VsQuest.Harmony;

[HarmonyPatch(typeof(EntityBehaviorBoss), nameof(EntityBehaviorBoss.BossName), MethodType.Getter)]
public static class BossBarNamePatch
{
    public static bool Prefix(EntityBehaviorBoss __instance, ref string __result)
    {
        if (!HarmonyPatchSwitches.BossEnabled(HarmonyPatchSwitches.Boss_BossBarName)) return true;
        try
        {
            var entity = __instance?.entity;
            var domain = entity?.Code?.Domain;
            var path = entity?.Code?.Path;
            // Both parts are needed to build the keys; without them the game's own name is kept.
            if (string.IsNullOrWhiteSpace(domain) || string.IsNullOrWhiteSpace(path)) return true;

            // For an entity code game:wolf this builds game:prefixandcreature-wolf.
            string variantKey = domain + ":prefixandcreature-" + path;
            string translated = LocalizationUtils.GetSafeStrictDomains(variantKey);
            // A translation equal to its own key, ignoring case, counts as no translation found.
            if (!string.IsNullOrWhiteSpace(translated) && !string.Equals(translated, variantKey, System.StringComparison.OrdinalIgnoreCase))
            {
                __result = translated;
                return false;
            }

            // Prefer "{domain}:item-creature-{path}" when no prefixandcreature variant exists.
            string itemCreatureKey = domain + ":item-creature-" + path;
            translated = LocalizationUtils.GetSafeStrictDomains(itemCreatureKey);
            if (!string.IsNullOrWhiteSpace(translated) && !string.Equals(translated, itemCreatureKey, System.StringComparison.OrdinalIgnoreCase))
            {
                __result = translated;
                return false;
            }

            // A blank helper result falls through to the original getter.
            string fallback = MobLocalizationUtils.GetMobDisplayName(entity);
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                __result = fallback;
                return false;
            }
        }
        catch
        {
        }
        return true;
    }
}
