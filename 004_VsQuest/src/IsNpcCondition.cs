/*
 * Checks the source agent against AbilityConditionHelper.IsNpc.
 */
using Vintagestory.API.Common;

namespace VsQuest
{
    public class IsNpcCondition : IAbilityCondition
    {
        public string Type => "IsNpc";

        public bool Evaluate(AbilityContext ctx, AbilityState state, AbilityCondition condition)
        {
            bool invert = condition.GetArg("invert", false);
            bool require = condition.GetArg("require", true);

            var source = ctx?.Source as EntityAgent;
            // Without an agent source, the result is the invert flag, which is false by default.
            if (source == null) return invert;

            bool actualNpc = AbilityConditionHelper.IsNpc(source);
            // Setting require to false turns the check into "not an NPC", and invert flips the
            // result again. So require false with invert true behaves like the defaults.
            bool satisfied = require ? actualNpc : !actualNpc;
            return invert ? !satisfied : satisfied;
        }
    }
}
