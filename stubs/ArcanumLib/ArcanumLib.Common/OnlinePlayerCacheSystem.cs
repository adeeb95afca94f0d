// Stand-in of the maker's library start: on the server it registers the online player cache in ArcanumServices.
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
    }
}
