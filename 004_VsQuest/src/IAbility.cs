/*
 * Contract for one ability: its definition, an execution check, execution, per-tick updates,
 * cancellation, and a hook that can intercept lethal damage through a ref amount.
 */
using Vintagestory.GameContent;

namespace VsQuest
{
    public interface IAbility
    {
        AbilityDef Def { get; }
        bool CanExecute(AbilityContext ctx, AbilityState state);
        void Execute(AbilityContext ctx, AbilityState state);
        bool TryLethalIntercept(AbilityContext ctx, AbilityState state, EntityBehaviorHealth health, ref float damage);
        bool OnTick(AbilityContext ctx, AbilityState state, float dt);
        void OnCancel(AbilityContext ctx, AbilityState state);
    }
}
