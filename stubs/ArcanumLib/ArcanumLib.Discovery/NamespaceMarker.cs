// Stand-in of the maker's namespace ArcanumLib.Discovery: the parts name it in a using and call none of its types.
namespace ArcanumLib.Discovery
{
    internal static class NamespaceMarker { }
}
