// Stand-in of the maker's type ArcanumLib.Core.ArcanumServiceScope: which side's service table a service lives in.
namespace ArcanumLib.Core
{
    public enum ArcanumServiceScope
    {
        Shared,
        Server,
        Client
    }
}
