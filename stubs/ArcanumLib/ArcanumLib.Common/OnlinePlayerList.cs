// Stand-in of the maker's library list of online players as OnlinePlayerCache.All gives it: read as a list of server players (Count, index,
// foreach); where a caller falls back to the world's player array, the array is read as such a list.
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace ArcanumLib.Common
{
    public class OnlinePlayerList : List<IServerPlayer>
    {
        public OnlinePlayerList(IEnumerable<IServerPlayer> players) : base(players) { }
        /// <summary>The world's player array, where a caller falls back to it, read as the same list.</summary>
        public static implicit operator OnlinePlayerList(IPlayer[] players) => players == null ? null : new OnlinePlayerList(players.OfType<IServerPlayer>());
    }
}
