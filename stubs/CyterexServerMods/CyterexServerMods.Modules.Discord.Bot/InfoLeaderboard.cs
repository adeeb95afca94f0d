// Stand-in of the maker's type CyterexServerMods.Modules.Discord.Bot.InfoLeaderboard: one pinned top list the bot posts (title and rows).
using System.Collections.Generic;

namespace CyterexServerMods.Modules.Discord.Bot
{
    public class InfoLeaderboard
    {
        public string Title { get; }
        public List<string> Rows { get; }

        public InfoLeaderboard(string title, List<string> rows)
        {
            Title = title;
            Rows = rows ?? new List<string>();
        }
    }
}
