/*
 * Contract for a named effect type that applies one ability effect.
 */
namespace VsQuest
{
    public interface IAbilityEffect
    {
        string Type { get; }
        void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect);
    }
}
