// Stand-in of the game's namespace Vintagestory.API.ChatCommands: the parts name it in a using and call none of its types.
namespace Vintagestory.API.ChatCommands
{
    internal static class NamespaceMarker { }
}
