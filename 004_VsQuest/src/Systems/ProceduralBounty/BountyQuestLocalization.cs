/*
 * Supplies runtime text for generated bounty quests by installing TryResolve as the
 * LocalizationUtils dynamic resolver, which answers keys ending in "-title", "-desc" or "-target"
 * from a static registry of contracts. Initialize must run first: it stores the API, empties the
 * registry and hooks the resolver. Contracts are then added with RegisterContract or
 * RegisterContracts, and a key whose quest id is not registered resolves to false. Target names
 * are built per contract kind, with localisation keys (a colon after the first character) tried
 * before readable fallbacks made from codes.
 */
using ArcanumLib.Helpers;
using System;
using System.Collections.Generic;
using Vintagestory.API.Config;
using Vintagestory.API.Common;
using VsQuest.Systems.Bounty;
using VsQuest.Systems.EncounterEngine;

namespace VsQuest.Systems.ProceduralBounty
{
    /// <summary>
    /// Resolves localisation keys for generated bounty quests. The quest/bounties.json file is a static
    /// fallback; actual contracts are generated, so the shared quest UI asks this class for dynamic text.
    /// </summary>
    public static class BountyQuestLocalization
    {
        /// <summary>
        /// Shared by every caller. Registering the same quest id again replaces the earlier
        /// contract, and entries are removed only by Initialize.
        /// </summary>
        private static readonly Dictionary<string, BountyContract> contractsByQuestId = new(StringComparer.OrdinalIgnoreCase);
        private static ICoreAPI api;

        public static void Initialize(ICoreAPI coreApi)
        {
            api = coreApi;
            // Every contract registered before this call is dropped, so contracts must be
            // registered again after each Initialize.
            contractsByQuestId.Clear();
            LocalizationUtils.DynamicResolver = TryResolve;
        }

        public static void RegisterContract(BountyContract contract)
        {
            if (contract == null) return;
            string questId = contract.GetRuntimeQuestId();
            contractsByQuestId[questId] = contract;
        }

        public static void RegisterContracts(IEnumerable<BountyContract> contracts)
        {
            if (contracts == null) return;
            foreach (BountyContract contract in contracts) RegisterContract(contract);
        }

        public static bool TryResolve(string key, string languageCode, out string value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(key)) return false;
            // Keys without the "bounty-" prefix are left to other resolvers; only the three
            // suffixes below are recognised.
            if (!key.StartsWith("bounty-", StringComparison.OrdinalIgnoreCase)) return false;

            string suffix = null;
            if (key.EndsWith("-title", StringComparison.OrdinalIgnoreCase)) suffix = "-title";
            else if (key.EndsWith("-desc", StringComparison.OrdinalIgnoreCase)) suffix = "-desc";
            else if (key.EndsWith("-target", StringComparison.OrdinalIgnoreCase)) suffix = "-target";
            if (suffix == null) return false;

            // Example: "bounty-abc-title" strips "-title" to "bounty-abc", so a match needs the
            // runtime quest id to keep its "bounty-" prefix.
            string questId = key.Substring(0, key.Length - suffix.Length);
            if (!contractsByQuestId.TryGetValue(questId, out BountyContract contract) || contract == null) return false;

            value = suffix switch
            {
                "-title" => GetTitle(contract, languageCode),
                "-desc" => GetDescription(contract, languageCode),
                "-target" => GetTargetName(contract, languageCode),
                _ => null
            };
            // A blank generated text is reported as unresolved, not as an empty success.
            return !string.IsNullOrWhiteSpace(value);
        }

        private static string GetTitle(BountyContract contract, string languageCode)
        {
            if (!string.IsNullOrWhiteSpace(contract.CustomTitle)) return contract.CustomTitle.Trim();
            string kind = LocalizationUtils.GetL(languageCode, "brinevan:bounty-kind-" + contract.Kind);
            // A lookup that comes back blank or equal to its own key counts as untranslated, and
            // the raw kind code is made readable instead.
            if (string.IsNullOrWhiteSpace(kind) || kind.Equals("brinevan:bounty-kind-" + contract.Kind, StringComparison.OrdinalIgnoreCase))
                kind = ArcanumLib.Text.Pretty.Readable(contract.Kind);

            // Player bounties use the stored player name directly and skip target resolution.
            if (contract.Kind == "kill_player" && !string.IsNullOrWhiteSpace(contract.TargetPlayerName))
                return (kind + " " + contract.TargetPlayerName).Trim();

            string target = GetTargetName(contract, languageCode);
            return (kind + " " + target).Trim();
        }

        private static string GetDescription(BountyContract contract, string languageCode)
        {
            if (!string.IsNullOrWhiteSpace(contract.CustomDescription)) return contract.CustomDescription.Trim();
            return BountyDescriptionGenerator.Generate(contract, languageCode);
        }

