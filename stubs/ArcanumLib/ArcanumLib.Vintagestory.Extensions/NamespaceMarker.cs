// Stand-in of the maker's namespace ArcanumLib.Vintagestory.Extensions: the parts name it in a using and call none of its types.
namespace ArcanumLib.Vintagestory.Extensions
{
    internal static class NamespaceMarker { }
}
