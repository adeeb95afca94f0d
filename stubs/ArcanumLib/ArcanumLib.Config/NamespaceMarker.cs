// Stand-in of the maker's namespace ArcanumLib.Config: the parts name it in a using and call none of its types.
namespace ArcanumLib.Config
{
    internal static class NamespaceMarker { }
}
