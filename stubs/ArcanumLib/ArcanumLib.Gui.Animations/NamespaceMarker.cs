// Stand-in of the maker's namespace ArcanumLib.Gui.Animations: the parts name it in a using and call none of its types.
namespace ArcanumLib.Gui.Animations
{
    internal static class NamespaceMarker { }
}
