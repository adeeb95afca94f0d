/*
 * Passes a condition with the probability given by its chance argument.
 */
using System;

namespace VsQuest
{
    public class ChanceCondition : IAbilityCondition
    {
        public string Type => "Chance";

        public bool Evaluate(AbilityContext ctx, AbilityState state, AbilityCondition condition)
        {
            float chance = condition.GetArg("chance", 1f);
            // Values of 1 or more pass, 0 or less fail, and a missing random source passes.
            // Otherwise chance 0.3 passes roughly 30% of rolls.
            if (chance >= 1f) return true;
            if (chance <= 0f) return false;

            var random = ctx?.Sapi?.World?.Rand;
            if (random == null) return true;
            return random.NextDouble() < chance;
        }
    }
}
