/*
 * Rebuilds achievement state for one player from data the game already stores: quest completion
 * attributes, reputation ranks, the boss-kill ledger and rune ownership. Run handles
 * quest-triggered definitions first, then calls the reputation, boss-kill and rune passes in that
 * order, and finally sends one full sync to the client. All four passes share one BackfillResult
 * and unlock through AchievementSystem.AdminUnlock in silent mode. Each pass skips a
 * non-repeatable definition that is already unlocked. RunForAllOnline applies Run to every online
 * player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Server;
using VsQuest.Services;
using VsQuest.Systems.Reputation;

namespace VsQuest.Achievements;

/// <summary>
/// Derives achievement progress from durable player progress (the persisted
/// quest-completion ledger, reputation ranks, boss-kill tally and rune state)
/// and applies it to one player. Used to back-fill achievements for anyone who
/// already earned them before the achievement system existed, so existing
/// players don't start from zero.
///
/// Comma-separated trigger codes are matched with the same semantics
/// everywhere: exact match or a ":"-suffix match, "*" meaning any.
/// </summary>
public static class AchievementBackfillService
{
    /// <summary>
    /// Reconstructs the boss-kill tally from the durable PlayerProgressionSystem
    /// kill ledger. Each trigger code is resolved against the player's per-code
    /// kill count (summing across the codes in a comma-list). A "*" (any boss)
    /// def counts the sum of all recorded codes.
    /// </summary>
    public static void BackfillFromBossKills(IServerPlayer player, ICoreServerAPI sapi, AchievementSystem achSystem, BackfillResult result)
    {
        // Only codes named by some bosskill definition and with a positive count end up here, so
        // an empty map means the player has nothing to back-fill.
        System.Collections.Generic.Dictionary<string, int> killCounts = CollectBossKillCounts(player, sapi, achSystem);
        if (killCounts.Count == 0) return;
        // This sums only the collected codes. A "*" definition therefore counts kills of bosses
        // that some other definition names, not of every boss in the ledger.
        int totalKills = killCounts.Values.Sum();
        foreach (AchievementDef def in achSystem.AchievementRegistry.Values)
        {
            if (!IsBossKillBackfillable(def)) continue;
            // A repeatable definition that is already unlocked falls through and is evaluated
            // again.
            if (achSystem.IsUnlocked(player, def.id) && !def.repeatable)
            {
                continue;
            }
            int progress = ComputeBossKillProgress(def.triggerCode, killCounts, totalKills);
            if (progress <= 0) continue;
            // The tiers take priority over a plain threshold when a definition has both.
            if (def.tiers != null && def.tiers.Count > 0)
            {
                BackfillTieredBossKill(player, def, progress, achSystem, result);
            }
            else if (def.threshold > 0)
            {
                // For example, with a threshold of 10, a progress of 12 unlocks the achievement
                // and a progress of 7 is reported as (id, 7) in Progressed.
                if (progress >= def.threshold && !achSystem.IsUnlocked(player, def.id))
                {
                    achSystem.AdminUnlock(player, def.id, true);
                    result.Unlocked.Add(def.id);
                }
                else if (progress > 0 && progress < def.threshold)
                {
                    result.Progressed.Add((def.id, progress));
                }
            }
            else
            {
                // With no threshold and no tiers, any positive progress is enough to unlock.
                achSystem.AdminUnlock(player, def.id, true);
                result.Unlocked.Add(def.id);
            }
        }
    }

    /// <summary>
    /// The ledger holds only one integer per code, so group size, fight duration, tags and extra
    /// conditions cannot be checked. Definitions with any of those gates are left to live events.
    /// </summary>
    private static bool IsBossKillBackfillable(AchievementDef def)
    {
        if (string.IsNullOrEmpty(def.triggerEvent)) return false;
        if (!string.Equals(def.triggerEvent, "bosskill", System.StringComparison.OrdinalIgnoreCase)) return false;
        if (def.requireSolo || def.requireMinGroupSize > 0 || def.requireMaxFightMinutes > 0) return false;
        if (def.requireTags != null && def.requireTags.Count > 0) return false;
        if (def.requireNoTags != null && def.requireNoTags.Count > 0) return false;
        if (def.conditions != null && def.conditions.Count > 0) return false;
        return true;
    }

    /// <summary>
    /// This scans from the last tier down and takes the first threshold met, assuming thresholds
    /// ascend. For example, tiers 5, 25 and 100 with a progress of 30 give index 1. GetReachedTier
    /// is -1 while the achievement is locked, so any reached tier counts as new.
    /// </summary>
    private static void BackfillTieredBossKill(IServerPlayer player, AchievementDef def, int progress, AchievementSystem achSystem, BackfillResult result)
    {
        int highestReached = -1;
        for (int i = def.tiers.Count - 1; i >= 0; i--)
        {
            if (progress >= def.tiers[i].threshold) { highestReached = i; break; }
        }
        if (highestReached < 0) return;
        int currentReached = achSystem.GetReachedTier(player, def.id);
        if (highestReached > currentReached)
        {
            achSystem.AdminUnlock(player, def.id, true);
            result.Unlocked.Add(def.id);
            result.TieredUp.Add(def.id);
        }
    }

    private static System.Collections.Generic.Dictionary<string, int> CollectBossKillCounts(IServerPlayer player, ICoreServerAPI sapi, AchievementSystem achSystem)
    {
        var counts = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        // Without the progression system the map stays empty, and the whole boss-kill pass returns
        // at its first check.
        VsQuest.Systems.Reputation.PlayerProgressionSystem prog = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>(true);
        if (prog == null) return counts;
        // Read the durable kill count for every specific code a boss-kill def names.
        foreach (AchievementDef def in achSystem.AchievementRegistry.Values)
        {
            if (!string.Equals(def.triggerEvent, "bosskill", System.StringComparison.OrdinalIgnoreCase)) continue;
            // Wildcard-only definitions name no code to look up. They are counted later from the
            // total.
            if (string.IsNullOrWhiteSpace(def.triggerCode) || def.triggerCode == "*") continue;
            foreach (string raw in def.triggerCode.Split(',', System.StringSplitOptions.RemoveEmptyEntries))
            {
                string code = raw.Trim();
                if (string.IsNullOrEmpty(code) || code == "*") continue;
                int n = prog.GetKillCount(player.PlayerUID, code);
                // Several definitions may name the same code. They write the same value, so each
                // code is stored once.
                if (n > 0) counts[code] = n;
            }
        }
        return counts;
    }

    /// <summary>
    /// Each comma entry is tried first as a case-insensitive key and then, if absent, as a
    /// ":"-suffix of the collected codes. For example, "wolf" picks up a stored "game:wolf".
    /// Listing a code twice adds its count twice.
    /// </summary>
    private static int ComputeBossKillProgress(string triggerCode, System.Collections.Generic.Dictionary<string, int> killCounts, int totalKills)
    {
        if (string.IsNullOrEmpty(triggerCode)) return 0;
        if (triggerCode == "*") return totalKills;
        int progress = 0;
        string[] codes = triggerCode.Split(',', System.StringSplitOptions.RemoveEmptyEntries);
        foreach (string rawCode in codes)
        {
            string code = rawCode.Trim();
            if (string.IsNullOrEmpty(code)) continue;
            // A "*" inside a list adds the whole total. For example, "*,bear" counts the bear
            // kills twice.
            if (code == "*") { progress += totalKills; continue; }
            if (killCounts.TryGetValue(code, out int c)) { progress += c; continue; }
            // Suffix match for namespaced/short forms.
            foreach (var pair in killCounts)
            {
                if (pair.Key.Equals(code, System.StringComparison.OrdinalIgnoreCase) ||
                    pair.Key.EndsWith(":" + code, System.StringComparison.OrdinalIgnoreCase))
                    progress += pair.Value;
            }
        }
        return progress;
    }

    /// <summary>
    /// Applies the current progress snapshot to one player. Idempotent and
    /// non-revoking: thresholds already met unlock; partial values are reported
    /// in the result as progress.
    /// </summary>
    public static BackfillResult Run(IServerPlayer player, ICoreServerAPI sapi)
    {
        // Without the achievement system there is nothing to apply, so an empty result is
        // returned.
        AchievementSystem achSystem = sapi.ModLoader.GetModSystem<AchievementSystem>(true);
        if (achSystem == null) return new BackfillResult();
        string[] completedRaw = player.Entity.WatchedAttributes.GetStringArray(
            "brinevan:playercompleted",
            System.Array.Empty<string>());
        // The set is case-insensitive, so quest ids differing only in case count once.
        System.Collections.Generic.HashSet<string> completedQuests = completedRaw?.ToHashSet(System.StringComparer.OrdinalIgnoreCase)
            ?? new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        int totalCompletions = player.Entity.WatchedAttributes.GetInt("brinevan:playercompletedtotal", 0);
        // When the stored total is 0 but ids are present, the distinct count stands in. For
        // example, 4 ids with a total of 0 give 4 for "*" triggers.
        if (totalCompletions == 0 && completedQuests.Count > 0) totalCompletions = completedQuests.Count;
        var result = new BackfillResult();

        foreach (AchievementDef def in achSystem.AchievementRegistry.Values)
        {
            if (!string.Equals(def.triggerEvent, "quest", System.StringComparison.OrdinalIgnoreCase)) continue;
            if (achSystem.IsUnlocked(player, def.id) && !def.repeatable) continue;

            // Single-quest style
            if (def.threshold <= 0 && (def.tiers == null || def.tiers.Count == 0) && (def.conditions == null || def.conditions.Count == 0))
            {
                if (MatchesCompletedQuest(def.triggerCode, completedQuests))
                {
                    achSystem.AdminUnlock(player, def.id, true);
                    result.Unlocked.Add(def.id);
                }
                continue;
            }

            if (def.tiers != null && def.tiers.Count > 0)
            {
                int progress = ComputeQuestProgress(def.triggerCode, completedQuests, totalCompletions);
                int highestReached = -1;
                for (int i = def.tiers.Count - 1; i >= 0; i--)
                {
                    if (progress >= def.tiers[i].threshold)
                    {
                        highestReached = i;
                        break;
                    }
                }
                if (highestReached < 0) continue;

                int currentReached = achSystem.GetReachedTier(player, def.id);
                if (highestReached > currentReached)
                {
                    achSystem.AdminUnlock(player, def.id, true);
                    result.Unlocked.Add(def.id);
                    result.TieredUp.Add(def.id);
                }
            }
            else if (def.conditions != null && def.conditions.Count > 0)
            {
                // Every condition must itself be a quest trigger. A single condition of another
                // event type blocks the back-fill for that definition.
                bool allMet = true;
                foreach (AchievementCondition cond in def.conditions)
                {
                    if (!string.Equals(cond.triggerEvent, "quest", System.StringComparison.OrdinalIgnoreCase))
                    {
                        allMet = false;
                        break;
                    }
                    int condProgress = ComputeQuestProgress(cond.triggerCode, completedQuests, totalCompletions);
                    if (condProgress < cond.threshold) { allMet = false; break; }
                }
                // The IsUnlocked check stops a repeatable definition that is already unlocked from
                // being unlocked a second time here.
                if (allMet && !achSystem.IsUnlocked(player, def.id))
                {
                    achSystem.AdminUnlock(player, def.id, true);
                    result.Unlocked.Add(def.id);
                }
            }
            else if (def.threshold > 0)
            {
                int progress = ComputeQuestProgress(def.triggerCode, completedQuests, totalCompletions);
                // For example, a threshold of 5 with 3 matching completed quests records (id, 3)
                // in Progressed.
                if (progress >= def.threshold && !achSystem.IsUnlocked(player, def.id))
                {
                    achSystem.AdminUnlock(player, def.id, true);
                    result.Unlocked.Add(def.id);
                }
                else if (progress > 0 && progress < def.threshold)
                {
                    result.Progressed.Add((def.id, progress));
                }
            }
        }

        // Other durably-derivable event types benefit from the same back-fill.
        BackfillCollectFromReputation(player, sapi, achSystem, result);
        // The order only affects the order of entries in the result. Each pass reads its own
        // source.
        BackfillFromBossKills(player, sapi, achSystem, result);
        BackfillFromRunes(player, sapi, achSystem, result);

        // AdminUnlock runs silently and sends no unlock packets, so this one sync is what brings
        // the client up to date.
        achSystem.SendFullSync(player);
        return result;
    }

    /// <summary>
    /// Unlocks rune and runelevel achievements whose threshold the player already
    /// meets from their persisted rune state.
    ///
    /// trigger=rune counts owned runes matching the trigger code, trigger=runelevel
    /// uses the highest level among them. The trigger code may be a comma list;
    /// triggerExtra may carry an "attunement:type" gate (a trailing "*" matches a prefix).
    /// </summary>
    private static void BackfillFromRunes(IServerPlayer player, ICoreServerAPI sapi, AchievementSystem achSystem, BackfillResult result)
    {
        RuneSystem runeSystem = sapi.ModLoader.GetModSystem<RuneSystem>(true);
        // A missing rune system, or a player with no rune entries, ends the pass before any
        // definition is read.
        if (runeSystem == null) return;
        RuneState state = runeSystem.GetPlayerState(player);
        if (state?.Unlocked == null || state.Unlocked.Count == 0) return;

        foreach (AchievementDef def in achSystem.AchievementRegistry.Values)
        {
            bool isRune = string.Equals(def.triggerEvent, "rune", System.StringComparison.OrdinalIgnoreCase);
            bool isRuneLevel = string.Equals(def.triggerEvent, "runelevel", System.StringComparison.OrdinalIgnoreCase);
            if (!isRune && !isRuneLevel) continue;
            if (achSystem.IsUnlocked(player, def.id) && !def.repeatable) continue;
            // These gates use the same rule as IsBossKillBackfillable: stored rune state cannot
            // satisfy context-dependent requirements.
            if (def.requireSolo || def.requireMinGroupSize > 0 || def.requireMaxFightMinutes > 0) continue;
            if (def.requireTags != null && def.requireTags.Count > 0) continue;
            if (def.requireNoTags != null && def.requireNoTags.Count > 0) continue;
            if (def.conditions != null && def.conditions.Count > 0) continue;

            int ownedCount = 0;
            int highestLevel = 0;
            foreach (string runeId in state.Unlocked.Keys)
            {
                // Entries that IsOwned rejects are neither counted nor used for the level.
                if (!RuneProgressExtensions.IsOwned(state.Unlocked, runeId)) continue;
                if (!RuneCodeMatches(def.triggerCode, runeId)) continue;
                if (!RuneExtraMatches(def.triggerExtra, runeId, runeSystem)) continue;
                ownedCount++;
                int level = state.GetLevel(runeId);
                if (level > highestLevel) highestLevel = level;
            }
            if (ownedCount == 0) continue;

            // For example, three matching owned runes at levels 1, 4 and 2 give a progress of 3
            // for "rune" and 4 for "runelevel".
            int progress = isRuneLevel ? highestLevel : ownedCount;
            if (def.tiers != null && def.tiers.Count > 0)
            {
                int highestReached = -1;
                for (int i = def.tiers.Count - 1; i >= 0; i--)
                {
                    if (progress >= def.tiers[i].threshold)
                    {
                        highestReached = i;
                        break;
                    }
                }
                if (highestReached < 0) continue;
                if (highestReached > achSystem.GetReachedTier(player, def.id))
                {
                    achSystem.AdminUnlock(player, def.id, true);
                    result.Unlocked.Add(def.id);
                    result.TieredUp.Add(def.id);
                }
            }
            else if (def.threshold > 0)
            {
                if (progress >= def.threshold)
                {
                    achSystem.AdminUnlock(player, def.id, true);
                    result.Unlocked.Add(def.id);
                }
                else
                {
                    result.Progressed.Add((def.id, progress));
                }
            }
            else
            {
                achSystem.AdminUnlock(player, def.id, true);
                result.Unlocked.Add(def.id);
            }
        }
    }

    /// <summary>
    /// Blank inputs never match. Otherwise a "*" entry, an exact id or a ":"-suffix of the rune id
    /// matches.
    /// </summary>
    private static bool RuneCodeMatches(string triggerCode, string runeId)
    {
        if (string.IsNullOrWhiteSpace(triggerCode) || string.IsNullOrWhiteSpace(runeId)) return false;
        if (triggerCode == "*") return true;
        foreach (string raw in triggerCode.Split(',', System.StringSplitOptions.RemoveEmptyEntries))
        {
            string code = raw.Trim();
            if (string.IsNullOrEmpty(code)) continue;
            if (code == "*"
                || runeId.Equals(code, System.StringComparison.OrdinalIgnoreCase)
                || runeId.EndsWith(":" + code, System.StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// A blank gate passes every rune. Otherwise the rune must be registered, and its attunement
    /// and type form a composite that defaults to "neutral" and "shard". For example, "fire:*"
    /// matches the prefix "fire:".
    /// </summary>
    private static bool RuneExtraMatches(string triggerExtra, string runeId, RuneSystem runeSystem)
    {
        if (string.IsNullOrWhiteSpace(triggerExtra)) return true;
        if (!runeSystem.Registry.TryGetValue(runeId, out RuneDef rune) || rune == null) return false;
        string attunement = string.IsNullOrWhiteSpace(rune.Attunement) ? "neutral" : rune.Attunement;
        string type = string.IsNullOrWhiteSpace(rune.Type) ? "shard" : rune.Type;
        string composite = attunement + ":" + type;
        if (triggerExtra.EndsWith("*"))
        {
            string prefix = triggerExtra.Substring(0, triggerExtra.Length - 1);
            return composite.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase);
        }
        return string.Equals(triggerExtra, composite, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Back-fills the "collect" event family from reputation ranks the player
    /// has already reached: each reached rank's reward icon item code counts as
    /// collected. Idempotent: skips achievements already unlocked.
    /// </summary>
    private static void BackfillCollectFromReputation(IServerPlayer player, ICoreServerAPI sapi, AchievementSystem achSystem, BackfillResult result)
    {
        ReputationSystem repSystem = sapi.ModLoader.GetModSystem<ReputationSystem>(true);
        if (repSystem == null) return;

        System.Collections.Generic.HashSet<string> earned = CollectEarnedReputationItemCodes(player, repSystem);
        if (earned.Count == 0) return;

        foreach (AchievementDef def in achSystem.AchievementRegistry.Values)
        {
            if (!string.Equals(def.triggerEvent, "collect", System.StringComparison.OrdinalIgnoreCase)) continue;
            if (achSystem.IsUnlocked(player, def.id) && !def.repeatable) continue;
            // Only definitions with no counter and no gates qualify, because an earned reputation
            // icon is a yes/no fact.
            if (def.threshold > 0 || (def.tiers != null && def.tiers.Count > 0)
                || (def.conditions != null && def.conditions.Count > 0)
                || def.requireSolo || def.requireMinGroupSize > 0 || def.requireMaxFightMinutes > 0
                || (def.requireNoTags != null && def.requireNoTags.Count > 0)
                || (def.requireTags != null && def.requireTags.Count > 0)) continue;
            // Wildcard or blank codes are skipped, so they never unlock merely because some
            // reputation reward exists.
            if (string.IsNullOrWhiteSpace(def.triggerCode) || def.triggerCode == "*") continue;
            if (MatchesAnyItemCode(def.triggerCode, earned))
            {
                achSystem.AdminUnlock(player, def.id, true);
                result.Unlocked.Add(def.id);
            }
        }
    }

    private static System.Collections.Generic.HashSet<string> CollectEarnedReputationItemCodes(IServerPlayer player, ReputationSystem repSystem)
    {
        var codes = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // A player without an entity or attributes yields an empty set, which ends the reputation
        // pass.
        if (player?.Entity?.WatchedAttributes == null) return codes;
        CollectEarnedItemCodesFromDefinitions(player, repSystem, repSystem.GetAllNpcIds(), ReputationScope.Npc, codes);
        CollectEarnedItemCodesFromDefinitions(player, repSystem, repSystem.GetAllFactionIds(), ReputationScope.Faction, codes);
        return codes;
    }

    private static void CollectEarnedItemCodesFromDefinitions(IServerPlayer player, ReputationSystem repSystem, System.Collections.Generic.IEnumerable<string> ids, ReputationScope scope, System.Collections.Generic.HashSet<string> earned)
    {
        foreach (string id in ids)
        {
            if (string.IsNullOrWhiteSpace(id)) continue;
            ReputationDefinition def = scope == ReputationScope.Npc
                ? repSystem.GetNpcDefinition(id) : repSystem.GetFactionDefinition(id);
            if (def?.ranks == null || def.ranks.Count == 0) continue;
            // The reputation value is read once per definition and then compared against each
            // rank's minimum.
            int value = repSystem.GetReputationValue(player, scope, id);
            foreach (ReputationRank rank in def.ranks)
            {
                if (rank == null) continue;
                // Eligibility = the player has reached the rank, independent of
                // whether its reward was claimed.
                if (string.IsNullOrWhiteSpace(rank.rewardAction)) continue;
                if (value < rank.min) continue;
                // Only ranks whose reward action yields a non-blank icon item code add anything to
                // the set.
                string icon = ReputationSystem.TryGetIconItemCodeFromRewardAction(rank.rewardAction);
                if (!string.IsNullOrWhiteSpace(icon)) earned.Add(icon);
            }
        }
    }

    /// <summary>
    /// True when any comma-separated entry in <paramref name="triggerCode"/>
    /// matches an earned item code (exact, or a namespaced ":"-suffix match).
    /// </summary>
    private static bool MatchesAnyItemCode(string triggerCode, System.Collections.Generic.HashSet<string> itemCodes)
    {
        if (string.IsNullOrWhiteSpace(triggerCode) || itemCodes == null || itemCodes.Count == 0) return false;
        foreach (string raw in triggerCode.Split(',', System.StringSplitOptions.RemoveEmptyEntries))
        {
            string code = raw.Trim();
            if (string.IsNullOrWhiteSpace(code)) continue;
            // The set uses a case-insensitive comparer, so this exact lookup ignores case. The
            // loop below adds the ":"-suffix match.
            if (itemCodes.Contains(code)) return true;
            foreach (string earnedCode in itemCodes)
            {
                if (earnedCode.Equals(code, System.StringComparison.OrdinalIgnoreCase)
                    || earnedCode.EndsWith(":" + code, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// This returns the number of non-null players processed. The individual results are not kept.
    /// </summary>
    public static int RunForAllOnline(ICoreServerAPI sapi)
    {
        int count = 0;
        foreach (IServerPlayer? player in QuestOnlinePlayers.All)
        {
            IServerPlayer? p = player;
            if (p == null) continue;
            Run(p, sapi);
            count++;
        }
        return count;
    }

    private static bool MatchesCompletedQuest(string? triggerCode, System.Collections.Generic.HashSet<string> completedQuests)
    {
        if (string.IsNullOrEmpty(triggerCode)) return false;
        // A wildcard, whether alone or as a list entry, is satisfied by any completed quest at
        // all.
        if (triggerCode == "*") return completedQuests.Count > 0;
        // Quest triggers may list several accepted quest ids separated by commas.
        string[] codes = triggerCode.Split(',', System.StringSplitOptions.RemoveEmptyEntries);
        foreach (string rawCode in codes)
        {
            string code = rawCode.Trim();
            if (string.IsNullOrEmpty(code)) continue;
            if (code == "*") return completedQuests.Count > 0;
            if (completedQuests.Contains(code)) return true;
            foreach (string id in completedQuests)
            {
                if (id.Equals(code, System.StringComparison.OrdinalIgnoreCase) ||
                    id.EndsWith(":" + code, System.StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// This counts completed ids per code, so an id matching two entries counts twice. For example,
    /// "a,b" against {"x:a","b"} gives 2. A "*" uses the stored completion total instead of the set
    /// size.
    /// </summary>
    private static int ComputeQuestProgress(string? triggerCode, System.Collections.Generic.HashSet<string> completedQuests, int totalCompletions)
    {
        if (string.IsNullOrEmpty(triggerCode)) return 0;
        if (triggerCode == "*") return totalCompletions;
        int progress = 0;
        string[] codes = triggerCode.Split(',', System.StringSplitOptions.RemoveEmptyEntries);
        foreach (string rawCode in codes)
        {
            string code = rawCode.Trim();
            if (string.IsNullOrEmpty(code)) continue;
            if (code == "*") { progress += totalCompletions; continue; }
            foreach (string id in completedQuests)
            {
                if (id.Equals(code, System.StringComparison.OrdinalIgnoreCase) ||
                    id.EndsWith(":" + code, System.StringComparison.OrdinalIgnoreCase)) progress++;
            }
        }
        return progress;
    }
}
