/*
 * Pulls a player's stored progress from the database sync service and writes it into the live game
 * state: boss kill counts, completed quests and NPC reputation. ImportFromDatabase takes the sync
 * service from AchievementSystem and blocks on its async fetch. It then runs the three importers,
 * each of which counts only the entries it applied. If any prerequisite is missing, or the fetch
 * fails, it returns an all-zero result. ImportForAllOnline repeats this for every online server
 * player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Data;
using Newtonsoft.Json;
using Vintagestory.API.Server;
using VsQuest.Achievements;
using VsQuest.Services;
using VsQuest.Systems.Reputation;

namespace VsQuest.Systems.Database
{
    public static class ProfileBackfillService
    {
        /// <summary>
        /// Per-category counts of entries applied in one import; zero means nothing was applied for
        /// that category, or the import stopped early.
        /// </summary>
        public class ImportResult
        {
            public int BossKillsImported;
            public int QuestsImported;
            public int ReputationsImported;
        }

        /// <summary>
        /// The fetch is awaited synchronously, so the calling thread waits for the database round
        /// trip or timeout.
        /// </summary>
        public static ImportResult ImportFromDatabase(IServerPlayer player, ICoreServerAPI sapi)
        {
            var result = new ImportResult();

            var achievementSystem = sapi.ModLoader.GetModSystem<AchievementSystem>(true);
            if (achievementSystem == null) return result;

            var syncService = achievementSystem.DbSyncService;
            if (syncService == null || !syncService.IsEnabled) return result;

            DbPlayerData? data;
            try
            {
                data = syncService.FetchPlayerDataAsync(player.PlayerUID).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                QuestLogger.Instance?.Warning("system/database", $"[ProfileBackfillService] Failed to fetch data for {player.PlayerUID}: {ex}");
                return result;
            }

            if (data == null) return result;

            result.BossKillsImported = ImportBossKills(player, sapi, data);
            result.QuestsImported = ImportQuestCompletions(player, data);
            result.ReputationsImported = ImportNpcReputation(player, sapi, data);

            QuestLogger.Instance?.Info("system/database", $"[ProfileBackfillService] Imported for {player.PlayerName}: {result.BossKillsImported} boss kills, {result.QuestsImported} quests, {result.ReputationsImported} reputations");

            return result;
        }

        /// <summary>
        /// Counts the players processed, not the players that actually received data, so a player
        /// whose fetch failed still adds one.
        /// </summary>
        public static int ImportForAllOnline(ICoreServerAPI sapi)
        {
            int imported = 0;
            foreach (var player in QuestOnlinePlayers.All)
            {
                if (player is not IServerPlayer p) continue;
                ImportFromDatabase(p, sapi);
                imported++;
            }
            return imported;
        }

        /// <summary>
        /// Entries with a blank boss key or a kill count of zero or less are skipped. Every other
        /// entry's stored count goes to SetKillCount as it is.
        /// </summary>
        private static int ImportBossKills(IServerPlayer player, ICoreServerAPI sapi, DbPlayerData data)
        {
            if (data.BossKills.Count == 0) return 0;

            var progressionSystem = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>(true);
            if (progressionSystem == null) return 0;

            int imported = 0;
            foreach (var bossEntry in data.BossKills)
            {
                if (string.IsNullOrWhiteSpace(bossEntry.BossKey) || bossEntry.KillCount <= 0) continue;
                progressionSystem.SetKillCount(player.PlayerUID, bossEntry.BossKey, bossEntry.KillCount);
                imported++;
            }

            return imported;
        }

        /// <summary>
        /// Merges the stored quest ids into the player's completed list without case-sensitive
        /// duplicates. For example, if the list holds A, B, C and the database sends b and D, only
        /// D is appended and 1 is returned.
        /// </summary>
        private static int ImportQuestCompletions(IServerPlayer player, DbPlayerData data)
        {
            if (data.CompletedQuests.Count == 0) return 0;

            var completedAttr = player.Entity.WatchedAttributes;
            var currentCompleted = completedAttr.GetStringArray("brinevan:playercompleted", Array.Empty<string>())?.ToList() ?? new List<string>();
            // The set also catches duplicates within the database list, because a second Add of
            // the same id returns false.
            var existingSet = new HashSet<string>(currentCompleted, StringComparer.OrdinalIgnoreCase);

            int imported = 0;
            foreach (var questId in data.CompletedQuests)
            {
                if (existingSet.Add(questId))
                {
                    currentCompleted.Add(questId);
                    imported++;
                }
            }

            // The attributes are only rewritten and marked dirty when something new was added,
            // which avoids a needless sync to clients.
            if (imported > 0)
            {
                completedAttr.SetStringArray("brinevan:playercompleted", currentCompleted.ToArray());
                completedAttr.MarkPathDirty("brinevan:playercompleted");

                int currentCount = completedAttr.GetInt("brinevan:playercompletedtotal", 0);
                // The completed total is only raised to the list length, never lowered, so a
                // higher count kept elsewhere survives the import.
                if (currentCount < currentCompleted.Count)
                {
                    player.Entity.SetAndMarkDirty("brinevan:playercompletedtotal", currentCompleted.Count);
                }
            }

            return imported;
        }

        /// <summary>
        /// Uses the same PlayerProgressionSystem as the boss kill import. Entries with a blank NPC
        /// id or a reputation of zero or less are skipped.
        /// </summary>
        private static int ImportNpcReputation(IServerPlayer player, ICoreServerAPI sapi, DbPlayerData data)
        {
            if (data.NpcReputations.Count == 0) return 0;

            var reputationSystem = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>(true);
            if (reputationSystem == null) return 0;

            int imported = 0;
            foreach (var repEntry in data.NpcReputations)
            {
                if (string.IsNullOrWhiteSpace(repEntry.NpcId) || repEntry.Reputation <= 0) continue;
                reputationSystem.SetReputation(player.PlayerUID, repEntry.NpcId, repEntry.Reputation);
                imported++;
            }

            return imported;
        }
    }
}
