// Stand-in of the maker's namespace ArcanumLib.Common.StatusEffects: the parts name it in a using and call none of its types.
namespace ArcanumLib.Common.StatusEffects
{
    internal static class NamespaceMarker { }
}
