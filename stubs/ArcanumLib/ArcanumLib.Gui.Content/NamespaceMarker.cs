// Stand-in of the maker's namespace ArcanumLib.Gui.Content: the parts name it in a using and call none of its types.
namespace ArcanumLib.Gui.Content
{
    internal static class NamespaceMarker { }
}
