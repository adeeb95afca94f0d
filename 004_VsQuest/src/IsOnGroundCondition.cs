/*
 * Passes when the source entity is standing on the ground; a missing source fails.
 */
namespace VsQuest
{
    public class IsOnGroundCondition : IAbilityCondition
    {
        public string Type => "IsOnGround";

        public bool Evaluate(AbilityContext ctx, AbilityState state, AbilityCondition condition)
        {
            var source = ctx?.Source;
            if (source == null) return false;
            return source.OnGround;
        }
    }
}
