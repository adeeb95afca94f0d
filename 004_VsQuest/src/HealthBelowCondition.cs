/*
 * Passes when the source's health ratio is at or below thresholdRel.
 */
using Vintagestory.API.Common.Entities;

namespace VsQuest
{
    public class HealthBelowCondition : IAbilityCondition
    {
        public string Type => "HealthBelow";

        public bool Evaluate(AbilityContext ctx, AbilityState state, AbilityCondition condition)
        {
            float thresholdRel = condition.GetArg("thresholdRel", 1f);
            // A threshold of 0 or less, a missing source or an unknown ratio (any non-player)
            // passes. Example: threshold 0.5 with health 8/20 = 0.4 passes.
            if (thresholdRel <= 0f) return true;

            var source = ctx?.Source;
            if (source == null) return true;

            float? ratio = AbilityConditionHelper.GetHealthRatio(source);
            if (!ratio.HasValue) return true;

            return ratio.Value <= thresholdRel;
        }
    }
}
