// Stand-in of the maker's PvP decision: whether a hit between two players is allowed, and why.
namespace CyterexServerMods.Modules.PvP
{
    public class PvPDecision
    {
        public bool Allowed { get; set; }
        public string Reason { get; set; }
        public string BlockMessage { get; set; }
    }
}
