// Stand-in of the maker's namespace ArcanumLib.Localization: the parts name it in a using and call none of its types.
namespace ArcanumLib.Localization
{
    internal static class NamespaceMarker { }
}
