/*
 * Imports boss kill counts from a JSON file in the server's ModData/imports folder into the player
 * progression system, as a chat command handler. HandleImport reads the file and accepts one of
 * two layouts: an array of entry objects, or an object keyed by player UID or name. Player names
 * are turned into UIDs through the online player list and then the stored player data, and each
 * positive count is passed to PlayerProgressionSystem.SetKillCount. After that, achievement
 * backfill runs for affected players who are online, and a summary is both logged and returned.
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
using VsQuest.Systems.Reputation;

namespace VsQuest
{
    public class QuestBossKillImportCommandHandler
    {
        private readonly ICoreServerAPI sapi;

        public QuestBossKillImportCommandHandler(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }

        /// <summary>
        /// Parses the whole file before counting anything. It returns an error on a missing file, a
        /// read failure, a missing progression system, malformed JSON, a root that is neither array
        /// nor object, or zero imported entries.
        /// </summary>
        public TextCommandResult HandleImport(TextCommandCallingArgs args)
        {
            // The first argument is a file name inside the imports folder. It falls back to
            // bosskills_import.json when no argument is given or the argument is empty.
            string filename = args.ArgCount > 0 ? args[0] as string : "bosskills_import.json";
            if (string.IsNullOrEmpty(filename)) filename = "bosskills_import.json";

            // If no data path is returned, the empty string makes the imports folder relative to
            // the working directory.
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
                // The full exception text, not just its message, goes back to the caller.
                return TextCommandResult.Error($"Failed to read file: {ex}");
            }

            // Checked before parsing, so a missing system means no file content is read into kill
            // counts at all.
            var progression = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>(true);
            if (progression == null) return TextCommandResult.Error("PlayerProgressionSystem not found.");

            int imported = 0;
            int skipped = 0;
            var unresolved = new List<string>();
            // Case-insensitive, so UIDs differing only by case count as one player in the summary
            // and get backfilled once.
            var affectedUids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // Malformed JSON makes Parse throw a JsonException, which is caught below and
                // reported with its message.
                using var doc = JsonDocument.Parse(json);

                // Support two formats:
                //   [{"player_uid": "...", "boss_key": "...", "kill_count": 5}, ...]
                //   {"player_uid": {"trial_nemesis_trash_a": 35, ...}, ...}
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in doc.RootElement.EnumerateArray())
                    {
                        // Non-object array items count as skipped.
                        if (item.ValueKind != JsonValueKind.Object) { skipped++; continue; }

                        string uid = GetStringProp(item, "player_uid");
                        string playerName = GetStringProp(item, "player_name");
                        string bossKey = GetStringProp(item, "boss_key");
                        // GetIntProp gives 0 for a missing, non-numeric or out-of-range value, so
                        // such entries fall into the skip check below.
                        int killCount = GetIntProp(item, "kill_count");

                        if (string.IsNullOrWhiteSpace(bossKey) || killCount <= 0)
                        {
                            skipped++;
                            continue;
                        }

                        // An explicit player_uid wins; player_name is only consulted when the UID
                        // is blank.
                        if (string.IsNullOrWhiteSpace(uid))
                        {
                            if (!string.IsNullOrWhiteSpace(playerName))
                            {
                                uid = ResolveUid(playerName);
                                if (string.IsNullOrEmpty(uid))
                                {
                                    // Unresolved names are listed separately and do not raise the
                                    // skipped count.
                                    unresolved.Add(playerName);
                                    continue;
                                }
                            }
                            else
                            {
                                skipped++;
                                continue;
                            }
                        }

                        // Duplicate entries for the same UID and boss key call SetKillCount again,
                        // and each call adds to imported.
                        progression.SetKillCount(uid, bossKey, killCount);
                        affectedUids.Add(uid);
                        imported++;
                    }
                }
                else if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (var playerProp in doc.RootElement.EnumerateObject())
                    {
                        string key = playerProp.Name;
                        string uid = key;

                        // For example, a key of "Steve" (5 characters) is looked up as a name,
                        // while a 20-character key without spaces is used directly as a UID.
                        if (!LooksLikeUid(uid))
                        {
                            uid = ResolveUid(uid);
                            if (string.IsNullOrEmpty(uid))
                            {
                                unresolved.Add(playerProp.Name);
                                continue;
                            }
                        }

                        // Name resolution runs before this check, so a bad key is still reported
                        // as unresolved. A non-object value for a resolved player is dropped
                        // without counting as skipped.
                        if (playerProp.Value.ValueKind != JsonValueKind.Object) continue;

                        foreach (var bossProp in playerProp.Value.EnumerateObject())
                        {
                            string bossKey = bossProp.Name;
                            // A value of 35 gives 35. A string "35" or a fraction such as 3.5
                            // fails the Number/TryGetInt32 test and gives 0, which is then
                            // ignored.
                            int killCount = bossProp.Value.ValueKind == JsonValueKind.Number && bossProp.Value.TryGetInt32(out var parsedCount) ? parsedCount : 0;

                            if (killCount <= 0) continue;

                            progression.SetKillCount(uid, bossKey, killCount);
                            affectedUids.Add(uid);
                            imported++;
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

            // imported rises with every SetKillCount call, so this error means nothing was
            // written.
            if (imported == 0) return TextCommandResult.Error("No valid entries to import.");

            // Backfill achievements for online players with changed kill counts
            int achievementsBackfilled = 0;
            var achievementSystem = sapi.ModLoader.GetModSystem<AchievementSystem>(true);
            if (achievementSystem != null)
            {
                // Offline players get no backfill here; only players found by
                // QuestOnlinePlayers.GetByUid are processed.
                foreach (var uid in affectedUids)
                {
                    var player = QuestOnlinePlayers.GetByUid(uid);
                    if (player == null) continue;

                    var backfillResult = new BackfillResult();
                    AchievementBackfillService.BackfillFromBossKills(player, sapi, achievementSystem, backfillResult);
                    // Each backfill fills its own BackfillResult, and only the number of newly
                    // unlocked achievements is summed.
                    achievementsBackfilled += backfillResult.Unlocked.Count;
                }
            }

            string message = $"Imported {imported} boss kill entries for {affectedUids.Count} players.";
            if (achievementsBackfilled > 0) message += $" Backfilled {achievementsBackfilled} achievements.";
            if (unresolved.Count > 0) message += $" Unresolved names: {string.Join(", ", unresolved)}.";
            if (skipped > 0) message += $" Skipped {skipped} invalid entries.";

            QuestLog.Important("system/errors", "[BossKillImport] {0}", message);
            return TextCommandResult.Success(message);
        }

        /// <summary>
        /// Returns null for a missing property or a non-string value such as a number.
        /// </summary>
        private static string GetStringProp(JsonElement obj, string name)
        {
            if (obj.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.String)
                return prop.GetString();
            return null;
        }

        private static int GetIntProp(JsonElement obj, string name)
        {
            if (obj.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out var value))
                return value;
            return 0;
        }

        /// <summary>
        /// Online players are matched first, then the last known name in stored player data. Null
        /// results when neither matches.
        /// </summary>
        private string ResolveUid(string name)
        {
            var online = QuestChatCommandRegistry.ResolvePlayerByName(sapi, name);
            if (online != null) return online.PlayerUID;

            var offline = sapi.PlayerData.GetPlayerDataByLastKnownName(name);
            return offline?.PlayerUID;
        }

        /// <summary>
        /// A heuristic: any non-blank value longer than 16 characters with no spaces is taken as a
        /// UID.
        /// </summary>
        private static bool LooksLikeUid(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && value.Length > 16 && !value.Contains(" ");
        }
    }
}
