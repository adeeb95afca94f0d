/*
 * Holds the profile dialog's private display records and filter modes, plus a static resolver that
 * turns creature codes into readable boss names. ResolveBossName tries the mob localization lookup
 * first, then a quest title key built as questId plus "-title", and finally a prettified form of
 * the raw code. ResolveBossNameKey tries lang keys of the form "item-creature-<code>", shortening
 * the code one dash segment at a time, before falling back to the same quest title key.
 * Throughout, a Lang.Get result that equals its key counts as a missing translation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ArcanumLib.Gui;
using ArcanumLib.Gui.Theme;
using ArcanumLib.Gui.Icons;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Datastructures;
using VsQuest.Gui.Components.Store;
using VsQuest.Gui.Util;
using VsQuest.Achievements;
using Vintagestory.GameContent;
using VintagestoryMath = Vintagestory.API.MathTools;

namespace VsQuest.Gui.PlayerProfile {
    public partial class PlayerProfileGui : GuiDialog {
        private struct AchDisplayData {
            public string id;
            public string title;
            public string description;
            public bool isUnlocked;
            public bool isSecret;
            public bool hasProgress;
            public bool isShowcased;
            public int progress;
            public int threshold;
            public long unlockedAt;
            public bool hasRewards;
            public bool rewardsClaimed;
            public int tier;
            public bool hasTiers;
            public int rarity;
            public string status;
            public string glyph;
        }

        private enum AchievementFilterMode {
            All = 0,
            Completed = 1,
            Incomplete = 2,
            OutsideSeals = 3,
        }

        private struct FeedEvent {
            public long Ts;
            public string Title;
            public string Glyph;
            public RGBA Color;
        }

        private struct OverviewCard {
            public string Label;
            public string Value;
            public RGBA Color;
            public int IconIndex;
            public string IconPath;
            public int TargetTab;
            public Delegate CustomDrawIcon;
            public int SortOrder;
            public string SubValue;
        }

        private enum QuestFilterMode {
            Active = 0,
            Completed = 1,
        }

        private enum QuestTypeIcon {
            Scroll = 0,
            Sword = 1,
            Gather = 2,
            Build = 3,
            Mine = 4,
            Hand = 5,
            Pin = 6,
        }

        private enum RuneFilterMode {
            All = 0,
            Core = 1,
            Shard = 2,
        }
    }

    public static class PlayerProfileNameResolver {
        /// <summary>
        /// Strips any domain before the first colon, treats dashes and underscores as spaces, and
        /// capitalizes the first letter of each word, so "game:drifter-deep_large" becomes "Drifter
        /// Deep Large"; null or blank input gives "???".
        /// </summary>
        public static string FormatRawBossName(string code) {
            if (string.IsNullOrWhiteSpace(code)) return "???";
            int colon = code.IndexOf(':');
            if (colon >= 0) code = code.Substring(colon + 1);
            code = code.Replace('-', ' ').Replace('_', ' ');
            var parts = code.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++) {
                if (parts[i].Length > 0) parts[i] = char.ToUpperInvariant(parts[i][0]) + parts[i].Substring(1);
            }
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Blank names count as raw codes, as do names that are all lowercase with no spaces, such
        /// as "drifter-deep". Any space or uppercase letter makes a name count as readable.
        /// </summary>
        public static bool LooksLikeRawCode(string name) {
            if (string.IsNullOrWhiteSpace(name)) return true;
            return !name.Contains(" ") && name.Equals(name.ToLowerInvariant(), StringComparison.Ordinal);
        }

        /// <summary>
        /// The key is the lang key behind the display name, or null when the name came from
        /// formatting the raw code; a localized mob name can still pair with a null key if
        /// ResolveBossNameKey finds no translating key.
        /// </summary>
        public static (string displayName, string key) ResolveBossName(string entityCode, string questId) {
            string resolved = MobLocalizationUtils.GetMobDisplayName(entityCode);
            if (!string.IsNullOrWhiteSpace(resolved) && !LooksLikeRawCode(resolved)) {
                string key = ResolveBossNameKey(entityCode, questId);
                return (resolved, key);
            }
            if (!string.IsNullOrWhiteSpace(questId)) {
                string titleKey = questId + "-title";
                string translated = Lang.Get(titleKey);
                // A result equal to the key, compared case-insensitively, counts as untranslated,
                // so only a real quest title is used.
                if (!string.IsNullOrWhiteSpace(translated) && !translated.Equals(titleKey, StringComparison.OrdinalIgnoreCase)) return (translated, titleKey);
            }
            string raw = FormatRawBossName(entityCode);
            return (raw, null);
        }

        public static string ResolveBossNameKey(string entityCode, string questId) {
            if (string.IsNullOrWhiteSpace(entityCode)) return null;
            string modPrefix = null;
            int colonIdx = entityCode.IndexOf(':');
            // A domain is kept only when the colon is neither the first nor the last character, so
            // ":x" and "x:" both produce unprefixed keys.
            if (colonIdx > 0 && colonIdx < entityCode.Length - 1) modPrefix = entityCode.Substring(0, colonIdx);
            string normalized = MobLocalizationUtils.NormalizeMobCode(entityCode);
            var candidates = GetFallbackCandidates(normalized);
            foreach (var candidate in candidates) {
                // Candidates run from most to least specific, so a normalized code
                // "bear-brown-adult" tries "item-creature-bear-brown-adult", then
                // "item-creature-bear-brown", then "item-creature-bear", and the first key that
                // translates is returned.
                string bossKey = string.IsNullOrWhiteSpace(modPrefix)
                    ? "item-creature-" + candidate
                    : modPrefix + ":item-creature-" + candidate;
                string translated = Lang.Get(bossKey);
                if (!string.IsNullOrWhiteSpace(translated) && !translated.Equals(bossKey, StringComparison.OrdinalIgnoreCase)) return bossKey;
            }
            if (!string.IsNullOrWhiteSpace(questId)) {
                string titleKey = questId + "-title";
                string translated = Lang.Get(titleKey);
                if (!string.IsNullOrWhiteSpace(translated) && !translated.Equals(titleKey, StringComparison.OrdinalIgnoreCase)) return titleKey;
            }
            return null;
        }

        /// <summary>
        /// Yields the code, then each prefix made by cutting at the last dash, down to the first
        /// segment. A dash at index 0 ends the walk, so "-x" yields only itself.
        /// </summary>
        private static IEnumerable<string> GetFallbackCandidates(string code) {
            if (string.IsNullOrWhiteSpace(code)) yield break;
            string cur = code;
            while (!string.IsNullOrWhiteSpace(cur)) {
                yield return cur;
                int idx = cur.LastIndexOf('-');
                if (idx <= 0) break; // never pop past component 0
                cur = cur.Substring(0, idx);
            }
        }
    }
}
