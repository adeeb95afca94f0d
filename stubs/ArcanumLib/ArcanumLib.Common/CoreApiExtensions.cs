// Stand-in of the maker's type ArcanumLib.Common.CoreApiExtensions: side checks on an API instance.
using Vintagestory.API.Common;

namespace ArcanumLib.Common
{
    public static class CoreApiExtensions
    {
        public static bool IsServer(this ICoreAPI api) => api != null && api.Side == EnumAppSide.Server;
        public static bool IsClient(this ICoreAPI api) => api != null && api.Side == EnumAppSide.Client;
        public static bool IsServer(this IWorldAccessor world) => world != null && world.Side == EnumAppSide.Server;
        public static bool IsClient(this IWorldAccessor world) => world != null && world.Side == EnumAppSide.Client;
    }
}
