// Stand-in of the maker's library type ArcanumLib.Common.OnlinePlayerCache: the server's players that are playing now, looked up by uid.
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace ArcanumLib.Common
{
    public class OnlinePlayerCache
    {
        readonly ICoreServerAPI sapi;
        public OnlinePlayerCache(ICoreServerAPI sapi) { this.sapi = sapi; }

        public OnlinePlayerList All => new OnlinePlayerList(sapi.World.AllOnlinePlayers.OfType<IServerPlayer>());
        public int Count => All.Count;
        /// <summary>True once the server world exists to read players from.</summary>
        public bool IsLoaded => sapi?.World != null;
        public IServerPlayer GetByUid(string uid) => uid == null ? null : All.FirstOrDefault(p => p.PlayerUID == uid);
    }
}
