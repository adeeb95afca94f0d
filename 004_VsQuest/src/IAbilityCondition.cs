/*
 * Contract for a named condition type that evaluates one ability condition.
 */
namespace VsQuest
{
    public interface IAbilityCondition
    {
        string Type { get; }
        bool Evaluate(AbilityContext ctx, AbilityState state, AbilityCondition condition);
    }
}
