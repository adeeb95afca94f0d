using VsQuest.Systems.BossLifecycle;

namespace VsQuest.Systems.EncounterEngine {
    /// <summary>
    /// Shared respawn guard so callers never drift into different
    /// "is this boss safe to spawn?" semantics. It is an extra gate layered
    /// on top of each caller's own entity-presence check; the boss key is
    /// used to look up the boss's state machine.
    /// </summary>
    public static class BossSpawnGuard {
        /// <summary>
        /// Returns <c>false</c> when this boss should NOT be spawned right now.
        /// Defaults to <c>true</c> (safe) when any input is missing or no
        /// state machine exists for the boss. Only the <c>Rebirthing</c>
        /// state blocks spawning.
        /// </summary>
        public static bool IsSafeToSpawn(BossSpawnLifecycle spawnLifecycle, string bossKey) {
            // Missing inputs count as safe, so this guard never blocks a spawn that the caller's
            // own presence check would allow.
            if (spawnLifecycle == null || string.IsNullOrWhiteSpace(bossKey)) return true;

            var stateMachine = spawnLifecycle.GetStateMachine(bossKey);
            if (stateMachine == null) return true;

            // While rebirthing, another spawn would race a second entity into the same BossKey.
            if (stateMachine.CurrentState == BossCombatState.Rebirthing) return false;

            // Every state other than Rebirthing is allowed, including active combat.
            return true;
        }
    }
}
