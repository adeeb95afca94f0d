// Stand-in of the maker's namespace ArcanumLib.Gui.Overlays: the parts name it in a using and call none of its types.
namespace ArcanumLib.Gui.Overlays
{
    internal static class NamespaceMarker { }
}
