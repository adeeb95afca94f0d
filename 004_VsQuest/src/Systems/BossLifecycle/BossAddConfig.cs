using System.Collections.Generic;

namespace VsQuest.Systems.BossLifecycle
{
    /// <summary>
    /// Configuration for adds (minions) spawned during a boss fight.
    /// </summary>
    public class BossAddConfig
    {
        /// <summary>
        /// Add definitions per phase, matched by each group's phase index.
        /// </summary>
        public List<BossAddGroup> phaseAdds = new List<BossAddGroup>();

        /// <summary>
        /// Radius from boss spawn point within which adds stay.
        /// </summary>
        public float leashRange = 20f;

        /// <summary>
        /// Whether to despawn adds when the boss dies.
        /// </summary>
        public bool despawnOnBossDeath = true;

        /// <summary>
        /// Whether to despawn adds when the phase changes.
        /// </summary>
        public bool despawnOnPhaseChange = false;

        /// <summary>
        /// Whether to respawn a fresh wave when all adds are dead.
        /// </summary>
        public bool respawnWhenAllDead = false;

        /// <summary>
        /// Maximum number of wave respawns. 0 = unlimited.
        /// </summary>
        public int maxRespawnWaves = 0;

        /// <summary>
        /// Requires at least one group. A single null or invalid group makes the whole
        /// configuration invalid.
        /// </summary>
        public bool IsValid()
        {
            if (phaseAdds == null || phaseAdds.Count == 0) return false;
            foreach (var group in phaseAdds)
            {
                if (group == null || !group.IsValid()) return false;
            }
            return true;
        }

        public BossAddGroup GetPhaseAdds(int phaseIndex)
        {
            if (phaseAdds == null) return null;
            // Only the first group with a matching index is used, so later duplicates are ignored.
            // Null entries are skipped.
            return phaseAdds.Find(g => g != null && g.phaseIndex == phaseIndex);
        }
    }

    /// <summary>
    /// A group of adds that spawn together for a specific phase.
    /// </summary>
    public class BossAddGroup
    {
        public int phaseIndex;
        public List<BossAddEntry> adds = new List<BossAddEntry>();
        /// <summary>
        /// In seconds. Zero or less spawns the group immediately on phase change.
        /// </summary>
        public double spawnDelaySeconds = 0; // delay before spawning
        public string spawnSound;

        /// <summary>
        /// A group with no entries, or with any null or invalid entry, is invalid. SpawnGroup
        /// itself only skips the bad entries.
        /// </summary>
        public bool IsValid()
        {
            if (adds == null || adds.Count == 0) return false;
            foreach (var entry in adds)
            {
                if (entry == null || !entry.IsValid()) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// A single add entry within a phase add group.
    /// </summary>
    public class BossAddEntry
    {
        public string entityCode;
        public int count = 1;
        public float healthMult = 1f;
        public float damageMult = 1f;
        /// <summary>
        /// Horizontal distance from the boss's position at the moment of spawning.
        /// </summary>
        public float spawnRadius = 5f;

        /// <summary>
        /// Only the code and a count of at least one are checked. The multipliers and radius are
        /// taken as given.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrWhiteSpace(entityCode) && count > 0;
        }
    }
}
