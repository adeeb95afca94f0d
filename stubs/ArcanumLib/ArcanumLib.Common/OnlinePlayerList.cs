// Stand-in of the maker's library list of online players as OnlinePlayerCache.All gives it: read as a list of server players (Count, index,
// foreach) and, where a caller falls back to the world's player array, as an array.
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace ArcanumLib.Common
{
    public class OnlinePlayerList : List<IServerPlayer>
    {
        public OnlinePlayerList(IEnumerable<IServerPlayer> players) : base(players) { }
        public static implicit operator IPlayer[](OnlinePlayerList list) => list?.ToArray<IPlayer>();
        public static implicit operator IServerPlayer[](OnlinePlayerList list) => list?.ToArray();
    }
}
