// Stand-in of the maker's type ArcanumLib.Progression.PityTierRule: after this many opens without the quality tier, the next open guarantees it.
namespace ArcanumLib.Progression
{
    public class PityTierRule
    {
        public int qualityTierIndex;
        public int opensUntilGuarantee;
        public string displayNameKey;
    }
}
