// Stand-in of the maker's namespace ArcanumLib.Gui.Audio: the parts name it in a using and call none of its types.
namespace ArcanumLib.Gui.Audio
{
    internal static class NamespaceMarker { }
}
