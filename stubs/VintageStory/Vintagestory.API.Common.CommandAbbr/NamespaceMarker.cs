// Stand-in of the game's namespace Vintagestory.API.Common.CommandAbbr: the parts name it in a using and call none of its types.
namespace Vintagestory.API.Common.CommandAbbr
{
    internal static class NamespaceMarker { }
}
