/*
 * Counts each player's deaths by cause and stores the tally as one semicolon-separated string of
 * key=count pairs in the player's custom data. On the server's player-death event, Classify turns
 * the damage source into a cause key. The handler then reads the stored string through Get, parses
 * it, adds one to that key, trims the map once it passes the cap and writes the whole map back.
 * The two Get overloads read the same string for an online player or for an offline player found
 * by uid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace VsQuest.Gui.PlayerProfile
{
    /// <summary>
    /// Server ModSystem that counts player deaths by cause and persists them in
    /// the player's ServerData.CustomPlayerData.
    /// </summary>
    public class DeathCauseTracker : ModSystem
    {
        public const string DataKey = "brinevan:deathcauses";

        /// <summary>Keep the stored map small so CUSTOMPLAYERDATA doesn't balloon.</summary>
        private const int MaxCauses = 24;

        /// <summary>
        /// Assigned in StartServerSide and used only to log from the static death handler.
        /// </summary>
        private static ICoreServerAPI _sapi;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            _sapi = api;
            api.Event.PlayerDeath += OnPlayerDeath;
        }

        private static void OnPlayerDeath(IServerPlayer player, DamageSource source)
        {
            try
            {
                // Players without server data or custom data are skipped, so nothing is stored for
                // them.
                var pdd = player?.ServerData?.CustomPlayerData;
                if (pdd == null) return;

                string key = Classify(source);
                var causes = Parse(Get(player));
                // TryGetValue leaves c at 0 for an unseen key, so a new cause stores 1 and an
                // existing "fall=3" becomes 4.
                causes.TryGetValue(key, out int c);
                causes[key] = c + 1;

                // Each death adds at most one key, so this branch runs when a new key takes the
                // map from 24 to 25 entries. Take then selects the single lowest-count entry, with
                // ties kept in dictionary order because OrderBy is stable.
                if (causes.Count > MaxCauses)
                {
                    // Drop the lowest-count entries beneath the cap,
                    // but never the cause just recorded.
                    var drop = causes
                        .OrderBy(kv => kv.Value)
                        .Take(causes.Count - MaxCauses)
                        .Select(kv => kv.Key)
                        .ToList();
                    foreach (var k in drop)
                        if (k != key) causes.Remove(k);
                }

                // The stored format, for example "fall=4;player=1", is exactly what Parse reads
                // back.
                pdd[DataKey] = string.Join(";",
                    causes.Select(kv => kv.Key + "=" + kv.Value));
            }
            catch (Exception ex)
            {
                // The write above is the last step, so after any earlier exception the stored
                // string stays as it was.
                _sapi?.Logger.Warning("[DeathCauseTracker] failed to record death cause: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Returns the CUSTOMPLAYERDATA cause blob for a live player (server side).
        /// </summary>
        public static string Get(IServerPlayer player)
        {
            // A stored null value becomes an empty string, so both branches return a non-null
            // string.
            return (player?.ServerData?.CustomPlayerData is { } pdd
                    && pdd.TryGetValue(DataKey, out var raw))
                ? raw ?? ""
                : "";
        }

        /// <summary>
        /// Returns the CUSTOMPLAYERDATA blob for an offline player by uid (server side).
        /// </summary>
        public static string Get(string playerUid, ICoreServerAPI sapi)
        {
            if (string.IsNullOrWhiteSpace(playerUid) || sapi == null) return "";
            var prd = sapi.PlayerData?.GetPlayerDataByUid(playerUid);
            return (prd?.CustomPlayerData is { } pdd
                    && pdd.TryGetValue(DataKey, out var raw))
                ? raw ?? ""
                : "";
        }

        private static Dictionary<string, int> Parse(string raw)
        {
            // Keys ignore case, so "Fall=2;fall=3" parses to a single entry whose value is 3,
            // because the later entry overwrites the earlier one.
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(raw)) return map;
            foreach (var entry in raw.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                // Splitting at the last '=' keeps any earlier '=' inside the key. An eq of 0 or
                // less rejects entries with an empty key or no '='.
                int eq = entry.LastIndexOf('=');
                if (eq <= 0) continue;
                if (int.TryParse(entry.Substring(eq + 1), out int c))
                    map[entry.Substring(0, eq)] = c;
            }
            return map;
        }

        /// <summary>
        /// Buckets a damage source into a stable cause key. Entity deaths key as
        /// <c>entity:&lt;domain&gt;:&lt;path&gt;</c> so specific creatures can be named.
        /// </summary>
        public static string Classify(DamageSource ds)
        {
            if (ds == null) return "unknown";
            // CauseEntity wins, and SourceEntity is used only when CauseEntity is null.
            var cause = ds.CauseEntity ?? ds.SourceEntity;
            if (cause is EntityPlayer) return "player";
            // For example, a creature with domain "game" and path "wolf" yields
            // "entity:game:wolf". An entity whose Code is null falls through to the type checks.
            if (cause?.Code != null) return "entity:" + cause.Code.Domain + ":" + cause.Code.Path;

            // Both enums are compared by member name. Type is checked before Source, so fire-typed
            // damage counts as "fire" whatever its source is.
            string type = ds.Type.ToString();
            string src = ds.Source.ToString();
            if (type == "Fire" || type == "Heat") return "fire";
            if (type == "Poison") return "poison";
            if (type == "Hunger") return "hunger";
            if (type == "Frost") return "frost";
            if (type == "Suffocation" || src == "Drown") return "drown";
            return src switch
            {
                "Fall"      => "fall",
                "Explosion" => "explosion",
                "Void"      => "void",
                "Suicide"   => "suicide",
                "Block"     => "block",
                "Weather"   => "weather",
                _           => "unknown"
            };
        }
    }
}
