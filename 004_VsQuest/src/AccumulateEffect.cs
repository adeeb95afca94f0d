/*
 * Counts activations in the ability state and, once the count reaches a threshold, fires the
 * follow-up effects through the context's effect registry.
 */
using System.Collections.Generic;

namespace VsQuest
{
    /// <summary>
    /// Adds stacks to the activation state; when the threshold is reached it
    /// optionally resets stacks, goes on cooldown (cooldownMs arg when set,
    /// else def cooldown) and applies an optional sub-effect list.
    /// </summary>
    public class AccumulateEffect : IAbilityEffect
    {
        public string Type => "Accumulate";

        public void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            int threshold = effect.GetArg("threshold", 5);
            long decayMs = effect.GetArg("decayMs", 5000L);
            int amount = effect.GetArg("amount", 1);
            bool resetOnThreshold = effect.GetArg("resetOnThreshold", true);
            long cooldownMs = effect.GetArg("cooldownMs", 0L);
            int maxStacks = effect.GetArg("maxStacks", int.MaxValue);

            int current = state.GetStacks();
            // The increment is clamped to the room left under maxStacks: maxStacks 5, current 4
            // and amount 2 give amount 1. At or above the cap the amount drops to zero or below,
            // and the call returns without adding stacks or firing.
            if (current + amount > maxStacks) amount = maxStacks - current;
            if (amount <= 0) return;

            int newStacks = state.AddStacks(amount, decayMs);
            // With the defaults (threshold 5, amount 1), the call that brings the count to 5 is
            // the first to pass this check.
            if (newStacks < threshold) return;

            if (resetOnThreshold) state.ResetStacks();
            long cd = cooldownMs;
            // An explicit cooldownMs wins. Otherwise the def cooldown in seconds is converted, so
            // 2.5 s becomes 2500 ms. With neither, no cooldown is set.
            if (cd <= 0 && ctx.Def != null && ctx.Def.CooldownSeconds > 0f)
            {
                cd = (long)(ctx.Def.CooldownSeconds * 1000f);
            }
            if (cd > 0) state.SetCooldown(cd);
            ApplyThen(ctx, state, effect.Then);
        }

        private static void ApplyThen(AbilityContext ctx, AbilityState state, List<AbilityEffect> then)
        {
            // Sub-effects run in list order against the same context and state. A failure in one
            // is logged and the rest still run.
            if (then == null || then.Count == 0 || ctx.EffectRegistry == null) return;
            foreach (var sub in then)
            {
                if (sub == null) continue;
                try
                {
                    ctx.EffectRegistry.TryApply(ctx, state, sub);
                }
                catch (System.Exception ex)
                {
                    QuestLog.Warning("system/errors",
                        "[AccumulateEffect] Sub-effect '{0}' failed: {1}", sub.Type, ex);
                }
            }
        }
    }
}
