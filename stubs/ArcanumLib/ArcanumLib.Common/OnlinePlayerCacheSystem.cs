// Stand-in of the maker's library start: on the server it registers the online player cache in ArcanumServices; the server's services end with it.
using ArcanumLib.Core;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace ArcanumLib.Common
{
    public class OnlinePlayerCacheSystem : ModSystem
    {
        public override double ExecuteOrder() => -1;
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;
        public override void StartPre(ICoreAPI api) => ArcanumServices.Register(new OnlinePlayerCache((ICoreServerAPI)api));
        /// <summary>The server stops: the services registered for its scope (the pity tracker...) go with it.</summary>
        public override void Dispose() => ArcanumServices.Clear(ArcanumServiceScope.Server);
    }
}