        internal static string GetTargetName(BountyContract contract, string languageCode)
        {
            // Falls back from player name to player uid, then to an empty string.
            if (contract.Kind == "kill_player") return contract.TargetPlayerName ?? contract.TargetPlayerUid ?? "";
            // Encounter (clear-the-area) targets have their own naming path — must run before the
            // entity/block path below, which would otherwise fall through to "TargetCode" humanisation.
            if (contract.Kind == "complete_encounter")
            {
                EncounterRunnerSystem encSys = api?.ModLoader?.GetModSystem<EncounterRunnerSystem>(true);
                EncounterDefinition def = encSys?.GetDefinition(contract.TargetCode);
                string name = null;
                // The definition's name key wins, then a stored TargetName that looks like a key.
                // A result that is still blank or still holds a colon after localising is replaced
                // by the last segment of TargetCode.
                if (def != null && !string.IsNullOrWhiteSpace(def.nameKey)) name = Localize(def.nameKey, languageCode);
                else if (!string.IsNullOrWhiteSpace(contract.TargetName) && contract.TargetName.IndexOf(':') > 0) name = Localize(contract.TargetName, languageCode);
                if (string.IsNullOrWhiteSpace(name) || name.IndexOf(':') >= 0) name = ArcanumLib.Text.Pretty.LastSegment(contract.TargetCode);

                // The contract's TargetDifficulty is the tier key; its localized label lives on the
                // matching definition difficulty node or the definition's tier name keys.
                string tierKey = null;
                if (def != null && !string.IsNullOrWhiteSpace(contract.TargetDifficulty))
                {
                    if (def.difficulties?.TryGetValue(contract.TargetDifficulty, out EncounterDifficulty diff) == true && diff != null) tierKey = diff.nameKey;
                    else if (def.tierNameKeys != null) def.tierNameKeys.TryGetValue(contract.TargetDifficulty, out tierKey);
                }
                if (string.IsNullOrWhiteSpace(tierKey) && !string.IsNullOrWhiteSpace(contract.TargetDifficultyName) && contract.TargetDifficultyName.IndexOf(':') > 0)
                    tierKey = contract.TargetDifficultyName; // stored display key fallback
                // Example: name "Crypt" with tier label "Hard" gives "Crypt — Hard". A tier label
                // equal to the name is dropped, and the bare name is returned.
                string diffName = !string.IsNullOrWhiteSpace(tierKey) ? Localize(tierKey, languageCode) : ArcanumLib.Text.Pretty.LastSegment(contract.TargetDifficulty);
                if (!string.IsNullOrWhiteSpace(diffName) && !string.Equals(diffName, name, StringComparison.OrdinalIgnoreCase))
                    return name + " — " + diffName;
                return name;
            }
            if (!string.IsNullOrWhiteSpace(contract.TargetName))
            {
                // Only key-shaped names are localised. A lookup that returns the key unchanged
                // keeps the raw TargetName.
                if (contract.TargetName.IndexOf(':') > 0)
                {
                    string localized = LocalizationUtils.GetL(languageCode, contract.TargetName);
                    if (!string.Equals(localized, contract.TargetName, StringComparison.OrdinalIgnoreCase)) return localized;
                }
                return contract.TargetName;
            }

            if (api != null && !string.IsNullOrWhiteSpace(contract.TargetCode))
            {
                if (contract.Kind == "kill_entity")
                {
                    // For kill_entity the mob name is tried first, and a result equal to the code
                    // means no translation exists.
                    string mob = MobLocalizationUtils.GetMobDisplayName(contract.TargetCode, languageCode);
                    if (!string.IsNullOrWhiteSpace(mob) && !mob.Equals(contract.TargetCode, StringComparison.OrdinalIgnoreCase)) return mob;
                }

                string resolved = CollectibleNameResolver.GetDisplayName(api, contract.TargetCode, code => MobLocalizationUtils.GetMobDisplayName(code, languageCode));
                if (!string.IsNullOrWhiteSpace(resolved)) return resolved;
            }
            // Last resort chain that never returns null, because every field missing yields "".
            return ArcanumLib.Text.Pretty.TargetCode(contract.TargetCode) ?? ArcanumLib.Text.Pretty.Readable(contract.TargetTag) ?? contract.TargetCode ?? "";
        }

        private static string Localize(string key, string languageCode)
        {
            // Strings that are not key-shaped are returned unchanged.
            if (string.IsNullOrWhiteSpace(key) || key.IndexOf(':') <= 0) return key;
            string lang = languageCode ?? Lang.CurrentLocale ?? "en";
            // The nested language files for the chosen language are loaded before the nested
            // lookup, and the game's Lang table is tried after it.
            if (api != null) LocalizationUtils.LoadNestedLanguageFiles(api, lang);
            string nested = LocalizationUtils.GetFromNested(key, lang);
            if (!string.IsNullOrWhiteSpace(nested)) return nested;
            nested = Lang.GetIfExists(key);
            if (!string.IsNullOrWhiteSpace(nested) && !string.Equals(nested, key, StringComparison.OrdinalIgnoreCase)) return nested;
            // Returning the key itself, not null, lets callers detect failure by the remaining
            // colon, as GetTargetName does.
            return key;
        }
    }
}
