/*
 * Maps condition type names, ignoring case, to IAbilityCondition handlers and evaluates an
 * ability's condition list against them. A shared Default registry is filled with the built-in
 * handlers when the type is first used, and other registries fall back to it for types they lack.
 * GetConditions picks the list to evaluate, turning the older per-ability fields into equivalent
 * conditions when no explicit list exists. Evaluate then requires every condition to pass, and it
 * logs and fails on unknown types or handler exceptions.
 */
using System;
using System.Collections.Generic;

namespace VsQuest
{
    /// <summary>
    /// Registry of available ability condition handlers. Built-in handlers
    /// are registered by default; further handlers can be registered.
    /// </summary>
    public class AbilityConditionRegistry
    {
        /// <summary>Default instance filled with built-in handlers.</summary>
        public static AbilityConditionRegistry Default { get; } = CreateDefault();

        /// <summary>
        /// Keyed by each handler's Type, ignoring case, so "healthbelow" and "HealthBelow" name the
        /// same handler.
        /// </summary>
        private readonly Dictionary<string, IAbilityCondition> handlers =
            new Dictionary<string, IAbilityCondition>(StringComparer.OrdinalIgnoreCase);

        public AbilityConditionRegistry()
        {
        }

        /// <summary>
        /// Runs once to back the Default property. A later Register call on Default with the same
        /// type replaces the built-in handler.
        /// </summary>
        private static AbilityConditionRegistry CreateDefault()
        {
            var registry = new AbilityConditionRegistry();
            registry.Register(new HealthBelowCondition());
            registry.Register(new HasItemCondition());
            registry.Register(new ChanceCondition());
            registry.Register(new IsAliveCondition());
            registry.Register(new IsOnGroundCondition());
            registry.Register(new IsNpcCondition());
            registry.Register(new RipeFruitNearbyCondition());
            registry.Register(new UtilityTargetsNearbyCondition());
            return registry;
        }

        /// <summary>Register or override a condition handler.</summary>
        public void Register(IAbilityCondition condition)
        {
            // Null handlers and blank types are dropped silently. A duplicate type overwrites the
            // earlier entry.
            if (condition == null || string.IsNullOrWhiteSpace(condition.Type)) return;
            handlers[condition.Type] = condition;
        }

        /// <summary>Whether a handler for this condition type is registered.</summary>
        public bool Has(string type)
        {
            return !string.IsNullOrWhiteSpace(type) && handlers.ContainsKey(type);
        }

        /// <summary>
        /// Evaluate a set of conditions (AND semantics). Empty or null sets always pass.
        /// Unknown condition types fail closed (return false).
        /// </summary>
        public bool Evaluate(AbilityContext ctx, AbilityState state, IEnumerable<AbilityCondition> conditions)
        {
            if (conditions == null) return true;
            // Evaluation stops at the first failing condition, so later handlers (for example a
            // Chance roll) are not run. Null entries are skipped, and an empty sequence passes.
            foreach (var condition in conditions)
            {
                if (condition == null) continue;
                if (!Evaluate(ctx, state, condition)) return false;
            }
            return true;
        }

        /// <summary>
        /// Evaluate a single condition. Unknown types fail closed.
        /// </summary>
        public bool Evaluate(AbilityContext ctx, AbilityState state, AbilityCondition condition)
        {
            // A null condition counts as passed, while a condition with no Type fails.
            if (condition == null) return true;
            if (condition.Type == null) return false;
            // Lookup checks this registry first, then Default unless this registry is Default
            // itself. A custom registry therefore needs only its own additions.
            if (!handlers.TryGetValue(condition.Type, out var handler)
                && (ReferenceEquals(this, Default)
                    || !Default.handlers.TryGetValue(condition.Type, out handler)))
            {
                QuestLog.Warning("system/errors",
                    "[AbilityConditionRegistry] Unknown condition type '{0}' for ability '{1}'",
                    condition.Type, ctx?.Def?.Id);
                return false;
            }

            // A throwing handler is logged with the ability id and treated as a failed condition,
            // so the caller's evaluation is not aborted.
            try
            {
                return handler.Evaluate(ctx, state, condition);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors",
                    "[AbilityConditionRegistry] Condition '{0}' for ability '{1}' failed: {2}",
                    condition.Type, ctx?.Def?.Id, ex);
                return false;
            }
        }

        /// <summary>
        /// Translate legacy per-ability condition fields into conditions.
        /// </summary>
        public static IEnumerable<AbilityCondition> GetLegacyConditions(AbilityDef def)
        {
            // This is a lazy iterator, so the def's fields are read only when the sequence is
            // enumerated. A value of 1 or more for Chance or HealthThresholdRel means no
            // restriction and yields nothing. For example, Chance 0.25 yields a Chance condition
            // with chance 0.25.
            if (def == null) yield break;

            if (def.Chance < 1f)
            {
                yield return new AbilityCondition
                {
                    Type = "Chance",
                    Args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["chance"] = def.Chance
                    }
                };
            }

            if (def.HealthThresholdRel < 1f)
            {
                yield return new AbilityCondition
                {
                    Type = "HealthBelow",
                    Args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["thresholdRel"] = def.HealthThresholdRel
                    }
                };
            }

            // Item code and attribute key each yield their own HasItem condition, so when both are
            // set both must pass.
            if (!string.IsNullOrWhiteSpace(def.RequiredItemCode))
            {
                yield return new AbilityCondition
                {
                    Type = "HasItem",
                    Args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["code"] = def.RequiredItemCode
                    }
                };
            }

            if (!string.IsNullOrWhiteSpace(def.RequiredItemAttributeKey))
            {
                yield return new AbilityCondition
                {
                    Type = "HasItem",
                    Args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["attributeKey"] = def.RequiredItemAttributeKey
                    }
                };
            }
        }

        /// <summary>
        /// Effective conditions for a def: explicit list when present, legacy translation otherwise.
        /// </summary>
        public static IEnumerable<AbilityCondition> GetConditions(AbilityDef def)
        {
            // A non-empty explicit list replaces the legacy fields entirely. A null or empty list
            // falls back to the translation.
            if (def?.Conditions != null && def.Conditions.Count > 0)
            {
                return def.Conditions;
            }
            return GetLegacyConditions(def);
        }
    }
}
