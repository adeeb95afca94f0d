// Stand-in of the maker's namespace ArcanumLib.Services: the parts name it in a using and call none of its types.
namespace ArcanumLib.Services
{
    internal static class NamespaceMarker { }
}
