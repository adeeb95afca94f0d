// Stand-in of the game's namespace Vintagestory.API.Configuration: the parts name it in a using and call none of its types.
namespace Vintagestory.API.Configuration
{
    internal static class NamespaceMarker { }
}
