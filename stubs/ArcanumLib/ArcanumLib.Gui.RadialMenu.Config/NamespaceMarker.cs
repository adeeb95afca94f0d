// Stand-in of the maker's namespace ArcanumLib.Gui.RadialMenu.Config: the parts name it in a using and call none of its types.
namespace ArcanumLib.Gui.RadialMenu.Config
{
    internal static class NamespaceMarker { }
}
