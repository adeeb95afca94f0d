/*
 * Ranks players by boss kills in one of three categories. The counting is delegated to
 * PlayerProgressionSystem, which receives a predicate over boss keys. Ossuary and void use fixed
 * key sets compared case-insensitively, while duat matches keys by prefix. A null or unknown
 * category, or a missing progression system, yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Server;
using VsQuest.Systems.Reputation;

namespace zenvonix.Modules.BossLeaderboard.Services
{
    public class BossLeaderboardService
    {
        /// <summary>
        /// The API may be null; GetTopPlayers null-checks it before use.
        /// </summary>
        private readonly ICoreServerAPI _sapi;
        // Оссуарий: 4 босса.
        private readonly HashSet<string> _ossuaryKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "melnevio:bosshunt:ossuarywarden", "melnevio:bosshunt:ashenlurker",
            "melnevio:bosshunt:bonecolossus",  "melnevio:bosshunt:subduction-maw"
        };
        // Пустота: 12 мобов испытания.
        private readonly HashSet<string> _voidKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "melnevio:trial:ashen-crawler", "melnevio:trial:blood-howler", "melnevio:trial:bone-watcher",
            "melnevio:trial:cursed-knight", "melnevio:trial:deep-wanderer", "melnevio:trial:ember-wraith",
            "melnevio:trial:frostbound-sentinel", "melnevio:trial:hollow-sovereign", "melnevio:trial:iron-warden",
            "melnevio:trial:plague-runner", "melnevio:trial:shadow-stalker", "melnevio:trial:void-weaver"
        };

        public BossLeaderboardService(ICoreServerAPI sapi) => _sapi = sapi;

        /// <summary>category: "ossuary" | "void" | "duat". Топ по числу добиваний боссов.</summary>
        public List<(string uid, string playerName, int kills)> GetTopPlayers(string category, int topCount)
        {
            // The progression system is looked up on every call rather than cached.
            var root = _sapi?.ModLoader?.GetModSystem<PlayerProgressionSystem>(true);
            if (root == null) return new List<(string, string, int)>();

            // The category is lowercased, so "Void" and "void" are equivalent. A null category
            // falls through to the empty default.
            return category?.ToLowerInvariant() switch
            {
                "ossuary" => root.GetTopKillersByBossKeyFilter(k => _ossuaryKeys.Contains(k), topCount),
                "void"    => root.GetTopKillersByBossKeyFilter(k => _voidKeys.Contains(k), topCount),
                "duat"    => root.GetTopKillersByBossKeyFilter(IsDuatBoss, topCount),
                _         => new List<(string, string, int)>()
            };
        }

        /// <summary>
        /// Matching is by prefix. "melnevio:encounter:duat" has no trailing colon, so it matches
        /// every key that starts with that text.
        /// </summary>
        private static bool IsDuatBoss(string key)
        {
            // Дуат: melnevio:duat:*, melnevio:retribution:*, melnevio:scarab-swarm:* и melnevio:encounter:duat*
            return key.StartsWith("melnevio:duat:", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("melnevio:retribution:", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("melnevio:scarab-swarm:", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("melnevio:encounter:duat", StringComparison.OrdinalIgnoreCase);
        }
    }
}
