/*
 * Holds karma values from an exported database file, indexed by player UID and by player name,
 * both compared without regard to case. Load must be called before the lookups return anything. It
 * resolves the file in the ModConfig data folder and fills both dictionaries from the first table
 * entry that has a data array. A missing file or a parse error is only logged, leaving the cache
 * empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace zenvonix.Systems.Actions.Karma
{
    /// <summary>
    /// Caches old karma values loaded from ModConfig/old_karma.json.
    /// Expected format: PhpMyAdmin database export (array of table objects).
    /// </summary>
    public class OldKarmaCache
    {
        private const string FileName = "old_karma.json";

        private readonly Dictionary<string, int> _byUid = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _byName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Records that have only a name do not make the cache count as loaded.
        /// </summary>
        public bool IsLoaded => _byUid.Count > 0;
        public int Count => _byUid.Count;

        /// <summary>
        /// Load synchronously from ModConfig/old_karma.json.
        /// File format: PhpMyAdmin database export with a table entry whose data[] contains karma entries.
        /// Expected keys per entry: player_uid (string), player_name (string), karma (string).
        /// </summary>
        public void Load(ICoreAPI api)
        {
            string path;
            try
            {
                path = Path.Combine(api.GetOrCreateDataPath("ModConfig"), FileName);
            }
            catch (Exception ex)
            {
                // A failure here leaves the cache empty and is only logged.
                api.Logger.Error("[OldKarmaCache] Failed to resolve ModConfig path: {0}", ex);
                return;
            }

            if (!File.Exists(path))
            {
                api.Logger.Warning("[OldKarmaCache] File not found: {0}. Place old karma export at ModConfig/{1}.", path, FileName);
                return;
            }

            try
            {
                var json = File.ReadAllText(path);
                ParsePhpMyAdminExport(json, api);
            }
            catch (Exception ex)
            {
                api.Logger.Error("[OldKarmaCache] Failed to load {0}: {1}", path, ex);
            }
        }

        private void ParsePhpMyAdminExport(string json, ICoreAPI api)
        {
            var arr = JArray.Parse(json);

            foreach (var entry in arr)
            {
                // Any top-level entry whose type is not "table" is skipped.
                if (entry.Value<string>("type") != "table")
                    continue;

                var data = entry["data"] as JArray;
                if (data == null)
                    continue;

                int count = 0;
                foreach (var record in data)
                {
                    var uid = record.Value<string>("player_uid") ?? "";
                    var name = record.Value<string>("player_name") ?? "";
                    // Karma is read as a string. A missing value counts as 0, and an unparsable
                    // one drops the whole record from both indexes.
                    var karmaRaw = record.Value<string>("karma") ?? "0";

                    if (!int.TryParse(karmaRaw, out var karma))
                        continue;

                    // A record with both fields goes into both indexes; a later duplicate key
                    // overwrites the earlier value.
                    if (!string.IsNullOrWhiteSpace(uid))
                        _byUid[uid] = karma;
                    if (!string.IsNullOrWhiteSpace(name))
                        _byName[name] = karma;

                    // The count includes records with neither a UID nor a name, as long as their
                    // karma parsed.
                    count++;
                }

                api.Logger.Notification("[OldKarmaCache] Loaded {0} karma entries from {1}.", count, FileName);
                // Only the first table that has a data array is read; later tables are ignored.
                break;
            }
        }

        public bool TryGetByUid(string playerUid, out int karma)
            => _byUid.TryGetValue(playerUid, out karma);

        public bool TryGetByName(string playerName, out int karma)
            => _byName.TryGetValue(playerName, out karma);
    }
}
