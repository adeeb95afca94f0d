/*
 * Builds a one-line flavor text for a bounty contract by joining an intro, a body and an outro,
 * each picked from a table of lang keys. The body table is keyed by contract kind and the intro
 * table by rarity, and a single Random seeded from the contract id draws intro, body and outro in
 * that order. When a language code is given, texts and the target name are resolved for that
 * language; otherwise GetSafe and the local GetTargetDisplay are used. A null contract or an
 * unknown or blank kind yields an empty string.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Config;
using VsQuest.Quests.Defs;

namespace VsQuest.Systems.ProceduralBounty
{
    /// <summary>
    /// Generates short flavor descriptions for procedural bounty contracts so
    /// the board doesn't feel like a flat database of kill orders.
    ///
    /// Each slice has lang keys:
    /// brinevan:bounty-desc-intro-{rarity}-N
    /// brinevan:bounty-desc-body-{kind}-N
    /// brinevan:bounty-desc-outro-N
    ///
    /// The selection is seeded from BountyContract.Id, so a given contract
    /// reads the same flavor across board redraws.
    /// </summary>
    public static class BountyDescriptionGenerator
    {
        /// <summary>
        /// Eight outro keys shared by every rarity and kind; the outro is drawn last from the
        /// seeded Random.
        /// </summary>
        private static readonly string[] Outros =
        {
            "brinevan:bounty-desc-outro-0",
            "brinevan:bounty-desc-outro-1",
            "brinevan:bounty-desc-outro-2",
            "brinevan:bounty-desc-outro-3",
            "brinevan:bounty-desc-outro-4",
            "brinevan:bounty-desc-outro-5",
            "brinevan:bounty-desc-outro-6",
            "brinevan:bounty-desc-outro-7"
        };

        /// <summary>
        /// Intro keys by rarity, matched case-insensitively. Generate falls back to the "common"
        /// entry through the indexer, so removing that entry would make the fallback throw
        /// KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, string[]> Intros =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["common"] = new[]
            {
                "brinevan:bounty-desc-intro-common-0",
                "brinevan:bounty-desc-intro-common-1",
                "brinevan:bounty-desc-intro-common-2",
                "brinevan:bounty-desc-intro-common-3",
                "brinevan:bounty-desc-intro-common-4",
                "brinevan:bounty-desc-intro-common-5"
            },
            ["rare"] = new[]
            {
                "brinevan:bounty-desc-intro-rare-0",
                "brinevan:bounty-desc-intro-rare-1",
                "brinevan:bounty-desc-intro-rare-2",
                "brinevan:bounty-desc-intro-rare-3",
                "brinevan:bounty-desc-intro-rare-4",
                "brinevan:bounty-desc-intro-rare-5"
            },
            ["epic"] = new[]
            {
                "brinevan:bounty-desc-intro-epic-0",
                "brinevan:bounty-desc-intro-epic-1",
                "brinevan:bounty-desc-intro-epic-2",
                "brinevan:bounty-desc-intro-epic-3",
                "brinevan:bounty-desc-intro-epic-4",
                "brinevan:bounty-desc-intro-epic-5"
            },
            ["legendary"] = new[]
            {
                "brinevan:bounty-desc-intro-legendary-0",
                "brinevan:bounty-desc-intro-legendary-1",
                "brinevan:bounty-desc-intro-legendary-2",
                "brinevan:bounty-desc-intro-legendary-3",
                "brinevan:bounty-desc-intro-legendary-4",
                "brinevan:bounty-desc-intro-legendary-5"
            }
        };

        /// <summary>
        /// Body keys by contract kind. A kind missing here makes Generate return an empty string,
        /// so this table decides which kinds get flavor text. Each body key is formatted with the
        /// target name and demand as its two arguments.
        /// </summary>
        private static readonly Dictionary<string, string[]> Bodies =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["kill_entity"] = new[]
            {
                "brinevan:bounty-desc-body-kill_entity-0",
                "brinevan:bounty-desc-body-kill_entity-1",
                "brinevan:bounty-desc-body-kill_entity-2",
                "brinevan:bounty-desc-body-kill_entity-3",
                "brinevan:bounty-desc-body-kill_entity-4",
                "brinevan:bounty-desc-body-kill_entity-5"
            },
            ["gather_item"] = new[]
            {
                "brinevan:bounty-desc-body-gather_item-0",
                "brinevan:bounty-desc-body-gather_item-1",
                "brinevan:bounty-desc-body-gather_item-2",
                "brinevan:bounty-desc-body-gather_item-3",
                "brinevan:bounty-desc-body-gather_item-4",
                "brinevan:bounty-desc-body-gather_item-5"
            },
            ["break_block"] = new[]
            {
                "brinevan:bounty-desc-body-break_block-0",
                "brinevan:bounty-desc-body-break_block-1",
                "brinevan:bounty-desc-body-break_block-2",
                "brinevan:bounty-desc-body-break_block-3",
                "brinevan:bounty-desc-body-break_block-4",
                "brinevan:bounty-desc-body-break_block-5"
            },
            ["complete_encounter"] = new[]
            {
                "brinevan:bounty-desc-body-complete_encounter-0",
                "brinevan:bounty-desc-body-complete_encounter-1",
                "brinevan:bounty-desc-body-complete_encounter-2",
                "brinevan:bounty-desc-body-complete_encounter-3",
                "brinevan:bounty-desc-body-complete_encounter-4",
                "brinevan:bounty-desc-body-complete_encounter-5"
            },
            ["kill_player"] = new[]
            {
                "brinevan:bounty-desc-body-kill_player-0",
                "brinevan:bounty-desc-body-kill_player-1",
                "brinevan:bounty-desc-body-kill_player-2",
                "brinevan:bounty-desc-body-kill_player-3",
                "brinevan:bounty-desc-body-kill_player-4",
                "brinevan:bounty-desc-body-kill_player-5"
            }
        };

        public static string Generate(BountyContract contract)
        {
            // The "??" replaces only a null locale; an empty locale is passed on and selects the
            // GetSafe branch of the other overload.
            return Generate(contract, Lang.CurrentLocale ?? "en");
        }

        public static string Generate(BountyContract contract, string languageCode)
        {
            if (contract == null) return "";

            var kind = contract.Kind;
            // Checked before the Random is created, so unsupported kinds cost no lookups or
            // seeding.
            if (string.IsNullOrWhiteSpace(kind) || !Bodies.TryGetValue(kind, out var bodyKeys))
                return "";

            // A blank id seeds with 0, so all contracts without an id draw the same intro, body
            // and outro indices.
            var rng = new Random(GetStableSeed(contract.Id));

            // A null rarity is treated as "common", and an unknown one such as "mythic" also falls
            // back to it. The Length check matters because Next(0) returns 0, and indexing an
            // empty array would throw.
            if (!Intros.TryGetValue(contract.Rarity ?? "common", out var introKeys)
                || introKeys.Length == 0)
                introKeys = Intros["common"];

            var hasExplicitLanguage = !string.IsNullOrWhiteSpace(languageCode);
            // The draws happen in a fixed order: intro, then body, then outro. Reordering them or
            // inserting another draw would change the text every existing contract shows.
            var introKey = introKeys[rng.Next(introKeys.Length)];
            var intro = hasExplicitLanguage
                ? LocalizationUtils.GetL(languageCode, introKey)
                : LocalizationUtils.GetSafe(introKey);

            var bodyKey = bodyKeys[rng.Next(bodyKeys.Length)];
            var outroKey = Outros[rng.Next(Outros.Length)];
            var outro = hasExplicitLanguage
                ? LocalizationUtils.GetL(languageCode, outroKey)
                : LocalizationUtils.GetSafe(outroKey);

            // With a language code the name comes from BountyQuestLocalization; without one it
            // comes from GetTargetDisplay below, so the two paths may word the target differently.
            var target = hasExplicitLanguage
                ? BountyQuestLocalization.GetTargetName(contract, languageCode)
                : GetTargetDisplay(contract);
            var body = hasExplicitLanguage
                ? LocalizationUtils.GetL(
                    languageCode,
                    bodyKey,
                    target,
                    contract.Demand)
                : LocalizationUtils.GetSafe(
                    bodyKey,
                    target,
                    contract.Demand);

            // Parts are joined with single spaces even when a part is empty, which leaves a
            // doubled or leading space in the result.
            return $"{intro} {body} {outro}";
        }

        /// <summary>
        /// Builds a friendly target name for the flavor text. Kill-player rows
        /// read best with the player's name only; encounter contracts get the
        /// difficulty appended; everything else uses the resolved target name,
        /// falling back to the target code.
        /// </summary>
        private static string GetTargetDisplay(BountyContract contract)
        {
            // This is an exact, case-sensitive comparison, while the Bodies lookup ignores case. A
            // kind spelled "Kill_Player" therefore gets a body key but takes the general branch at
            // the end.
            if (contract.Kind == "kill_player")
                return contract.TargetPlayerName ?? "";

            if (contract.Kind == "complete_encounter")
            {
                if (string.IsNullOrWhiteSpace(contract.TargetDifficultyName))
                    return contract.TargetName ?? "";
                // For example, TargetName "Drifter" and difficulty "Hard" give "Drifter — Hard". A
                // null TargetName here yields " — Hard".
                return contract.TargetName + " — " + contract.TargetDifficultyName;
            }

            // Prefers the resolved name, then the raw code, then an empty string when both are
            // null.
            return contract.TargetName ?? contract.TargetCode ?? "";
        }

        private static int GetStableSeed(string id)
        {
            // Blank ids map to seed 0. Because Math.Abs folds the sign, ids hashing to 5 and −5
            // get the same seed and the same flavor text.
            if (string.IsNullOrWhiteSpace(id)) return 0;
            var hash = id.GetHashCode();
            // GetHashCode can be negative; keep the positive-ish subset of the
            // int range and avoid the int.MinValue landmine in Math.Abs.
            return hash == int.MinValue ? int.MaxValue : Math.Abs(hash);
        }
    }
}
