using HarmonyLib;
using System;
using System.Collections.Generic;
using VsQuest;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;
using VsQuest;

namespace VsQuest.Harmony
{
    /// <summary>
    /// Harmony patch to apply localized display names to quest mobs.
    /// Intercepts GetPrefixAndCreatureName() to return the localized display name when applicable.
    /// </summary>
    [HarmonyPatch(typeof(Vintagestory.API.Common.Entities.Entity), nameof(Vintagestory.API.Common.Entities.Entity.GetPrefixAndCreatureName))]
    public static class EntityPrefixAndCreatureNamePatch
    {
        /// <summary>Runtime-learned quest-domain list.</summary>
        public static List<string> QuestDomains = new List<string>();

        /// <summary>
        /// Harmony prefix for quest mobs. Skips vanilla GetPrefixAndCreatureName for quest entities.
        /// </summary>
        public static bool Prefix(Vintagestory.API.Common.Entities.Entity __instance, ref string __result)
        {
            try
            {
                if (!HarmonyPatchSwitches.EntityPrefixAndCreatureNameEnabled(HarmonyPatchSwitches.EntityPrefixAndCreatureName_Entity_GetPrefixAndCreatureName)) return true;
                if (__instance == null) return true;

                // A null Code gives a null domain, which the checks below treat as non-quest.
                var domain = __instance.Code?.Domain;
                var isQuestDomain = IsQuestDomain(domain);
                var isVintagestoryDomain = string.Equals(domain, "vsquest", StringComparison.OrdinalIgnoreCase) ||
                                           string.Equals(domain, "brinevan", StringComparison.OrdinalIgnoreCase);
                // Entities outside quest domains and both named domains always keep the vanilla
                // name.
                if (!isQuestDomain && !isVintagestoryDomain)
                {
                    return true;
                }

                var bossBehavior = __instance.GetBehavior<EntityBehaviorQuestBoss>();
                var targetBehavior = __instance.GetBehavior<EntityBehaviorQuestTarget>();
                // Entities in the two named domains also need a quest boss, quest target or boss
                // behavior. Learned or nested quest domains need none.
                if (bossBehavior == null && targetBehavior == null && __instance.GetBehavior<EntityBehaviorBoss>() == null && !isQuestDomain)
                {
                    return true;
                }

                var displayName = MobLocalizationUtils.GetMobDisplayName(__instance);
                // A null or blank display name falls back to vanilla instead of showing an empty
                // name.
                if (string.IsNullOrWhiteSpace(displayName)) return true;

                __result = displayName;
                return false;
            }
            catch
            {
                return true; // on error, fall through to vanilla
            }
        }

        /// <summary>
        /// True if domain is a learned quest domain or a nested localization domain.
        /// </summary>
        public static bool IsQuestDomain(string domain)
        {
            // A null or blank domain never matches.
            if (string.IsNullOrWhiteSpace(domain)) return false;

            // The match is case-insensitive, so "VsQuest" equals "vsquest".
            foreach (var d in QuestDomains)
            {
                if (string.Equals(domain, d, StringComparison.OrdinalIgnoreCase)) return true;
            }

            foreach (var nestedDomain in LocalizationUtils.GetNestedLocalizationDomains())
            {
                if (string.Equals(domain, nestedDomain, StringComparison.OrdinalIgnoreCase)) return true;
            }

            return false;
        }

        /// <summary>
        /// Learn domains from the quest registry keys (the part before the colon).
        /// </summary>
        public static void LearnQuestDomains(QuestSystem questSystem)
        {
            if (questSystem?.QuestRegistry == null) return;

            // For example, key "vsquest:intro" yields domain "vsquest".
            foreach (var key in questSystem.QuestRegistry.Keys)
            {
                // A null key gives -1. Keys with no colon, or a colon at index 0, are skipped.
                var colonIndex = key?.IndexOf(':') ?? -1;
                if (colonIndex <= 0) continue;
                var domain = key.Substring(0, colonIndex);
                // The list only grows here. Case-insensitive duplicates are never added twice.
                if (!QuestDomains.Exists(x => string.Equals(x, domain, StringComparison.OrdinalIgnoreCase)))
                    QuestDomains.Add(domain);
            }
        }
    }
}
