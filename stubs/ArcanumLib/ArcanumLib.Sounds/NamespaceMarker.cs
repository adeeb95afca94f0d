// Stand-in of the maker's namespace ArcanumLib.Sounds: the parts name it in a using and call none of its types.
namespace ArcanumLib.Sounds
{
    internal static class NamespaceMarker { }
}
