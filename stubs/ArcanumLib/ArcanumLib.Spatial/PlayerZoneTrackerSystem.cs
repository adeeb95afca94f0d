// Stand-in of the maker's library start: on the server it hands the server API to the player zone tracker.
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace ArcanumLib.Spatial
{
    public class PlayerZoneTrackerSystem : ModSystem
    {
        public override double ExecuteOrder() => -1;
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;
        public override void StartPre(ICoreAPI api) => PlayerZoneTracker.Init((ICoreServerAPI)api);
    }
}
