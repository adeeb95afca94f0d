// Stand-in of the maker's namespace TheArcanium.Runtime: the parts name it in a using and call none of its types.
namespace TheArcanium.Runtime
{
    internal static class NamespaceMarker { }
}
