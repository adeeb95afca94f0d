// Stand-in of the maker's namespace ArcanumLib.Helpers.Registry: the parts name it in a using and call none of its types.
namespace ArcanumLib.Helpers.Registry
{
    internal static class NamespaceMarker { }
}
