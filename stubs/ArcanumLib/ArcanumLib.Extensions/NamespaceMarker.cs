// Stand-in of the maker's namespace ArcanumLib.Extensions: the parts name it in a using and call none of its types.
namespace ArcanumLib.Extensions
{
    internal static class NamespaceMarker { }
}
