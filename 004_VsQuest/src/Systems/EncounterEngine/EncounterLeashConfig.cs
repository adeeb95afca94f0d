namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>Leash and no-kill recall configuration for encounters.</summary>
    public class EncounterLeashConfig
    {
        /// <summary>Whether leash enforcement is active. Default true.</summary>
        public bool enabled = true;

        /// <summary>Maximum distance a player can wander from the encounter anchor before leash triggers (blocks). Default 30.</summary>
        public float leashRange = 30f;

        /// <summary>Override leash range when outside combat (blocks). 0 = use leashRange. Default 0.</summary>
        public float outOfCombatLeashRange = 0f;

        /// <summary>Seconds after taking damage before mob recall is cancelled. Default 8.</summary>
        public float damageGraceSeconds = 8f;

        /// <summary>Seconds of zero kills before mobs recall to the anchor. 0 disables the no-kill check. Default 0.</summary>
        public float noKillRecallSeconds = 0f;

        /// <summary>Speed multiplier during mob recall. Default 0.06.</summary>
        public float recallMoveSpeed = 0.06f;

        /// <summary>Distance from the anchor at which mobs stop recalling (blocks). Default 5.</summary>
        public float recallStopDistance = 5f;

        /// <summary>Seconds of an entity being stationary before forced teleport during recall. 0 = disabled. Default 5.</summary>
        public float recallStuckTeleportSeconds = 5f;

        /// <summary>
        /// Target for recall. "anchor" returns mobs to the encounter anchor (arena center).
        /// </summary>
        public string recallTarget = "anchor";

        /// <summary>True when any leash behavior is configured.</summary>
        public bool IsActive => enabled && (leashRange > 1f || noKillRecallSeconds > 0f);
    }
}
