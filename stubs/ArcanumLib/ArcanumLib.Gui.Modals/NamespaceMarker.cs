// Stand-in of the maker's namespace ArcanumLib.Gui.Modals: the parts name it in a using and call none of its types.
namespace ArcanumLib.Gui.Modals
{
    internal static class NamespaceMarker { }
}
