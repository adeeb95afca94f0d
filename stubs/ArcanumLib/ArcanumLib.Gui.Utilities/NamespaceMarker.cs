// Stand-in of the maker's namespace ArcanumLib.Gui.Utilities: the parts name it in a using and call none of its types.
namespace ArcanumLib.Gui.Utilities
{
    internal static class NamespaceMarker { }
}
