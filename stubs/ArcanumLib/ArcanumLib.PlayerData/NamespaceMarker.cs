// Stand-in of the maker's namespace ArcanumLib.PlayerData: the parts name it in a using and call none of its types.
namespace ArcanumLib.PlayerData
{
    internal static class NamespaceMarker { }
}
