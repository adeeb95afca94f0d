/*
 * Admin commands that write playtime into QuestSystem. HandleSetPlaytime converts a given number
 * of hours to milliseconds for one player found by name. HandleImport reads a JSON object from an
 * imports folder under the server's ModData path and turns each property into a UID, a playtime in
 * milliseconds and an optional first-join timestamp. It then hands all playtimes to ImportPlaytime
 * in one batch and sets first-join values one at a time. Keys that LooksLikeUid accepts are used
 * as UIDs directly, and all other keys go through ResolveUid, which checks online players and then
 * last-known names in player data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class QuestPlaytimeImportCommandHandler
    {
        private readonly ICoreServerAPI sapi;
        private readonly QuestSystem questSystem;

        public QuestPlaytimeImportCommandHandler(ICoreServerAPI sapi, QuestSystem questSystem)
        {
            this.sapi = sapi;
            this.questSystem = questSystem;
        }

        /// <summary>Manually sets a single player's playtime.</summary>
        public TextCommandResult HandleSetPlaytime(TextCommandCallingArgs args)
        {
            if (args.ArgCount < 2)
                return TextCommandResult.Error("Usage: /avq setplaytime <playerName> <hours>");

            string playerName = args[0] as string;
            // No culture is passed, so the hours text is parsed using the server's current culture
            // format.
            if (!float.TryParse(args[1] as string, out float hours))
                return TextCommandResult.Error("Hours must be a number.");

            string uid = ResolveUid(playerName);
            if (string.IsNullOrEmpty(uid))
                return TextCommandResult.Error($"Player '{playerName}' not found.");

            // For example, 1.5 hours becomes 5,400,000 ms, and any fraction of a millisecond is
            // dropped by the cast.
            long ms = (long)(hours * 3600000.0f);
            questSystem.SetPlaytimeMs(uid, ms);
            return TextCommandResult.Success($"Playtime for {playerName} set to {hours:F2} hours ({ms} ms).");
        }

        /// <summary>Imports a JSON file mapping player names or UIDs to playtime.</summary>
        public TextCommandResult HandleImport(TextCommandCallingArgs args)
        {
            // Falls back to the default file name when no argument is given or when the argument
            // is empty or not a string.
            string fileName = args.ArgCount > 0 ? args[0] as string : "playtime_import.json";
            if (string.IsNullOrEmpty(fileName)) fileName = "playtime_import.json";

            string dataPath = sapi.GetOrCreateDataPath("ModData") ?? "";
            string importDir = Path.Combine(dataPath, "imports");
            // The imports folder is created if it is missing. The file name is then combined
            // exactly as given.
            Directory.CreateDirectory(importDir);
            string filePath = Path.Combine(importDir, fileName);

            if (!File.Exists(filePath))
                return TextCommandResult.Error($"File not found: {filePath}");

            string json;
            try
            {
                json = File.ReadAllText(filePath);
            }
            catch (Exception ex)
            {
                return TextCommandResult.Error($"Failed to read file: {ex}");
            }

            // Keys are compared case-insensitively, so two entries that resolve to UIDs differing
            // only in case collapse into one, and the later one wins.
            var playtimeMap = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            var firstJoinMap = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            var unresolved = new List<string>();
            int skippedZero = 0;

            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    return TextCommandResult.Error("JSON root must be an object.");

                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    string nameOrUid = prop.Name;
                    long ms = 0;
                    long? firstJoinMs = null;

                    // Three value shapes are accepted. A bare number is milliseconds. An object
                    // may carry total_hours in hours or totalMs in milliseconds. A string is
                    // parsed as hours using the invariant culture, so "2.5" becomes 9,000,000 ms.
                    // Any other shape leaves ms at 0.
                    if (prop.Value.ValueKind == JsonValueKind.Number)
                    {
                        ms = prop.Value.GetInt64();
                    }
                    else if (prop.Value.ValueKind == JsonValueKind.Object)
                    {
                        // total_hours takes precedence. If it is present but not a number, ms
                        // stays 0 and totalMs is not consulted.
                        if (prop.Value.TryGetProperty("total_hours", out var th))
                        {
                            if (th.ValueKind == JsonValueKind.Number) ms = (long)(th.GetDouble() * 3600000.0);
                        }
                        else if (prop.Value.TryGetProperty("totalMs", out var tm))
                        {
                            if (tm.ValueKind == JsonValueKind.Number) ms = tm.GetInt64();
                        }
                        // A numeric first_join_ms wins. Otherwise first_join may be a number in ms
                        // or a date string, which is converted to Unix milliseconds. A string that
                        // cannot be parsed leaves the first-join value unset.
                        if (prop.Value.TryGetProperty("first_join_ms", out var fj) && fj.ValueKind == JsonValueKind.Number)
                        {
                            firstJoinMs = fj.GetInt64();
                        }
                        else if (prop.Value.TryGetProperty("first_join", out var fj2))
                        {
                            if (fj2.ValueKind == JsonValueKind.Number)
                                firstJoinMs = fj2.GetInt64();
                            else if (fj2.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(fj2.GetString(), out var dto))
                                firstJoinMs = dto.ToUnixTimeMilliseconds();
                        }
                    }
                    else if (prop.Value.ValueKind == JsonValueKind.String)
                    {
                        if (double.TryParse(prop.Value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double hoursDouble))
                            ms = (long)(hoursDouble * 3600000.0);
                    }

                    string uid = nameOrUid;
                    // Keys that look like UIDs are used without checking that the player exists.
                    // Other keys must resolve to a player; unresolved names are reported and skip
                    // both maps.
                    if (!LooksLikeUid(nameOrUid))
                    {
                        uid = ResolveUid(nameOrUid);
                        if (string.IsNullOrEmpty(uid))
                        {
                            unresolved.Add(nameOrUid);
                            continue;
                        }
                    }

                    // Zero or negative playtime is counted as skipped, but a first-join value for
                    // the same player is still recorded.
                    if (ms > 0)
                        playtimeMap[uid] = ms;
                    else
                        skippedZero++;

                    if (firstJoinMs.HasValue)
                        firstJoinMap[uid] = firstJoinMs.Value;
                }
            }
            catch (JsonException jex)
            {
                return TextCommandResult.Error("Invalid JSON: " + jex.Message);
            }

            // The import stops here only if neither map received anything. A file with only
            // first-join data still proceeds.
            if (playtimeMap.Count == 0 && firstJoinMap.Count == 0)
                return TextCommandResult.Error("No valid entries to import.");

            // The reported playtime count is whatever ImportPlaytime returns, which can differ
            // from the number of map entries.
            int imported = questSystem.ImportPlaytime(playtimeMap);
            int fjCount = 0;
            foreach (var kv in firstJoinMap)
            {
                questSystem.SetFirstJoinMs(kv.Key, kv.Value);
                fjCount++;
            }

            string msg = $"Imported {imported} playtime entries.";
            if (fjCount > 0) msg += $" Set first join for {fjCount} players.";
            if (unresolved.Count > 0) msg += " Unresolved names: " + string.Join(", ", unresolved) + ".";
            if (skippedZero > 0) msg += $" Skipped {skippedZero} zero/invalid entries.";

            // The summary is written to the server log as well as returned to the caller.
            QuestLog.Important("system/errors", "[QuestPlaytimeImport] {0}", msg);
            return TextCommandResult.Success(msg);
        }

        private string ResolveUid(string name)
        {
            // Tries online players first, then server player data by last-known name. It returns
            // null when neither finds a match.
            var online = QuestChatCommandRegistry.ResolvePlayerByName(sapi, name);
            if (online != null) return online.PlayerUID;
            var offline = sapi.PlayerData.GetPlayerDataByLastKnownName(name);
            return offline?.PlayerUID;
        }

        private static bool LooksLikeUid(string value)
        {
            // A string counts as a UID only if it is longer than 16 characters and has no spaces,
            // so a name with a space is always resolved by name.
            return !string.IsNullOrWhiteSpace(value) && value.Length > 16 && !value.Contains(" ");
        }
    }
}
