/*
 * Supplies a shop with player-specific data by forwarding to the progression, reputation, pity,
 * case-progression and quest mod systems, and optionally to an encounter shop progression created
 * lazily from the encounter id. Currency, purchase and timestamp calls go straight to progression
 * and fall back to 0, false or a no-op when it is not loaded or the key is blank. Reputation is
 * the maximum of up to three sources. Rank lookups prefer the encounter before using the NPC
 * reputation definition for the shop's reputation key. Completed-quest counts read the player's
 * quest data, and the timed path may build and store a history attribute on the player entity the
 * first time it runs.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using ArcanumLib.Progression;
using VsQuest.Services;
using VsQuest.Systems.Reputation;
using VsQuest.Systems.Progression;

namespace VsQuest.Systems.Shop
{
    /// <summary>
    /// Generic IShopContextProvider backed by PlayerProgressionSystem for reputation/shards/purchases
    /// and optionally by an IEncounterShopProgression for encounter-specific systems (pity, progressive
    /// modifiers, per-encounter stats, rank overrides, global records).
    ///
    /// If the encounter id is empty, the encounter resolver never looks up a system and all the
    /// encounter accessors return empty/zero defaults.
    /// </summary>
    public class GenericShopContextProvider : IShopContextProvider
    {
        private readonly ICoreServerAPI sapi;
        private readonly ShopConfig shop;
        private readonly PlayerProgressionSystem progression;
        private readonly ReputationSystem reputationSystem;
        private readonly string encounterId;
        /// <summary>
        /// Cached encounter progression. It is only set to a non-null result, so a lookup that
        /// fails is retried on every later call.
        /// </summary>
        private IEncounterShopProgression encounter;

        /// <summary>
        /// Progression and reputation systems are looked up once here. If either is not loaded, or
        /// sapi is null, the field stays null and the dependent accessors return their defaults.
        /// </summary>
        public GenericShopContextProvider(ICoreServerAPI sapi, ShopConfig shop, string encounterId = null)
        {
            this.sapi = sapi;
            this.shop = shop;
            this.encounterId = encounterId;

            // Get progression system for player data access
            progression = sapi?.ModLoader?.GetModSystem<PlayerProgressionSystem>(true);
            reputationSystem = sapi?.ModLoader?.GetModSystem<ReputationSystem>(true);
        }

        /// <summary>
        /// Returns the cached encounter, or asks the encounter runner to create one for
        /// encounterId. Returns null when the id is blank or the runner is not loaded.
        /// </summary>
        private IEncounterShopProgression ResolveEncounter()
        {
            if (encounter != null) return encounter;
            if (string.IsNullOrWhiteSpace(encounterId)) return null;
            var runner = sapi?.ModLoader?.GetModSystem<EncounterRunnerSystem>(true);
            if (runner == null) return null;
            encounter = runner.TryCreateEncounterShopProgression(encounterId);
            return encounter;
        }

        /// <summary>
        /// Each source is consulted only when it is available, and the NPC source also needs the
        /// player's entity to be present. With no source the result is 0. Example: NPC value 20,
        /// encounter 35 and progression 10 give 35.
        /// </summary>
        public int GetReputation(string playerUid)
        {
            int reputation = 0;

            if (reputationSystem != null && !string.IsNullOrWhiteSpace(shop?.reputationKey)
                && !string.IsNullOrWhiteSpace(playerUid))
            {
                IPlayer player = sapi?.World?.PlayerByUid(playerUid);
                if (player?.Entity != null)
                {
                    reputation = reputationSystem.GetReputationValue(player, ReputationScope.Npc, shop.reputationKey);
                }
            }

            // An encounter may hold its own reputation value; the higher value wins.
            var enc = ResolveEncounter();
            if (enc != null)
            {
                int encReputation = enc.GetReputation(playerUid);
                if (encReputation > reputation)
                {
                    reputation = encReputation;
                }
            }

            // The progression store is checked last and, like the encounter value, replaces the
            // running value only when it is strictly higher.
            if (progression != null && !string.IsNullOrWhiteSpace(shop?.reputationKey))
            {
                int fallbackReputation = progression.GetReputation(playerUid, shop.reputationKey);
                if (fallbackReputation > reputation)
                {
                    reputation = fallbackReputation;
                }
            }

            return reputation;
        }

        public int GetCurrency(string playerUid, string currencyKey)
        {
            if (progression == null || string.IsNullOrWhiteSpace(currencyKey))
                return 0;
            return progression.GetCurrency(playerUid, currencyKey);
        }

        /// <summary>
        /// Returns false without spending when progression is missing or the key is blank.
        /// Otherwise the result comes from progression.
        /// </summary>
        public bool SpendCurrency(string playerUid, string currencyKey, int amount)
        {
            if (progression == null || string.IsNullOrWhiteSpace(currencyKey))
                return false;
            return progression.SpendCurrency(playerUid, currencyKey, amount);
        }

        public void RefundCurrency(string playerUid, string currencyKey, int amount)
        {
            if (progression == null || string.IsNullOrWhiteSpace(currencyKey))
                return;
            progression.RefundCurrency(playerUid, currencyKey, amount);
        }

        public int GetPurchaseCount(string playerUid, string itemCode)
        {
            if (progression == null || string.IsNullOrWhiteSpace(itemCode))
                return 0;
            return progression.GetPurchaseCount(playerUid, itemCode);
        }

        public void RecordPurchase(string playerUid, string itemCode)
        {
            if (progression == null || string.IsNullOrWhiteSpace(itemCode))
                return;
            progression.RecordPurchase(playerUid, itemCode);
        }

        public void ResetPurchase(string playerUid, string itemCode)
        {
            if (progression == null || string.IsNullOrWhiteSpace(itemCode))
                return;
            progression.ResetPurchase(playerUid, itemCode);
        }

        /// <summary>
        /// A loaded global pity system takes precedence. The encounter's provider is used only when
        /// none is found, and the result may be null.
        /// </summary>
        public IPityProvider GetPityProvider()
        {
            var global = sapi?.ModLoader?.GetModSystem<VsQuest.Systems.Progression.PitySystem>(true) as IPityProvider;
            return global ?? ResolveEncounter()?.PityProvider;
        }

        public VsQuest.Systems.Progression.CaseProgressionSystem GetCaseProgressionSystem()
        {
            return sapi?.ModLoader?.GetModSystem<VsQuest.Systems.Progression.CaseProgressionSystem>(true)
                ?? ResolveEncounter()?.CaseProgression;
        }

        /// <summary>
        /// These values come only from the encounter. Without an encounter they are an empty string
        /// or 0.
        /// </summary>
        public string GetProgressiveBuffText(string playerUid) => ResolveEncounter()?.GetProgressiveBuffText(playerUid) ?? "";
        public string GetActiveModifierNameKey(string playerUid) => ResolveEncounter()?.GetActiveModifierNameKey(playerUid) ?? "";
        public int GetTotalKillCount(string playerUid) => ResolveEncounter()?.GetTotalKillCount(playerUid) ?? 0;

        /// <summary>
        /// A non-blank encounter rank name wins. Otherwise it returns the rank lang key for the
        /// reputation from GetReputation, or an empty string when the shop's key has no NPC
        /// definition.
        /// </summary>
        public string GetRankName(string playerUid)
        {
            var enc = ResolveEncounter();
            if (enc != null)
            {
                string encRank = enc.GetPlayerRankName(playerUid);
                if (!string.IsNullOrWhiteSpace(encRank)) return encRank;
            }

            var rep = reputationSystem?.GetNpcDefinition(shop?.reputationKey);
            if (rep == null)
            {
                return "";
            }

            return reputationSystem.GetRankLangKey(rep, GetReputation(playerUid)) ?? "";
        }

        /// <summary>
        /// When the result comes from the NPC definition, the second element is the next rank's
        /// reputation minimum, not a kill count.
        /// </summary>
        public (string NextRank, int RequiredKills)? GetNextRankInfo(string playerUid)
        {
            int rep = GetReputation(playerUid);

            // Encounter provides its own next rank (overrides shop config ranks)
            var enc = ResolveEncounter();
            var encRank = enc?.GetNextRankInfo(rep);
            if (encRank.HasValue) return encRank;

            var npcRepDef = reputationSystem?.GetNpcDefinition(shop?.reputationKey);
            if (npcRepDef?.ranks == null || npcRepDef.ranks.Count == 0)
            {
                return null;
            }

            // Ranks are walked in ascending min order, and the first whose min exceeds the current
            // reputation is the next one. Example: mins 0, 50 and 100 with reputation 60 return
            // the rank with min 100. Reputation at or above the highest min yields null.
            foreach (var rank in System.Linq.Enumerable.OrderBy(npcRepDef.ranks, r => r.min))
            {
                if (rank == null) continue;
                if (rep < rank.min)
                {
                    return (rank.rankLangKey, rank.min);
                }
            }

            return null;
        }

        public List<string> GetPlayerStats(string playerUid) => ResolveEncounter()?.GetPlayerStats(playerUid) ?? new List<string>();
        public List<string> GetGlobalRecords() => ResolveEncounter()?.GetGlobalRecords() ?? new List<string>();

        /// <summary>
        /// A cutoff of 0 selects the untimed path, so every recorded completion counts.
        /// </summary>
        public int GetCompletedQuestCount(string playerUid, string[] questIds)
        {
            return GetCompletedQuestCountSince(playerUid, questIds, 0);
        }

        /// <summary>
        /// Returns 0 when no ids are given, when the quest system is not loaded, or when
        /// QuestOnlinePlayers does not find the player.
        /// </summary>
        public int GetCompletedQuestCountSince(string playerUid, string[] questIds, long sinceMs)
        {
            if (questIds == null || questIds.Length == 0) return 0;

            var questSystem = sapi?.ModLoader?.GetModSystem<QuestSystem>(true);
            var player = QuestOnlinePlayers.GetByUid(playerUid);
            if (questSystem == null || player == null) return 0;

            // Quest ids are matched case-insensitively.
            var idSet = new HashSet<string>(questIds, System.StringComparer.OrdinalIgnoreCase);

            if (sinceMs > 0)
            {
                // Timestamp-aware check uses the completion history list,
                // rebuilt from the legacy parallel pair on demand.
                var history = GetOrCreateHistory(player, questSystem);
                return CountHistorySince(history, idSet, sinceMs, questSystem.NormalizeQuestId);
            }

            // Without a cutoff, it counts entries of the player's normalized completed-id list
            // that are in the set. Each repeat of an id in that list is counted again.
            var normalized = questSystem.GetNormalizedCompletedQuestIds(player);
            if (normalized == null || normalized.Length == 0) return 0;

            int count = 0;
            foreach (var raw in normalized)
            {
                if (!string.IsNullOrWhiteSpace(raw) && idSet.Contains(raw))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Counts history entries whose quest id is in <paramref name="idSet"/> and
        /// whose completion timestamp (milliseconds, in "id|timestamp" form) is &gt;= sinceMs.
        /// </summary>
        internal static int CountHistorySince(IEnumerable<string> history, ISet<string> idSet, long sinceMs, System.Func<string, string> normalize = null)
        {
            if (history == null || idSet == null) return 0;

            int count = 0;
            foreach (var raw in history)
            {
                // LastIndexOf lets the id itself contain '|'. Null entries, entries without a
                // separator and entries whose separator is at index 0 are skipped. Example:
                // "a|b|1700" gives the id "a|b" and the timestamp 1700.
                int split = raw?.LastIndexOf('|') ?? -1;
                if (split <= 0) continue;

                string rawQuestId = raw.Substring(0, split);
                // Match either the raw or the normalized form.
                if (!idSet.Contains(rawQuestId) && (normalize == null || !idSet.Contains(normalize(rawQuestId))))
                {
                    continue;
                }

                // Unparsable timestamps are skipped, and the cutoff is inclusive.
                if (long.TryParse(raw.Substring(split + 1), out long ts) && ts >= sinceMs)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Converts the legacy parallel arrays into "id|timestamp" entries, skipping empty ids
        /// and non-positive or unparsable timestamps.
        /// </summary>
        internal static string[] BuildHistoryFromLegacy(string[] rawCompleted, string[] rawTs, System.Func<string, string> normalize = null)
        {
            rawCompleted ??= System.Array.Empty<string>();
            rawTs ??= System.Array.Empty<string>();

            // Only indices present in both arrays are paired, so surplus entries in the longer
            // array are dropped. Example: ids [a, b, c] with timestamps [5, 0] yield ["a|5"],
            // because b's timestamp is not positive and c has no pair.
            int count = System.Math.Min(rawCompleted.Length, rawTs.Length);
            var list = new List<string>();
            for (int i = 0; i < count; i++)
            {
                string rawId = rawCompleted[i];
                if (string.IsNullOrWhiteSpace(rawId)) continue;
                if (!long.TryParse(rawTs[i], out long ts) || ts <= 0) continue;
                // The id is normalized when a normalizer is given. The timestamp is written back
                // as parsed, so forms such as "005" are stored as 5.
                list.Add((normalize?.Invoke(rawId) ?? rawId) + "|" + ts);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Returns the stored history array if one exists, even an empty one. Otherwise it builds
        /// the array from the two legacy arrays, stores it in the entity's watched attributes and
        /// marks the path dirty so the change is sent as an attribute update. After that first
        /// write, later calls return the stored array and no longer read the legacy arrays.
        /// </summary>
        internal static string[] GetOrCreateHistory(IPlayer player, QuestSystem questSystem)
        {
            var tree = player?.Entity?.WatchedAttributes;
            if (tree == null) return System.Array.Empty<string>();

            var history = tree.GetStringArray("brinevan:playercompletedhistory", null);
            if (history != null) return history;

            history = BuildHistoryFromLegacy(
                tree.GetStringArray("brinevan:playercompleted", new string[0]),
                tree.GetStringArray("brinevan:playercompletedts", new string[0]),
                questSystem != null ? questSystem.NormalizeQuestId : null);
            tree.SetStringArray("brinevan:playercompletedhistory", history);
            tree.MarkPathDirty("brinevan:playercompletedhistory");
            return history;
        }

        /// <summary>
        /// Returns 0 only when progression is not loaded. Unlike the other purchase methods, a
        /// blank item code is passed through unchecked.
        /// </summary>
        public long GetLastPurchaseTimestamp(string playerUid, string itemCode) =>
            progression?.GetLastPurchaseTimestamp(playerUid, itemCode) ?? 0L;
    }
}
