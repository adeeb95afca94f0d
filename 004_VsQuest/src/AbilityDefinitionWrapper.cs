using System.Collections.Generic;

namespace VsQuest
{
    /// <summary>One config/abilities asset: the ability definitions it holds.</summary>
    public class AbilityDefinitionWrapper
    {
        public List<AbilityDef> abilities = new List<AbilityDef>();
    }
}
