/*
 * An ability effect that also receives per-tick updates with elapsed time.
 */
namespace VsQuest
{
    public interface IAbilityTickEffect : IAbilityEffect
    {
        bool Tick(AbilityContext ctx, AbilityState state, AbilityEffect effect, float dt);
    }
}
