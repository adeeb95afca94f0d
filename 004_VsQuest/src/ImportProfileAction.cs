using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using ArcanumLib.Data;
using VsQuest.Achievements;
using VsQuest.Systems.Database;
using VsQuest.Systems.Reputation;

namespace VsQuest;

/// <summary>
/// "importprofile" quest action: imports a player's profile from the shared
/// database — boss kill counts and completed quests — and runs the achievement
/// backfill.
///
/// The DB fetch runs off the main thread via Task.Run, then hops back to the main
/// thread for the actual mutations. Runs once per player via a persisted
/// WatchedAttributes flag.
/// </summary>
public class ImportProfileAction : IQuestAction
{
    /// <summary>
    /// Stored in WatchedAttributes. Once true, every later call only sends the already-done
    /// message.
    /// </summary>
    private const string ImportedFlagKey = "brinevan:profile-imported";

    // PlayerUIDs with a DB-fetch task currently in flight. Guards against the action
    // firing twice before the imported flag is written, which would otherwise race two
    // identical imports. Entries are removed once the fetch completes.
    private static readonly ConcurrentDictionary<string, byte> inFlight =
        new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

    /// <summary>
    /// Checks run in order: imported flag, achievement system, then DB sync enabled. Each failure
    /// sends a chat message and returns before the in-flight slot is claimed.
    /// </summary>
    public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer byPlayer, string[] args)
    {
        if (sapi == null || byPlayer?.Entity?.WatchedAttributes == null) return;

        if (byPlayer.Entity.WatchedAttributes.GetBool(ImportedFlagKey, false))
        {
            byPlayer.SendMessage(GlobalConstants.GeneralChatGroup,
                LocalizationUtils.GetSafe("brinevan:import-profile-already-done"), EnumChatType.CommandSuccess);
            return;
        }

        AchievementSystem achSystem = sapi.ModLoader.GetModSystem<AchievementSystem>();
        if (achSystem == null)
        {
            byPlayer.SendMessage(GlobalConstants.GeneralChatGroup,
                LocalizationUtils.GetSafe("brinevan:import-profile-no-ach-system"), EnumChatType.CommandSuccess);
            return;
        }

        VsQuestSyncService dbSync = achSystem.DbSyncService;
        if (dbSync == null || !dbSync.IsEnabled)
        {
            byPlayer.SendMessage(GlobalConstants.GeneralChatGroup,
                LocalizationUtils.GetSafe("brinevan:import-profile-db-disabled"), EnumChatType.CommandSuccess);
            return;
        }

        string playerUid = byPlayer.PlayerUID;

        // Claim the in-flight slot synchronously, before launching the task. If a fetch
        // for this player is already running, bail rather than spawning a second import.
        if (!inFlight.TryAdd(playerUid, 0)) return;

        // Execute returns at once. The player gets feedback only when the main-thread callback
        // runs.
        Task.Run(async () =>
        {
            DbPlayerData fetched = null;
            bool failed = false;
            try
            {
                // A null result is not a failure; it reaches CompleteImport and produces the
                // not-found message.
                fetched = await dbSync.FetchPlayerDataAsync(playerUid);
            }
            catch (Exception ex)
            {
                failed = true;
                QuestLog.Error("quests/quest-events",
                    "[ImportProfile] Failed to fetch DB data for {0} ({1}): {2}",
                    byPlayer.PlayerName, playerUid, ex);
            }

            // Hop back to the main thread for the game-state mutations.
            sapi.Event.EnqueueMainThreadTask(() =>
            {
                // The slot is released first, whatever the outcome. After a failed fetch or
                // not-found the flag stays unset, so the action can be triggered again.
                inFlight.TryRemove(playerUid, out _);

                // Exceptions are logged rather than propagated into the main-thread task queue. If
                // one is thrown before the flag is written, the flag stays unset.
                try
                {
                    CompleteImport(sapi, byPlayer, fetched, failed);
                }
                catch (Exception ex)
                {
                    QuestLog.Error("quests/quest-events",
                        "[ImportProfile] Import failed for {0} ({1}): {2}",
                        byPlayer.PlayerName, playerUid, ex);
                }
            }, "brinevan-import-profile");
        });
    }

    private static void CompleteImport(ICoreServerAPI sapi, IServerPlayer byPlayer,
        DbPlayerData data, bool failed)
    {
        // The player may have left while the fetch ran. In that case nothing is imported, and the
        // in-flight slot has already been freed.
        if (byPlayer?.Entity?.WatchedAttributes == null) return;

        if (failed)
        {
            byPlayer.SendMessage(GlobalConstants.GeneralChatGroup,
                LocalizationUtils.GetSafe("brinevan:import-profile-fetch-failed"), EnumChatType.CommandSuccess);
            return;
        }

        if (data == null)
        {
            byPlayer.SendMessage(GlobalConstants.GeneralChatGroup,
                LocalizationUtils.GetSafe("brinevan:import-profile-not-found"), EnumChatType.CommandSuccess);
            return;
        }

        // Re-check the flag inside the callback: a re-trigger between the DB fetch
        // being issued and this callback landing could have already imported.
        if (byPlayer.Entity.WatchedAttributes.GetBool(ImportedFlagKey, false)) return;

        QuestLog.Info("quests/quest-events",
            "[ImportProfile] Fetched for {0} ({1}): {2} boss kills entries, {3} completed quests entries",
            byPlayer.PlayerName, byPlayer.PlayerUID, data.BossKills.Count, data.CompletedQuests.Count);
        foreach (DbBossKillEntry raw in data.BossKills)
            QuestLog.Info("quests/quest-events",
                "[ImportProfile] BossKill entry: bossKey='{0}', killCount={1}", raw.BossKey, raw.KillCount);

        // Backfill runs last, after both imports have written their data.
        int bossKillsImported = ImportBossKills(sapi, byPlayer, data);
        int questsImported = ImportQuests(byPlayer, data);
        int backfilled = RunBackfill(sapi, byPlayer);

        // Persist the one-shot flag last, so a failure mid-import lets it run again.
        byPlayer.Entity.SetAndMarkDirty(ImportedFlagKey, true);

        string summary = LocalizationUtils.GetSafe("brinevan:import-profile-success",
            bossKillsImported.ToString(), questsImported.ToString());
        // The backfill sentence is appended only when at least one achievement was unlocked.
        if (backfilled > 0)
            summary += " " + LocalizationUtils.GetSafe("brinevan:import-profile-backfill",
                backfilled.ToString());
        byPlayer.SendMessage(GlobalConstants.GeneralChatGroup, summary, EnumChatType.CommandSuccess);

        QuestLog.Info("quests/quest-events",
            "[ImportProfile] {0} for {1}: imported {2} boss kills, {3} quests, {4} achievements",
            byPlayer.PlayerName, byPlayer.PlayerUID, bossKillsImported, questsImported, backfilled);
    }

    private static int ImportBossKills(ICoreServerAPI sapi, IServerPlayer player, DbPlayerData data)
    {
        // Counts entries written, not kills. Example: entries {a:3, b:0, "":2} give 1. The DB
        // count is passed through as is.
        if (data.BossKills.Count == 0) return 0;

        // Without the progression system, 0 boss kills are imported, but the import still
        // completes and the flag is set.
        PlayerProgressionSystem progression = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>();
        if (progression == null) return 0;

        int imported = 0;
        foreach (DbBossKillEntry entry in data.BossKills)
        {
            if (string.IsNullOrWhiteSpace(entry.BossKey) || entry.KillCount <= 0) continue;
            progression.SetKillCount(player.PlayerUID, entry.BossKey, entry.KillCount);
            imported++;
        }
        return imported;
    }

    private static int ImportQuests(IServerPlayer player, DbPlayerData data)
    {
        if (data.CompletedQuests.Count == 0) return 0;

        const string key = "brinevan:playercompleted";
        System.Collections.Generic.List<string> existing =
            player.Entity.WatchedAttributes.GetStringArray(key, System.Array.Empty<string>())?.ToList()
            ?? new System.Collections.Generic.List<string>();
        // Dedup is case-insensitive, both against existing entries and within the DB list;
        // existing casing is kept. Example: existing ["Q1"] and DB ["q1","q2","q2"] add "q2" once,
        // so imported = 1.
        var seen = new System.Collections.Generic.HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);

        int imported = 0;
        foreach (string questId in data.CompletedQuests)
        {
            if (!seen.Add(questId)) continue;
            existing.Add(questId);
            imported++;
        }

        // Nothing is written when every quest was already present.
        if (imported > 0)
        {
            player.Entity.WatchedAttributes.SetStringArray(key, existing.ToArray());
            player.Entity.WatchedAttributes.MarkPathDirty(key);

            int completedTotal = player.Entity.WatchedAttributes.GetInt("brinevan:playercompletedtotal", 0);
            // The total is only raised, never lowered. A total of 10 with 7 ids stays 10; a total
            // of 3 with 7 ids becomes 7.
            if (completedTotal < existing.Count)
            {
                player.Entity.WatchedAttributes.SetInt("brinevan:playercompletedtotal", existing.Count);
                player.Entity.WatchedAttributes.MarkPathDirty("brinevan:playercompletedtotal");
            }
        }

        return imported;
    }

    private static int RunBackfill(ICoreServerAPI sapi, IServerPlayer player)
    {
        BackfillResult result = AchievementBackfillService.Run(player, sapi);
        return result.Unlocked.Count;
    }
}
