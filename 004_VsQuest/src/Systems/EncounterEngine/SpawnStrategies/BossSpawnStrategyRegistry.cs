/*
 * Maps spawn mode names to strategy instances without regard to case, with proximity and summon
 * registered by the static constructor. Register ignores null strategies and blank modes, and a
 * later strategy with the same mode replaces the earlier one. Get returns the proximity strategy
 * for blank or unknown modes, logging a warning only for unknown ones. HasMode lets callers check
 * a mode without triggering that fallback.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace VsQuest.Systems.EncounterEngine.SpawnStrategies
{
    public static class BossSpawnStrategyRegistry
    {
        private static readonly Dictionary<string, IBossSpawnStrategy> strategies = new(StringComparer.OrdinalIgnoreCase);

        static BossSpawnStrategyRegistry()
        {
            Register(new ProximitySpawnStrategy());
            Register(new SummonSpawnStrategy());
        }

        public static void Register(IBossSpawnStrategy strategy)
        {
            if (strategy == null || string.IsNullOrWhiteSpace(strategy.Mode)) return;
            strategies[strategy.Mode] = strategy;
        }

        public static IBossSpawnStrategy Get(string mode, ILogger logger = null)
        {
            if (string.IsNullOrWhiteSpace(mode))
                return strategies["proximity"];
            if (strategies.TryGetValue(mode, out var s))
                return s;
            logger?.Warning("[BossSpawnStrategyRegistry] Unknown spawn mode '{0}', falling back to proximity.", mode);
            return strategies["proximity"];
        }

        public static bool HasMode(string mode)
        {
            return !string.IsNullOrWhiteSpace(mode) && strategies.ContainsKey(mode);
        }
    }
}
