/*
 * Turns an encounter HUD snapshot into the display string for each HUD element type, and decides
 * whether an element's showIf conditions pass. ResolveElementText dispatches on the lowercased
 * element type to per-type resolvers. These pull numbers and names from the snapshot and find
 * format strings or labels through a fallback chain: an inline format, then a key built from the
 * definition's localization prefix, then a fixed global key, then a hard-coded default. A
 * localization result counts as missing when it is blank or echoes its key back. Formatting goes
 * through SafeFormat, so a bad format string yields the raw format, and ResolveElementText turns
 * any other exception into empty text.
 */
using System;
using System.Diagnostics;
using VsQuest.Systems.Combat;
using Vintagestory.API.Common;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Text resolution for encounter HUD elements.
    /// Separates localization/formatting from payload extraction (EncounterHudSnapshot).
    /// </summary>
    public static class EncounterHudTextResolver
    {
        /// <summary>
        /// Resolve display text for a single element from a snapshot.
        /// </summary>
        public static string ResolveElementText(EncounterHudElement element, EncounterHudSnapshot snapshot, EncounterDefinition definition)
        {
            // A null element or snapshot yields empty text. A null definition only removes the
            // localization prefix, so prefixed keys fall back to the bare suffix (see
            // ResolveHudKey).
            if (element == null || snapshot == null) return "";
            string locPrefix = definition?.LocalizationPrefix ?? "";

            try
            {
                // Type matching ignores case. A null or unknown type reaches the default branch
                // and renders nothing.
                switch ((element.type)?.ToLowerInvariant())
                {
                    case "title":
                        return ResolveTitle(element, snapshot);

                    case "wave-counter":
                        return ResolveWaveCounter(element, snapshot, locPrefix);

                    case "boss-health-bar":
                        return ResolveBossHealthBar(element, snapshot, locPrefix);

                    case "timer":
                        return ResolveTimer(element, snapshot, locPrefix);

                    case "fight-timer":
                        return ResolveFightTimer(element, snapshot, locPrefix);

                    case "alive-players":
                        return ResolveAlivePlayers(element, snapshot, locPrefix, definition);

                    case "difficulty-badge":
                        return ResolveDifficultyBadge(element, snapshot, definition);

                    case "mob-counter":
                        // The mob counter passes only the alive count as {0}. The format comes
                        // from element.format or the prefixed hud-mobs key.
                        return SafeFormat(ResolveFormat(element.format, "hud-mobs", locPrefix), snapshot.aliveMobCount);

                    case "kill-counter":
                        return ResolveKillCounter(element, snapshot, locPrefix);

                    case "custom-text":
                        // With no textKey, the inline format string is shown as literal text
                        // without placeholder substitution.
                        return string.IsNullOrEmpty(element.textKey) ? element.format : LocalizationUtils.GetSafe(element.textKey);

                    case "modifier":
                        return snapshot.modifierName ?? "";

                    case "tier-label":
                        return ResolveTierLabel(snapshot);

                    case "boss-name":
                        return snapshot.bossName ?? "";

                    default:
                        return "";
                }
            }
            catch (Exception ex)
            {
                // Any resolver exception is written to debug output and becomes an empty string,
                // so one broken element does not stop the others from rendering.
                Debug.WriteLine("[EncounterHudTextResolver] Failed to resolve element '{0}': {1}", element.type, ex);
                return "";
            }
        }

        /// <summary>
        /// Resolve per-state status text for a challenge criterion.
        /// Uses element-specific localization keys when available, then falls back to inline strings.
        /// </summary>
        public static string ResolveChallengeStatus(ChallengeStatus status, EncounterHudElement element)
        {
            string locKey;
            // Maps Passed to passed, Failed to failed, PendingEnd to pending and anything else to
            // active. The second switch uses the same name to pick the inline fallback from the
            // element's fallback dictionary.
            switch (status)
            {
                case ChallengeStatus.Passed: locKey = TryGetStatusKey(element, "passed"); break;
                case ChallengeStatus.Failed: locKey = TryGetStatusKey(element, "failed"); break;
                case ChallengeStatus.PendingEnd: locKey = TryGetStatusKey(element, "pending"); break;
                default: locKey = TryGetStatusKey(element, "active"); break;
            }

            string fallback;
            switch (status)
            {
                case ChallengeStatus.Passed: fallback = TryGetStatusFallback(element, "passed"); break;
                case ChallengeStatus.Failed: fallback = TryGetStatusFallback(element, "failed"); break;
                case ChallengeStatus.PendingEnd: fallback = TryGetStatusFallback(element, "pending"); break;
                default: fallback = TryGetStatusFallback(element, "active"); break;
            }

            // Localized text wins when it resolves to real text. Otherwise the inline fallback is
            // used, or empty text when neither exists.
            return GetLocalizedStatus(locKey, fallback);
        }

        /// <summary>
        /// Evaluate the showIf condition for an element against a snapshot.
        /// Returns true if no showIf condition is set.
        /// </summary>
        public static bool EvaluateShowIf(string showIf, EncounterHudSnapshot snapshot)
        {
            // With no condition or no snapshot, the element is always shown.
            if (string.IsNullOrWhiteSpace(showIf) || snapshot == null) return true;

            // Conditions are comma-separated and all must hold, so the first unmet one hides the
            // element. For example, "bossWave, hasModifier" needs a boss wave and a non-blank
            // modifier name.
            foreach (var condition in showIf.Split(','))
            {
                string trimmed = condition.Trim().ToLowerInvariant();
                bool conditionMet;
                switch (trimmed)
                {
                    case "bosswave":
                        conditionMet = snapshot.bossWave;
                        break;
                    case "haschallenges":
                        conditionMet = (snapshot.challenges?.Count ?? 0) > 0;
                        break;
                    case "hasmodifier":
                        conditionMet = !string.IsNullOrWhiteSpace(snapshot.modifierName);
                        break;
                    case "hasboss":
                        // Mirrors the boss health bar's own visibility rule: some health left or a
                        // boss name present.
                        conditionMet = snapshot.bossHealthPercent > 0f || !string.IsNullOrEmpty(snapshot.bossName);
                        break;
                    case "passive":
                        conditionMet = snapshot.passive;
                        break;
                    case "active":
                        conditionMet = !snapshot.passive;
                        break;
                    case "hascooldown":
                        // Also true for any Failed status, even after the cooldown has run out.
                        conditionMet = snapshot.cooldownRemainingMs > 0 || snapshot.status == EncounterProgressStatus.Failed;
                        break;
                    default:
                        // Unknown condition names are ignored and do not hide the element.
                        conditionMet = true;
                        break;
                }
                if (!conditionMet) return false;
            }
            return true;
        }

        private static string ResolveWaveCounter(EncounterHudElement el, EncounterHudSnapshot snap, string locPrefix)
        {
            // currentWave is zero-based and shown plus one. Stored wave 1 of 5 gives the arguments
            // 2 and 5. When totalWaves is zero or less, only the wave number is passed, using a
            // one-argument format.
            if (snap.totalWaves > 0)
                return SafeFormat(ResolveFormat(el.format, "hud-wave-counter", locPrefix), snap.currentWave + 1, snap.totalWaves);
            return SafeFormat(ResolveSingleWaveFormat(el.format, locPrefix), snap.currentWave + 1);
        }

        private static string ResolveBossHealthBar(EncounterHudElement el, EncounterHudSnapshot snap, string locPrefix)
        {
            // Hidden outside boss waves when the element asks for that, and hidden when there is
            // neither health nor a name to show.
            if (el.showOnlyDuringBossWave && !snap.bossWave) return "";
            if (snap.bossHealthPercent <= 0f && string.IsNullOrEmpty(snap.bossName)) return "";
            // The boss's own name is preferred; otherwise the generic localized boss label is
            // used, which may be empty.
            return string.IsNullOrEmpty(snap.bossName) ? ResolveStateLabel("hud-boss", locPrefix) : snap.bossName;
        }

        private static string ResolveTimer(EncounterHudElement el, EncounterHudSnapshot snap, string locPrefix)
        {
            if (snap.status == EncounterProgressStatus.Preparing)
            {
                // While preparing, the countdown runs toward the time limit, or toward the
                // speedkill limit when no time limit is set. For example, a 90000 ms limit with
                // 25000 ms elapsed leaves 65 seconds, shown as 1:05 with the default format.
                long delayLimit = snap.timeLimitMs > 0 ? snap.timeLimitMs : snap.speedkillLimitMs;
                if (delayLimit > 0)
                {
                    long countdownMs = delayLimit - snap.elapsedMs;
                    if (countdownMs < 0) countdownMs = 0;
                    int seconds = (int)(countdownMs / 1000);
                    string countdown = SafeFormat(el.format ?? "{0}:{1:00}", seconds / 60, seconds % 60);
                    string preparing = ResolveStateLabel("hud-preparing", locPrefix);
                    if (string.IsNullOrWhiteSpace(preparing))
                        preparing = "Preparing";
                    return preparing + ": " + countdown;
                }

                // With no limit at all, only the preparing label is shown, or --:-- when that
                // label has no localization.
                string prep = ResolveStateLabel("hud-preparing", locPrefix);
                return string.IsNullOrWhiteSpace(prep) ? "--:--" : prep;
            }

            // Cooldown / available / completed states
            if (snap.status == EncounterProgressStatus.Failed)
            {
                // A failed run with cooldown left shows the cooldown. Once the cooldown reaches
                // zero, the available label replaces it if localized; otherwise control falls
                // through to the time display below.
                if (snap.cooldownRemainingMs > 0)
                {
                    return FormatCooldownHhMmOrMmSs(el.format, snap.cooldownRemainingMs);
                }
                string available = ResolveStateLabel("hud-available", locPrefix);
                if (!string.IsNullOrWhiteSpace(available)) return available;
            }
            // Completed shows its label when localized, and otherwise falls through to the time
            // display.
            if (snap.status == EncounterProgressStatus.Completed)
            {
                string completed = ResolveStateLabel("hud-completed", locPrefix);
                if (!string.IsNullOrWhiteSpace(completed)) return completed;
            }

            // Counts up from elapsed by default. A countdown element with a limit shows the time
            // left instead, clamped to zero once the limit passes.
            long ms = snap.elapsedMs;
            long limit = snap.timeLimitMs > 0 ? snap.timeLimitMs : snap.speedkillLimitMs;
            if (el.countdown && limit > 0)
                ms = limit - snap.elapsedMs;
            if (ms < 0) ms = 0;

            int totalSeconds = (int)(ms / 1000);
            // Minutes do not roll into hours: 3725 seconds renders as 62:05.
            string text = SafeFormat(el.format ?? "{0}:{1:00}", totalSeconds / 60, totalSeconds % 60);

            // Only an active countdown gets a label prefix. The label is the element's textKey if
            // set, else the prefixed hud-remaining label, else the literal Remaining.
            if (snap.status == EncounterProgressStatus.Active && el.countdown && limit > 0)
            {
                string timerLabel = !string.IsNullOrWhiteSpace(el.textKey)
                    ? LocalizationUtils.GetSafe(el.textKey)
                    : ResolveStateLabel("hud-remaining", locPrefix);
                if (string.IsNullOrWhiteSpace(timerLabel))
                    timerLabel = "Remaining";
                return timerLabel + ": " + text;
            }

            return text;
        }

        private static string ResolveFightTimer(EncounterHudElement el, EncounterHudSnapshot snap, string locPrefix)
        {
            // While preparing there is no running time. Only the speedkill limit is shown, when
            // showLimit is set, e.g. --:--/05:00.
            if (snap.status == EncounterProgressStatus.Preparing)
            {
                if (el.showLimit && snap.speedkillLimitMs > 0)
                    return "--:--/" + FormatMmSs(snap.speedkillLimitMs);
                return "--:--";
            }

            if (snap.status == EncounterProgressStatus.Failed)
            {
                if (snap.cooldownRemainingMs > 0)
                {
                    return FormatCooldownHhMmOrMmSs(el.format, snap.cooldownRemainingMs);
                }
                // After a failure with no cooldown left, the element's own soft-reset key or
                // fallback takes priority over the shared hud-softreset label.
                if (!string.IsNullOrWhiteSpace(el.softResetKey) || !string.IsNullOrWhiteSpace(el.softResetFallback))
                    return GetLocalizedStatus(el.softResetKey, el.softResetFallback);
                return ResolveStateLabel("hud-softreset", locPrefix);
            }

            long ms = snap.elapsedMs;
            if (snap.status == EncounterProgressStatus.Active)
                ms = snap.elapsedMs;

            if (ms < 0) ms = 0;
            // FormatMmSs pads both parts to two digits, unlike the timer element's default format.
            string elapsed = FormatMmSs(ms);

            // The limit is appended only when showLimit is set and a speedkill limit exists, e.g.
            // 01:30/05:00.
            if (!el.showLimit || !(snap.speedkillLimitMs > 0))
                return elapsed;

            return elapsed + "/" + FormatMmSs(snap.speedkillLimitMs);
        }

        private static string ResolveKillCounter(EncounterHudElement el, EncounterHudSnapshot snap, string locPrefix)
        {
            int killed = snap.killedMobCount;
            // A negative kill count is clamped to 0 before being formatted with the total as {0}
            // and {1}.
            if (killed < 0) killed = 0;
            return SafeFormat(ResolveFormat(el.format, "hud-kill-counter", locPrefix), killed, snap.totalMobCount);
        }

        private static string ResolveAlivePlayers(EncounterHudElement el, EncounterHudSnapshot snap, string locPrefix, EncounterDefinition def)
        {
            if (snap.playerEntries != null)
            {
                // When the definition enables the player board, this element renders nothing so
                // the names are not shown twice.
                if (def?.hud?.showPlayerBoard == true)
                    return "";

                // Keeps living entries with non-blank names, drops null entries, and removes names
                // that repeat ignoring case, keeping the first one seen.
                var alivePlayerNames = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(snap.playerEntries, (EncounterHudPlayerEntry e) => e != null && e.isAlive && !string.IsNullOrWhiteSpace(e.name)), (EncounterHudPlayerEntry e) => e.name), StringComparer.OrdinalIgnoreCase));
                if (alivePlayerNames.Count > 0)
                {
                    return string.Join(", ", alivePlayerNames);
                }
            }
            // With no entries, or none alive and named, falls back to counts: alive participants
            // as {0} and the total as {1}.
            return SafeFormat(ResolveFormat(el.format, "hud-alive", locPrefix), snap.aliveParticipants, snap.totalParticipants);
        }

        private static string ResolveDifficultyBadge(EncounterHudElement el, EncounterHudSnapshot snap, EncounterDefinition def)
        {
            // Lookup order: the definition's difficulties, then the endless pool's difficulties,
            // then the endless base name for the id "endless", then the id itself as a
            // localization key when it contains a colon, and finally the raw id.
            if (string.IsNullOrEmpty(snap.difficultyId))
                return "";

            // Try to resolve the difficulty name via the definition's difficulties dictionary.
            if (def?.difficulties != null && def.difficulties.TryGetValue(snap.difficultyId, out var diff))
            {
                if (!string.IsNullOrEmpty(diff.nameKey))
                    return LocalizationUtils.GetSafe(diff.nameKey);
            }

            if (def?.endlessPool?.difficulties != null && def.endlessPool.difficulties.TryGetValue(snap.difficultyId, out var endlessDiff))
            {
                if (!string.IsNullOrEmpty(endlessDiff.nameKey))
                    return LocalizationUtils.GetSafe(endlessDiff.nameKey);
            }

            if (def?.endlessMode == true &&
                !string.IsNullOrWhiteSpace(def.endlessPool?.baseDifficultyNameKey) &&
                string.Equals(snap.difficultyId, "endless", StringComparison.OrdinalIgnoreCase))
            {
                string baseName = LocalizationUtils.GetSafe(def.endlessPool.baseDifficultyNameKey);
                // A lookup that returns the key unchanged counts as untranslated and is skipped.
                if (!string.IsNullOrWhiteSpace(baseName) && baseName != def.endlessPool.baseDifficultyNameKey)
                    return baseName;
            }

            // If the difficulty ID contains a colon, it is likely a localization key already.
            if (snap.difficultyId.Contains(":"))
            {
                string resolved = LocalizationUtils.GetSafe(snap.difficultyId);
                if (!string.IsNullOrWhiteSpace(resolved) && resolved != snap.difficultyId)
                    return resolved;
            }

            return snap.difficultyId;
        }

        private static string ResolveTierLabel(EncounterHudSnapshot snap)
        {
            // The id is localized only when it contains a colon; otherwise it is shown as is.
            if (string.IsNullOrWhiteSpace(snap.difficultyId))
                return "";

            return snap.difficultyId.Contains(":")
                ? LocalizationUtils.GetSafe(snap.difficultyId)
                : snap.difficultyId;
        }

        private static string ResolveTitle(EncounterHudElement el, EncounterHudSnapshot snap)
        {
            // With no textKey the encounter id is shown. The special key {difficulty} shows the
            // tier label. Any other key is localized, and if its text contains {0}, the tier label
            // is inserted there.
            if (string.IsNullOrEmpty(el.textKey))
                return snap.encounterId;

            if (string.Equals(el.textKey, "{difficulty}", StringComparison.OrdinalIgnoreCase))
                return ResolveTierLabel(snap);

            string raw = LocalizationUtils.GetSafe(el.textKey);
            if (raw.Contains("{0}"))
                return SafeFormat(raw, ResolveTierLabel(snap));

            return raw;
        }

        // ---- Challenge status helpers ----

        private static string TryGetStatusKey(EncounterHudElement el, string statusName)
            => (el?.statusKeys?.TryGetValue(statusName, out var v) ?? false) ? v : null;

        /// <summary>
        /// A null element or dictionary, or a missing entry, yields null, which GetLocalizedStatus
        /// treats as no key or no fallback.
        /// </summary>
        private static string TryGetStatusFallback(EncounterHudElement el, string statusName)
            => (el?.statusFallbacks?.TryGetValue(statusName, out var v) ?? false) ? v : null;

        private static string GetLocalizedStatus(string locKey, string fallback)
        {
            // A blank key skips localization and goes straight to the fallback.
            if (string.IsNullOrWhiteSpace(locKey)) return fallback ?? "";
            string result = LocalizationUtils.GetSafe(locKey);
            if (string.IsNullOrWhiteSpace(result) || IsMissingLocalization(result, locKey)) return fallback ?? "";
            return result;
        }

        // ---- Format resolution ----

        private static string ResolveFormat(string format, string fallbackSuffix, string locPrefix)
        {
            // A non-empty format without a colon is an inline format and is used directly; one
            // with a colon is treated as a localization key. An empty format uses the prefixed
            // default key. An unresolved key returns the inline value or the key itself, so a
            // missing translation shows the key text.
            if (!string.IsNullOrEmpty(format) && !format.Contains(":")) return format;
            string key = string.IsNullOrEmpty(format) ? ResolveHudKey(fallbackSuffix, locPrefix) : format;
            string result = LocalizationUtils.GetSafe(key);
            if (string.IsNullOrWhiteSpace(result) || IsMissingLocalization(result, key)) return format ?? key ?? "";
            return result;
        }

        private static string ResolveSingleWaveFormat(string format, string locPrefix)
        {
            if (!string.IsNullOrEmpty(format))
            {
                string resolved = ResolveFormat(format, "hud-wave-single", locPrefix);
                // A format that references a second argument is skipped, because only the wave
                // number is supplied, and the search moves on to the single-wave keys.
                if (!resolved.Contains("{1")) return resolved;
            }
            string key = ResolveHudKey("hud-wave-single", locPrefix);
            string result = LocalizationUtils.GetSafe(key);
            if (!string.IsNullOrWhiteSpace(result) && !IsMissingLocalization(result, key)) return result;

            const string globalKey = "brinevan:encounter-hud-wave-single";
            string globalResult = LocalizationUtils.GetSafe(globalKey);
            if (!string.IsNullOrWhiteSpace(globalResult) && !IsMissingLocalization(globalResult, globalKey)) return globalResult;

            // As a last resort, the bare wave number is shown.
            return "{0}";
        }

        private static string ResolveStateLabel(string suffix, string locPrefix)
        {
            string key = ResolveHudKey(suffix, locPrefix);
            string result = LocalizationUtils.GetSafe(key);
            if (!string.IsNullOrWhiteSpace(result) && !IsMissingLocalization(result, key)) return result;

            // A shared key under a fixed namespace, tried when the prefixed key is untranslated.
            // An empty result leaves callers to apply their own literal defaults.
            string globalKey = "brinevan:encounter-" + suffix;
            string globalResult = LocalizationUtils.GetSafe(globalKey);
            if (!string.IsNullOrWhiteSpace(globalResult) && !IsMissingLocalization(globalResult, globalKey)) return globalResult;

            return "";
        }

        /// <summary>
        /// With prefix "arena" and suffix "hud-boss" the key is arena-hud-boss; an empty prefix
        /// leaves the suffix as it is.
        /// </summary>
        private static string ResolveHudKey(string suffix, string locPrefix)
            => string.IsNullOrEmpty(locPrefix) ? suffix : locPrefix + "-" + suffix;

        // ---- Formatting helpers ----

        private static string SafeFormat(string format, params object[] args)
        {
            // An empty format gives empty text, and no arguments return the format unformatted. A
            // FormatException also returns the raw format, so bad placeholders show as written
            // instead of throwing.
            if (string.IsNullOrEmpty(format)) return "";
            if (args == null || args.Length == 0) return format;
            try { return string.Format(format, args); }
            catch (FormatException) { return format; }
        }

        /// <summary>
        /// Truncates to whole seconds: 65400 ms gives 01:05.
        /// </summary>
        private static string FormatMmSs(long ms)
        {
            long totalSeconds = ms / 1000;
            return $"{totalSeconds / 60:D2}:{totalSeconds % 60:D2}";
        }

        /// <summary>
        /// From one hour up, the two slots carry hours and minutes instead of minutes and seconds,
        /// using the same format. For example, 3725000 ms (1 h 2 min 5 s) renders as 1:02, and
        /// 125000 ms renders as 2:05.
        /// </summary>
        private static string FormatCooldownHhMmOrMmSs(string format, long ms)
        {
            long totalSeconds = ms / 1000;
            long hours = totalSeconds / 3600;
            long minutes = (totalSeconds % 3600) / 60;
            long seconds = totalSeconds % 60;
            string formatStr = !string.IsNullOrWhiteSpace(format) ? format : "{0}:{1:00}";
            if (hours > 0)
            {
                return SafeFormat(formatStr, hours, minutes);
            }
            return SafeFormat(formatStr, minutes, seconds);
        }

        /// <summary>
        /// A result counts as missing when it is blank, equals the key ignoring case, starts with
        /// the key plus a colon, or contains a colon and equals the key once trimmed.
        /// </summary>
        private static bool IsMissingLocalization(string result, string key)
        {
            if (string.IsNullOrWhiteSpace(result)) return true;
            if (string.Equals(result, key, StringComparison.OrdinalIgnoreCase)) return true;
            return result.StartsWith(key + ":", StringComparison.OrdinalIgnoreCase) ||
                   result.Contains(":") && result.Trim().Equals(key, StringComparison.OrdinalIgnoreCase);
        }
    }
}
