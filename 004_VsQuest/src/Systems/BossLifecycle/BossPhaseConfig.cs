using System.Collections.Generic;

namespace VsQuest.Systems.BossLifecycle
{

    /// <summary>
    /// Phase transition configuration for a boss entity.
    /// Defines how a boss transitions between power phases during a fight.
    /// </summary>
    public class BossPhaseConfig
    {
        /// <summary>Ordered list of phases. Phase 0 is the initial phase.</summary>
        public List<BossPhaseDefinition> phases = new List<BossPhaseDefinition>();

        /// <summary>Whether HP thresholds trigger automatic phase transitions.</summary>
        public bool autoAdvanceOnHp = true;

        /// <summary>Whether to use boss-rebirth morph as transition effect.</summary>
        public bool useRebirthTransition = true;

        /// <summary>
        /// An empty or null list, or any null entry, makes the whole config invalid. Threshold
        /// order across phases is not checked.
        /// </summary>
        public bool IsValid()
        {
            if (phases == null || phases.Count == 0) return false;
            for (int i = 0; i < phases.Count; i++)
            {
                if (phases[i] == null || !phases[i].IsValid(i)) return false;
            }
            return true;
        }

        public BossPhaseDefinition GetPhase(int index)
        {
            // Out-of-range or negative indexes give null rather than throwing, and callers treat
            // null as no phase.
            if (phases == null || index < 0 || index >= phases.Count) return null;
            return phases[index];
        }

        /// <summary>
        /// Reads 0 when the list is null, so index checks against PhaseCount reject every index.
        /// </summary>
        public int PhaseCount => phases?.Count ?? 0;
    }

    /// <summary>
    /// Definition for a single phase within a boss's phase sequence.
    /// </summary>
    public class BossPhaseDefinition
    {
        /// <summary>Unique phase identifier within this boss.</summary>
        public string phaseId;

        /// <summary>HP percentage (0-100) at or below which this phase ends. 0 = no HP threshold.</summary>
        public float hpThresholdEnd;

        /// <summary>Maximum duration (seconds) before forced phase transition. 0 = no time limit.</summary>
        public double timeLimitSeconds = 0;

        /// <summary>Entity code morph when entering this phase. Null = no morph.</summary>
        public string morphEntityCode;

        /// <summary>Transition effect particle effect name.</summary>
        public string transitionEffect;

        /// <summary>Sound to play when entering this phase.</summary>
        public string transitionSound;

        /// <summary>Color for transition particles (ARGB format).</summary>
        public int transitionParticleColor;

        /// <summary>Abilities available in this phase.</summary>
        public List<string> unlockedAbilities;

        /// <summary>Abilities locked out in this phase.</summary>
        public List<string> lockedAbilities;

        /// <summary>Damage multiplier for this phase (1.0 = normal).</summary>
        public float damageMult = 1.0f;

        /// <summary>Speed multiplier for this phase (1.0 = normal).</summary>
        public float speedMult = 1.0f;

        /// <summary>Health multiplier for this phase (1.0 = normal).</summary>
        public float healthMult = 1.0f;

        public bool IsValid(int phaseIndex)
        {
            if (phaseIndex < 0) return false;
            // 0 and 100 are both accepted. 0 means the phase has no HP exit, and 100 means any HP
            // ends it.
            if (hpThresholdEnd < 0 || hpThresholdEnd > 100) return false;
            return true;
        }
    }
}
