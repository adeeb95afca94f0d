/*
 * Imports quest completions from a JSON file in ModData/imports and merges them into online
 * players' completed-quest lists, as a chat command handler. HandleImport accepts an array of
 * entry objects or an object mapping a player UID or name to an array of quest ids. It groups the
 * quest ids per resolved UID before writing anything. Each group is merged through
 * MergeCompletedQuests into the player's watched attributes, but only for players currently
 * online; others are listed and left untouched. Achievement backfill runs for online imported
 * players once any completion was added, and a summary is logged and returned.
 */
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest;
using VsQuest.Achievements;
using VsQuest.Services;

namespace VsQuest
{
    public class QuestCompletionImportCommandHandler
    {
        private readonly ICoreServerAPI sapi;

        public QuestCompletionImportCommandHandler(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }

        public TextCommandResult HandleImport(TextCommandCallingArgs args)
        {
            string filename = args.ArgCount > 0 ? args[0] as string : "quests_import.json";
            if (string.IsNullOrEmpty(filename)) filename = "quests_import.json";

            string folder = sapi.GetOrCreateDataPath("ModData") ?? "";
            string importDir = Path.Combine(folder, "imports");
            Directory.CreateDirectory(importDir);
            string filePath = Path.Combine(importDir, filename);

            if (!File.Exists(filePath))
            {
                return TextCommandResult.Error($"File not found: {filePath}");
            }

            string json;
            try
            {
                json = File.ReadAllText(filePath);
            }
            catch (Exception ex)
            {
                return TextCommandResult.Error($"Failed to read file: {ex}");
            }

            // Maps UID to a set of quest ids. Both levels ignore case, so a quest repeated in any
            // casing is stored once per player.
            var byPlayer = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            // Holds names that could not be resolved, reported as "Unresolved names".
            var skipped = new List<string>();
            try
            {
                using var doc = JsonDocument.Parse(json);

                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in doc.RootElement.EnumerateArray())
                    {
                        // Unlike the boss kill import, malformed items here are dropped silently
                        // and not counted anywhere.
                        if (item.ValueKind != JsonValueKind.Object) continue;
                        string uid = GetStringProp(item, "player_uid");
                        string playerName = GetStringProp(item, "player_name");
                        string questId = GetStringProp(item, "quest_id");

                        if (string.IsNullOrWhiteSpace(questId)) continue;

                        if (string.IsNullOrWhiteSpace(uid))
                        {
                            if (!string.IsNullOrWhiteSpace(playerName))
                            {
                                uid = ResolveUid(playerName);
                                if (string.IsNullOrEmpty(uid)) { skipped.Add(playerName); continue; }
                            }
                            else
                            {
                                continue;
                            }
                        }

                        if (!byPlayer.TryGetValue(uid, out var set))
                        {
                            set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            byPlayer[uid] = set;
                        }
                        set.Add(questId);
                    }
                }
                else if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (var playerProp in doc.RootElement.EnumerateObject())
                    {
                        string key = playerProp.Name;
                        string uid = key;

                        if (!LooksLikeUid(uid))
                        {
                            uid = ResolveUid(uid);
                            if (string.IsNullOrEmpty(uid)) { skipped.Add(playerProp.Name); continue; }
                        }

                        if (playerProp.Value.ValueKind != JsonValueKind.Array) continue;

                        // The set is created before reading the array. A player whose array holds
                        // no strings still counts toward byPlayer.Count, passes the check below,
                        // and merges 0 quests.
                        if (!byPlayer.TryGetValue(uid, out var set))
                        {
                            set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            byPlayer[uid] = set;
                        }

                        foreach (var questEl in playerProp.Value.EnumerateArray())
                        {
                            // Non-string elements such as numbers are ignored.
                            if (questEl.ValueKind == JsonValueKind.String) set.Add(questEl.GetString());
                        }
                    }
                }
                else
                {
                    return TextCommandResult.Error("JSON root must be an array or object.");
                }
            }
            catch (JsonException ex)
            {
                return TextCommandResult.Error($"Invalid JSON: {ex.Message}");
            }

            // Only an empty grouping fails here; an offline-only or nothing-new import still
            // reaches the summary.
            if (byPlayer.Count == 0) return TextCommandResult.Error("No valid entries to import.");

            int touched = 0;
            int offlineCount = 0;
            var offlineNames = new List<string>();
            foreach (var kvp in byPlayer)
            {
                var player = QuestOnlinePlayers.GetByUid(kvp.Key);
                if (player == null)
                {
                    // Records the UID, not a display name, so the "Offline (skipped)" list shows
                    // UIDs.
                    offlineNames.Add(kvp.Key);
                    continue;
                }
                int added = MergeCompletedQuests(player, kvp.Value);
                touched += added;
                // offlineCount counts players who actually gained at least one quest. It supplies
                // the player count in the summary and gates backfill.
                if (added > 0) offlineCount++;
            }

            // Backfill achievements for online imported players once any completion was merged
            int achievementsBackfilled = 0;
            var achievementSystem = sapi.ModLoader.GetModSystem<AchievementSystem>(true);
            // If every merge added 0, backfill is skipped even for online players. Once any merge
            // added a quest, every online player in the import is backfilled, including those who
            // gained nothing.
            if (achievementSystem != null && offlineCount > 0)
            {
                foreach (var kvp in byPlayer)
                {
                    var player = QuestOnlinePlayers.GetByUid(kvp.Key);
                    if (player == null) continue;

                    var backfillResult = AchievementBackfillService.Run(player, sapi);
                    achievementsBackfilled += backfillResult.Unlocked.Count;
                }
            }

            // touched is the total number of newly added quest ids across all players.
            string message = $"Imported {touched} quest completions for {offlineCount} players.";
            if (achievementsBackfilled > 0) message += $" Backfilled {achievementsBackfilled} achievements.";
            if (offlineNames.Count > 0) message += $" Offline (skipped): {string.Join(", ", offlineNames)}.";
            if (skipped.Count > 0) message += $" Unresolved names: {string.Join(", ", skipped)}.";

            QuestLog.Important("system/errors", "[QuestImport] {0}", message);
            return TextCommandResult.Success(message);
        }

        /// <summary>
        /// Appends only quest ids not already present, ignoring case, and keeps existing order. It
        /// writes back and marks dirty only when something was added. Example: stored ["a","B"]
        /// with incoming {"b","c"} adds "c", stores ["a","B","c"] and returns 1.
        /// </summary>
        private static int MergeCompletedQuests(IServerPlayer player, HashSet<string> questIds)
        {
            const string key = "brinevan:playercompleted";
            // A missing or null stored array becomes an empty list, so a player with no
            // completions starts from nothing.
            var completed = player.Entity.WatchedAttributes.GetStringArray(key, Array.Empty<string>())?.ToList()
                            ?? new List<string>();

            var existing = new HashSet<string>(completed, StringComparer.OrdinalIgnoreCase);
            int added = 0;

            foreach (var questId in questIds)
            {
                if (existing.Add(questId))
                {
                    completed.Add(questId);
                    added++;
                }
            }

            if (added > 0)
            {
                player.Entity.WatchedAttributes.SetStringArray(key, completed.ToArray());
                // Marks the key dirty so the updated watched attribute is synchronised.
                player.Entity.WatchedAttributes.MarkPathDirty(key);

                // The total is only ever raised to the list length, never lowered. A total of 10
                // with 7 listed stays 10; a total of 5 with 7 listed becomes 7.
                int total = player.Entity.WatchedAttributes.GetInt("brinevan:playercompletedtotal", 0);
                if (total < completed.Count)
                {
                    player.Entity.WatchedAttributes.SetInt("brinevan:playercompletedtotal", completed.Count);
                    player.Entity.WatchedAttributes.MarkPathDirty("brinevan:playercompletedtotal");
                }
            }

            return added;
        }

        private static string GetStringProp(JsonElement obj, string name)
        {
            if (obj.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.String)
                return prop.GetString();
            return null;
        }

        /// <summary>
        /// Tries online players first, then the stored last known name, and gives null when neither
        /// matches.
        /// </summary>
        private string ResolveUid(string name)
        {
            var online = QuestChatCommandRegistry.ResolvePlayerByName(sapi, name);
            if (online != null) return online.PlayerUID;

            var offline = sapi.PlayerData.GetPlayerDataByLastKnownName(name);
            return offline?.PlayerUID;
        }

        /// <summary>
        /// Same rule as in the boss kill import: a non-blank value over 16 characters with no
        /// spaces is treated as a UID rather than a name.
        /// </summary>
        private static bool LooksLikeUid(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && value.Length > 16 && !value.Contains(" ");
        }
    }
}
