// Stand-in of the maker's namespace ArcanumLib.VintageStory.System: the parts name it in a using and call none of its types.
namespace ArcanumLib.VintageStory.System
{
    internal static class NamespaceMarker { }
}
