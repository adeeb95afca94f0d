// Stand-in of the maker's namespace ArcanumLib.Compat: the parts name it in a using and call none of its types.
namespace ArcanumLib.Compat
{
    internal static class NamespaceMarker { }
}
