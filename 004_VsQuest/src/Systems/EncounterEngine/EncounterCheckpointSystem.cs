using System;
using System.Collections.Generic;
using Vintagestory.API.Server;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Runtime wave checkpoint management per encounter instance.
    /// Tracks the last reached stage so players can retry from there.
    /// </summary>
    public class EncounterCheckpointSystem
    {
        private readonly ICoreServerAPI sapi;
        private readonly EncounterCheckpointConfig config;
        private readonly string encounterId;

        /// <summary>Last saved wave checkpoint.</summary>
        private EncounterCheckpointState lastCheckpoint;

        /// <summary>History of checkpoints reached.</summary>
        private readonly List<EncounterCheckpointState> checkpointHistory = new();

        /// <summary>Event fired when a checkpoint is reached.</summary>
        public event Action<string /*encounterId*/, string /*checkpointId*/, int /*stageIndex*/> OnCheckpointReached;

        /// <summary>Event fired when a retry begins.</summary>
        public event Action<string /*encounterId*/, string /*checkpointId*/, int /*retryCount*/> OnRetryStarted;

        public EncounterCheckpointSystem(ICoreServerAPI sapi, EncounterCheckpointConfig config, string encounterId)
        {
            this.sapi = sapi;
            this.config = config;
            this.encounterId = encounterId;
        }

        /// <summary>Whether any checkpoint has been reached.</summary>
        public bool HasCheckpoint => lastCheckpoint != null;

        /// <summary>The last reached checkpoint, or null.</summary>
        public EncounterCheckpointState LastCheckpoint => lastCheckpoint;

        /// <summary>
        /// Mark a checkpoint as reached.
        /// Overwrites any previous checkpoint (latest takes priority).
        /// </summary>
        public void ReachCheckpoint(string checkpointId, int stageIndex, List<string> participants)
        {
            // A missing or invalid config silently ignores the call, so no checkpoint is recorded
            // and HasCheckpoint stays false.
            if (config == null || !config.IsValid()) return;

            // The id must be declared in the config (compared ignoring case); unknown ids are
            // dropped without touching the previous checkpoint.
            var checkpoint = config.checkpoints.Find(c =>
                c != null && string.Equals(c.checkpointId, checkpointId, StringComparison.OrdinalIgnoreCase));
            if (checkpoint == null) return;

            // The caller's checkpointId spelling is stored, not the config entry's, so case may
            // differ from the declared id.
            lastCheckpoint = new EncounterCheckpointState
            {
                checkpointId = checkpointId,
                stageIndex = stageIndex,
                savedAtMs = sapi?.World?.ElapsedMilliseconds ?? 0,
                retryCount = 0,
                participantUids = participants != null ? new List<string>(participants) : new List<string>()
            };

            // History keeps every reached state, including repeats of the same id; only Clear
            // empties it.
            checkpointHistory.Add(lastCheckpoint);

            // Raised after lastCheckpoint is replaced, so handlers already see the new state
            // through LastCheckpoint.
            OnCheckpointReached?.Invoke(encounterId, checkpointId, stageIndex);
        }

        /// <summary>
        /// Check if a retry is available (checkpoint exists and retries remaining).
        /// </summary>
        public bool CanRetry()
        {
            if (lastCheckpoint == null || config == null) return false;
            // maxRetries of 0 or less means unlimited retries; with maxRetries 3, retries 1 to 3
            // are allowed and the fourth is refused.
            if (config.maxRetries > 0 && lastCheckpoint.retryCount >= config.maxRetries) return false;

            // Check expiry
            if (config.expirySeconds > 0 && sapi != null)
            {
                // Milliseconds to seconds: saved at 10000 ms and now 70000 ms gives 60 s, which
                // fails an expirySeconds of 30.
                var elapsed = (sapi.World.ElapsedMilliseconds - lastCheckpoint.savedAtMs) / 1000.0;
                if (elapsed > config.expirySeconds) return false;
            }

            return true;
        }

        /// <summary>
        /// Start a retry from the last checkpoint. Increments retry count.
        /// Returns the stage index to resume from, or -1 if retry not available.
        /// </summary>
        public int StartRetry()
        {
            if (!CanRetry()) return -1;

            // Incremented before the event fires, so the first retry reports a count of 1.
            lastCheckpoint.retryCount++;

            OnRetryStarted?.Invoke(encounterId, lastCheckpoint.checkpointId, lastCheckpoint.retryCount);

            return lastCheckpoint.stageIndex;
        }

        /// <summary>
        /// Get the stage index of the last checkpoint.
        /// Returns 0 if no checkpoint (start from beginning).
        /// </summary>
        public int GetResumeStage()
        {
            // Returns 0 both with no checkpoint and with a checkpoint at stage 0; use
            // HasCheckpoint to tell them apart.
            return lastCheckpoint?.stageIndex ?? 0;
        }

        /// <summary>
        /// Clear the checkpoint state (encounter ended or reset).
        /// </summary>
        public void Clear()
        {
            lastCheckpoint = null;
            checkpointHistory.Clear();
        }

        /// <summary>Get checkpoint reached log.</summary>
        public IReadOnlyList<EncounterCheckpointState> History => checkpointHistory;
    }
}
