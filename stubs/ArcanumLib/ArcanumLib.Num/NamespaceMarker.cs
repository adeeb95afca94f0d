// Stand-in of the maker's namespace ArcanumLib.Num: the parts name it in a using and call none of its types.
namespace ArcanumLib.Num
{
    internal static class NamespaceMarker { }
}
