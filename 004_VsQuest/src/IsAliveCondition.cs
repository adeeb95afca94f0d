/*
 * Requires the source entity to be alive.
 */
using Vintagestory.API.Common;

namespace VsQuest
{
    public class IsAliveCondition : IAbilityCondition
    {
        public string Type => "IsAlive";

        public bool Evaluate(AbilityContext ctx, AbilityState state, AbilityCondition condition)
        {
            var source = ctx?.Source;
            if (source == null) return false;
            // A missing source fails. Entities that are not agents have no Alive flag and pass.
            if (source is not EntityAgent agent) return true;
            return agent.Alive;
        }
    }
}
