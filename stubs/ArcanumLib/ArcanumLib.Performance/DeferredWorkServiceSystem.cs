// Stand-in of the maker's library start: on the server it registers the deferred work service in ArcanumServices.
using ArcanumLib.Core;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace ArcanumLib.Performance
{
    public class DeferredWorkServiceSystem : ModSystem
    {
        public override double ExecuteOrder() => -1;
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;
        public override void StartPre(ICoreAPI api) => ArcanumServices.Register(new DeferredWorkService((ICoreServerAPI)api));
        public override void Dispose() => ArcanumServices.Unregister<DeferredWorkService>();
    }
}
