// Stand-in of the game's namespace Vintagestory.API.Server.Network: the parts name it in a using and call none of its types.
namespace Vintagestory.API.Server.Network
{
    internal static class NamespaceMarker { }
}
