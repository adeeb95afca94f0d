/*
 * Maps challenge keys to the one handler instance that serves each of them. The static constructor
 * registers eleven handlers before the first use of the class. Register stores keys in lowercase
 * in a dictionary that ignores case. TryGet and IsKnown return null or false for blank keys
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using VsQuest.Systems.EncounterEngine;

namespace VsQuest.Systems.Combat.Challenges
{
    /// <summary>
    /// Registry of challenge handlers by key.
    /// </summary>
    public class ChallengeRegistry
    {
        private static readonly Dictionary<string, IChallengeHandler> _handlers = new Dictionary<string, IChallengeHandler>(StringComparer.OrdinalIgnoreCase);

        static ChallengeRegistry()
        {
            Register(new Handlers.DeathlessHandler());
            Register(new Handlers.SpeedkillHandler());
            Register(new Handlers.LowGearHandler());
            Register(new Handlers.NoFoodHandler());
            Register(new Handlers.NoPotionsHandler());
            Register(new Handlers.NoShieldHandler());
            Register(new Handlers.PerfectDodgeHandler());
            Register(new Handlers.LowMaxHpHandler());
            Register(new Handlers.UnderHpHandler());
            Register(new Handlers.MinimalHitsHandler());
            Register(new Handlers.EnrageBeatHandler());
        }

        public static void Register(IChallengeHandler handler)
        {
            // A null handler or a blank key throws ArgumentException, so every stored key is
            // non-blank.
            if (handler == null || string.IsNullOrWhiteSpace(handler.Key))
                throw new ArgumentException("Handler must have non-null key");
            // Registering a key that is already present replaces the handler stored earlier.
            _handlers[handler.Key.ToLowerInvariant()] = handler;
        }

        public static IChallengeHandler? TryGet(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            return _handlers.TryGetValue(key.ToLowerInvariant(), out var h) ? h : null;
        }

        public static bool IsKnown(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            return _handlers.ContainsKey(key.ToLowerInvariant());
        }

        /// <summary>
        /// Returns a live view of the dictionary keys, each in lowercase form.
        /// </summary>
        public static IEnumerable<string> GetAllKeys() => _handlers.Keys;
    }
}
