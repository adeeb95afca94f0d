// Stand-in of the game's namespace Vintagestory.ServerMods.NoObf: the parts name it in a using and call none of its types.
namespace Vintagestory.ServerMods.NoObf
{
    internal static class NamespaceMarker { }
}
