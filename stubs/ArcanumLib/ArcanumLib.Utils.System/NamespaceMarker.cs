// Stand-in of the maker's namespace ArcanumLib.Utils.System: the parts name it in a using and call none of its types.
namespace ArcanumLib.Utils.System
{
    internal static class NamespaceMarker { }
}
