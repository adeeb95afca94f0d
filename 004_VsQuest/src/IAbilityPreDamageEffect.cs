/*
 * Contract for an effect that can intercept lethal damage through a ref amount.
 */
using Vintagestory.GameContent;

namespace VsQuest
{
    public interface IAbilityPreDamageEffect
    {
        bool InterceptLethal(AbilityContext ctx, AbilityState state, EntityBehaviorHealth health, ref float damage);
    }
}
