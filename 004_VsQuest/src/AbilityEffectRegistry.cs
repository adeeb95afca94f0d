using System;
using System.Collections.Generic;

namespace VsQuest
{
    /// <summary>
    /// Registry of available ability effect handlers.
    /// </summary>
    public class AbilityEffectRegistry
    {
        private readonly Dictionary<string, IAbilityEffect> handlers =
            new Dictionary<string, IAbilityEffect>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Register or override an effect handler.</summary>
        public void Register(IAbilityEffect effect)
        {
            // Null or blank-typed effects are ignored, so a registration never throws.
            if (effect == null || string.IsNullOrWhiteSpace(effect.Type)) return;
            handlers[effect.Type] = effect;
        }

        /// <summary>Whether a handler for this effect type is registered.</summary>
        public bool Has(string type)
        {
            return !string.IsNullOrWhiteSpace(type) && handlers.ContainsKey(type);
        }

        /// <summary>Try to get the handler for an effect type.</summary>
        public bool TryGet(string type, out IAbilityEffect handler)
        {
            if (string.IsNullOrWhiteSpace(type))
            {
                handler = null;
                return false;
            }

            return handlers.TryGetValue(type, out handler);
        }

        /// <summary>
        /// Apply one effect. Unknown types resolve to a no-op (returns false).
        /// </summary>
        public bool TryApply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            if (effect == null || string.IsNullOrWhiteSpace(effect.Type)) return false;
            // Unlike the condition registry there is no fallback to a default registry; only
            // handlers registered here are applied.
            if (!handlers.TryGetValue(effect.Type, out var handler)) return false;
            try
            {
                // Returns true once the handler runs without throwing, whether or not it actually
                // changed anything.
                handler.Apply(ctx, state, effect);
                return true;
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors",
                    "[AbilityEffectRegistry] Effect '{0}' for ability '{1}' failed: {2}",
                    effect.Type, ctx.Def?.Id, ex);
                return false;
            }
        }
    }
}
