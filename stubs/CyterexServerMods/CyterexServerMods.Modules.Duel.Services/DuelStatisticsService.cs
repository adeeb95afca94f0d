// Stand-in of the maker's type CyterexServerMods.Modules.Duel.Services.DuelStatisticsService: duel results and the top duelists.
using System.Collections.Generic;
using System.Linq;

namespace CyterexServerMods.Modules.Duel.Services
{
    public class DuelStatisticsService
    {
        private class Stats
        {
            public string Name;
            public int Wins;
            public int Losses;
            public HashSet<string> BeatenOpponents = new HashSet<string>();
        }

        private readonly Dictionary<string, Stats> stats = new Dictionary<string, Stats>();

        public void RecordDuel(string winnerUid, string winnerName, string loserUid, string loserName)
        {
            lock (stats)
            {
                Stats w = Get(winnerUid, winnerName), l = Get(loserUid, loserName);
                w.Wins++;
                w.BeatenOpponents.Add(loserUid);
                l.Losses++;
            }
        }

        private Stats Get(string uid, string name)
        {
            if (!stats.TryGetValue(uid, out Stats s)) stats[uid] = s = new Stats();
            if (!string.IsNullOrEmpty(name)) s.Name = name;
            return s;
        }

        /// <summary>
        /// (uid, name, wins over distinct opponents, win rate in percent, wins, losses), best first.
        /// </summary>
        public List<(string, string, int, double, int, int)> GetTopDuelists(int count)
        {
            lock (stats)
            {
                return stats
                    .Select(kv => (kv.Key, kv.Value.Name, kv.Value.BeatenOpponents.Count,
                        kv.Value.Wins + kv.Value.Losses == 0 ? 0.0 : 100.0 * kv.Value.Wins / (kv.Value.Wins + kv.Value.Losses),
                        kv.Value.Wins, kv.Value.Losses))
                    .OrderByDescending(t => t.Item3).ThenByDescending(t => t.Item4)
                    .Take(count)
                    .ToList();
            }
        }
    }
}
