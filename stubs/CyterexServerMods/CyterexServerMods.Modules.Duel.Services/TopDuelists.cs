// Stand-in of the maker's list of the top duelists (CyterexServerMods.Modules.Duel.Services): the entries best first, also
// taken as (uid, name, unique wins, win rate, wins, losses) tuples.
using System.Collections.Generic;
using System.Linq;

namespace CyterexServerMods.Modules.Duel.Services
{
    public class TopDuelists : List<DuelistStats>
    {
        public TopDuelists(IEnumerable<DuelistStats> entries) : base(entries) { }

        public static implicit operator List<(string, string, int, double, int, int)>(TopDuelists top) =>
            top?.Select(d => (d.PlayerUid, d.PlayerName, d.UniqueWins, d.WinRate, d.Wins, d.Losses)).ToList();
    }
}
