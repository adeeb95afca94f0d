// Stand-in of the maker's namespace ArcanumLib.VFX: the parts name it in a using and call none of its types.
namespace ArcanumLib.VFX
{
    internal static class NamespaceMarker { }
}
