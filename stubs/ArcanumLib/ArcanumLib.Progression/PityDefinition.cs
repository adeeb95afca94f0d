// Stand-in of the maker's type ArcanumLib.Progression.PityDefinition: the pity rules of one case family.
using System.Collections.Generic;

namespace ArcanumLib.Progression
{
    public class PityDefinition
    {
        public string definitionId;
        public List<PityTierRule> rules = new List<PityTierRule>();
    }
}
