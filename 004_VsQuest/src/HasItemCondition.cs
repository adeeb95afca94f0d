/*
 * Requires an item by code or by attribute key, checked through
 * AbilityConditionHelper.ItemMatchesRequirement.
 */
namespace VsQuest
{
    public class HasItemCondition : IAbilityCondition
    {
        public string Type => "HasItem";

        public bool Evaluate(AbilityContext ctx, AbilityState state, AbilityCondition condition)
        {
            string code = condition.GetArg<string>("code", null);
            // The code argument takes precedence, and attributeKey is consulted only when code is
            // blank. With neither set, the condition fails.
            if (!string.IsNullOrWhiteSpace(code))
            {
                return AbilityConditionHelper.ItemMatchesRequirement(ctx, code, false);
            }

            string attributeKey = condition.GetArg<string>("attributeKey", null);
            if (!string.IsNullOrWhiteSpace(attributeKey))
            {
                return AbilityConditionHelper.ItemMatchesRequirement(ctx, attributeKey, true);
            }

            return false;
        }
    }
}
