using System.Collections.Generic;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Per-encounter orthogonal block that declares progress checkpoints tied to
    /// encounter stages.
    /// </summary>
    public class EncounterCheckpointConfig
    {
        public List<EncounterCheckpointDefinition> checkpoints = new List<EncounterCheckpointDefinition>();
        public bool persistAcrossRestart = true;
        /// <summary>
        /// Default retry limit per checkpoint; the state keeps the count in retryCount.
        /// </summary>
        public int maxRetries = 3;
        public double expirySeconds = 600;

        public bool IsValid()
        {
            // A block with no checkpoints is invalid, not merely empty.
            if (checkpoints == null || checkpoints.Count == 0) return false;
            foreach (var d in checkpoints)
            {
                if (d == null || !d.IsValid()) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Defines a single checkpoint tied to the specified stage.
    /// </summary>
    public class EncounterCheckpointDefinition
    {
        public string checkpointId;
        public int stageIndex;
        public string reachedMessageKey;

        public bool IsValid()
        {
            // Stage index zero is allowed; the message key is optional.
            return !string.IsNullOrWhiteSpace(checkpointId) && stageIndex >= 0;
        }
    }

    /// <summary>
    /// Runtime state for an active or interrupted checkpoint attempt.
    /// </summary>
    public class EncounterCheckpointState
    {
        public string checkpointId;
        public int stageIndex;
        /// <summary>
        /// Holds milliseconds, while expirySeconds in the config is in seconds; convert units
        /// before comparing them.
        /// </summary>
        public double savedAtMs;
        public int retryCount;
        public List<string> participantUids = new List<string>();
    }
}
