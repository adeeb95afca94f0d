// Stand-in of the maker's type ArcanumLib.Progression.PityCounters: a player's opens since each quality tier last came out.
using System.Collections.Generic;

namespace ArcanumLib.Progression
{
    public class PityCounters
    {
        public Dictionary<int, int> opensSinceQuality = new Dictionary<int, int>();
    }
}
