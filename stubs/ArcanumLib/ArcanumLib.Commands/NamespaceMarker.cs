// Stand-in of the maker's namespace ArcanumLib.Commands: the parts name it in a using and call none of its types.
namespace ArcanumLib.Commands
{
    internal static class NamespaceMarker { }
}
