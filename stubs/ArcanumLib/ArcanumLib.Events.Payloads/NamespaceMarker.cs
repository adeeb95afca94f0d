// Stand-in of the maker's namespace ArcanumLib.Events.Payloads: the parts name it in a using and call none of its types.
namespace ArcanumLib.Events.Payloads
{
    internal static class NamespaceMarker { }
}
