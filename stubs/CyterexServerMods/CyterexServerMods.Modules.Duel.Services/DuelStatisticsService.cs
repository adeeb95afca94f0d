// Stand-in of the maker's type CyterexServerMods.Modules.Duel.Services.DuelStatisticsService: duel results and the top duelists,
// kept as the duel module's data in the save game.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Server;

namespace CyterexServerMods.Modules.Duel.Services
{
    public class DuelStatisticsService
    {
        private const string SaveKey = "cyterex-duelstatistics";

        private class Stats
        {
            public string Name;
            public int Wins;
            public int Losses;
            public HashSet<string> BeatenOpponents = new HashSet<string>();
        }

        private readonly Dictionary<string, Stats> stats = new Dictionary<string, Stats>();

        /// <summary>Loads the records with the save game and stores them when the world is saved.</summary>
        public DuelStatisticsService(ICoreServerAPI sapi)
        {
            sapi.Event.SaveGameLoaded += () =>
            {
                byte[] data = sapi.WorldManager.SaveGame.GetData(SaveKey);
                if (data == null) return;
                lock (stats)
                    foreach (var kv in JsonConvert.DeserializeObject<Dictionary<string, Stats>>(System.Text.Encoding.UTF8.GetString(data))) stats[kv.Key] = kv.Value;
            };
            sapi.Event.GameWorldSave += () =>
            {
                lock (stats) sapi.WorldManager.SaveGame.StoreData(SaveKey, System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(stats)));
            };
        }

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
        /// The duelists by distinct opponents beaten, then win rate in percent, best first.
        /// </summary>
        public TopDuelists GetTopDuelists(int count)
        {
            lock (stats)
            {
                return new TopDuelists(stats
                    .Select(kv => new DuelistStats
                    {
                        PlayerUid = kv.Key, PlayerName = kv.Value.Name, UniqueWins = kv.Value.BeatenOpponents.Count,
                        WinRate = kv.Value.Wins + kv.Value.Losses == 0 ? 0.0 : 100.0 * kv.Value.Wins / (kv.Value.Wins + kv.Value.Losses),
                        Wins = kv.Value.Wins, Losses = kv.Value.Losses
                    })
                    .OrderByDescending(d => d.UniqueWins).ThenByDescending(d => d.WinRate)
                    .Take(count));
            }
        }
    }
}
