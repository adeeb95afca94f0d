// Stand-in of the maker's type CyterexServerMods.Modules.Discord.Bot.DiscordInfoSources: the sources of the bot's pinned
// info message; each leaderboard source is fetched when the message is built, in order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyterexServerMods.Modules.Discord.Bot
{
    public static class DiscordInfoSources
    {
        private static readonly Dictionary<string, (int Order, Func<Task<InfoLeaderboard>> Fetch)> leaderboards = new Dictionary<string, (int, Func<Task<InfoLeaderboard>>)>();

        public static void RegisterLeaderboard(string key, int order, Func<Task<InfoLeaderboard>> fetch)
        {
            lock (leaderboards) leaderboards[key] = (order, fetch);
        }

        public static IReadOnlyList<string> Keys
        {
            get { lock (leaderboards) return leaderboards.OrderBy(kv => kv.Value.Order).Select(kv => kv.Key).ToList(); }
        }

        /// <summary>Fetches every board in order; a board whose source fails or gives null is left out.</summary>
        public static async Task<List<InfoLeaderboard>> FetchAllAsync()
        {
            List<Func<Task<InfoLeaderboard>>> fetches;
            lock (leaderboards) fetches = leaderboards.Values.OrderBy(v => v.Order).Select(v => v.Fetch).ToList();
            var result = new List<InfoLeaderboard>();
            foreach (var fetch in fetches)
            {
                try
                {
                    var board = await fetch();
                    if (board != null) result.Add(board);
                }
                catch { }
            }
            return result;
        }
    }
}
