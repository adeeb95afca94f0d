/*
 * Gives a shop one view of encounter progression by joining the ambient encounter mode, its config
 * and the player progression mod system. Reputation, rank name, pity, case progression, buff text
 * and the active modifier come from the mode. Kill counts, best times and global records come from
 * PlayerProgressionSystem, queried once per configured boss, with per-tier records stored under
 * keys of the form "bossKey:tier". When the mode, config or progression system is missing, members
 * return null, 0, "" or an empty list.
 */
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Progression;
using Vintagestory.API.Server;
using VsQuest.Systems.BossLifecycle;
using VsQuest.Systems.Progression;
using VsQuest.Systems.Reputation;
using VsQuest.Systems.Shop;

namespace VsQuest.Systems.EncounterEngine
{
    public class EncounterShopProgressionSource : IEncounterShopProgression
    {
        private readonly ICoreServerAPI sapi;
        private readonly EncounterModeConfig config;
        private readonly AmbientEncounterMode mode;
        private readonly PlayerProgressionSystem progressionSystem;

        public EncounterShopProgressionSource(ICoreServerAPI sapi, EncounterModeConfig config, AmbientEncounterMode mode)
        {
            this.sapi = sapi;
            this.config = config;
            this.mode = mode;
            // Resolved once here, so when sapi is null or the mod system is not loaded, the kill
            // and record queries below return 0 or an empty list.
            this.progressionSystem = sapi?.ModLoader?.GetModSystem<PlayerProgressionSystem>();
        }

        public IPityProvider PityProvider => mode?.GetPityProvider();
        public CaseProgressionSystem CaseProgression => mode?.GetCaseProgressionSystem();
        public int GetReputation(string playerUid) => mode?.GetPlayerReputation(playerUid) ?? 0;
        public string GetPlayerRankName(string playerUid) => mode?.GetPlayerRankName(playerUid) ?? "";

        /// <summary>
        /// Gives the lowest rank whose requiredReputation is above the current value. With ranks at
        /// 0, 100 and 500, a reputation of 100 returns the 500 rank because equal counts as
        /// reached. Returns null when no ranks are configured or the player is already at or past
        /// the highest one.
        /// </summary>
        public (string name, int minReputation)? GetNextRankInfo(int currentReputation)
        {
            if (config?.ranks == null || config.ranks.Count == 0)
                return null;

            // Sorted on every call, so the order of config.ranks does not matter; OrderBy is
            // stable, so among ranks with equal requirements the first in config wins.
            var sorted = config.ranks.OrderBy(r => r.requiredReputation).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                if (currentReputation < sorted[i].requiredReputation)
                    return (sorted[i].nameKey, sorted[i].requiredReputation);
            }
            return null;
        }

        public string GetProgressiveBuffText(string playerUid) => mode?.GetProgressiveBuffText(playerUid) ?? "";
        /// <summary>
        /// The UID is not passed on, so every player gets the same mode-wide modifier key.
        /// </summary>
        public string GetActiveModifierNameKey(string playerUid) => mode?.GetActiveModifierNameKey() ?? "";

        /// <summary>
        /// A boss entry with a blank key is skipped; two entries sharing a key each add that key's
        /// count.
        /// </summary>
        public int GetTotalKillCount(string playerUid)
        {
            if (progressionSystem == null || config?.bosses == null) return 0;
            int total = 0;
            foreach (var boss in config.bosses)
            {
                if (boss == null || string.IsNullOrWhiteSpace(boss.bossKey)) continue;
                total += progressionSystem.GetKillCount(playerUid, boss.bossKey);
            }
            return total;
        }

        /// <summary>
        /// A tiered boss gives one line per tier that has a stored best result, in ascending tier
        /// order, and each line repeats the boss-wide kill count. An untiered boss gives a line
        /// only when kills &gt; 0.
        /// </summary>
        public List<string> GetPlayerStats(string playerUid)
        {
            var result = new List<string>();
            if (config?.bosses == null || progressionSystem == null) return result;

            foreach (var boss in config.bosses)
            {
                if (boss == null || string.IsNullOrWhiteSpace(boss.bossKey)) continue;

                int kills = progressionSystem.GetKillCount(playerUid, boss.bossKey);
                if (boss.tierSet?.tiers != null)
                {
                    foreach (var tierKv in boss.tierSet.tiers.OrderBy(t => t.Key))
                    {
                        var bestResult = progressionSystem.GetBestResult(playerUid, $"{boss.bossKey}:{tierKv.Key}");
                        if (bestResult != null)
                        {
                            // For example "bossKey T2: 7 kills, best 4.3m", with the time rounded
                            // to one decimal.
                            result.Add($"{boss.bossKey} T{tierKv.Key}: {kills} kills, best {bestResult.bestTimeMinutes:0.0}m");
                        }
                    }
                }
                else
                {
                    if (kills > 0) result.Add($"{boss.bossKey}: {kills} kills");
                }
            }
            return result;
        }

        /// <summary>
        /// Only tiered bosses contribute; a boss without a tier set adds no lines.
        /// </summary>
        public List<string> GetGlobalRecords()
        {
            var result = new List<string>();
            if (progressionSystem == null || config?.bosses == null) return result;

            foreach (var boss in config.bosses)
            {
                if (boss == null || string.IsNullOrWhiteSpace(boss.bossKey)) continue;

                if (boss.tierSet?.tiers != null)
                {
                    foreach (var tierKv in boss.tierSet.tiers.OrderBy(t => t.Key))
                    {
                        var records = progressionSystem.GetGlobalRecords($"{boss.bossKey}:{tierKv.Key}", 5);
                        if (records != null)
                        {
                            // Five records are requested, but at most the first three per tier are
                            // listed.
                            foreach (var r in records.Take(3))
                            {
                                result.Add($"{boss.bossKey} T{tierKv.Key}: {r.playerName} {r.bestTimeMinutes:0.0}m");
                            }
                        }
                    }
                }
            }
            return result;
        }
    }
}
