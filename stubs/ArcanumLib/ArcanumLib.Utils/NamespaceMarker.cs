// Stand-in of the maker's namespace ArcanumLib.Utils: the parts name it in a using and call none of its types.
namespace ArcanumLib.Utils
{
    internal static class NamespaceMarker { }
}
