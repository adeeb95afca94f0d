// Stand-in of the maker's namespace ArcanumLib.Gui.Components: the parts name it in a using and call none of its types.
namespace ArcanumLib.Gui.Components
{
    internal static class NamespaceMarker { }
}
