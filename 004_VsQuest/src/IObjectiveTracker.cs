using System.Collections.Generic;

namespace VsQuest
{
    #region Objective Tracker Interface
    /// <summary>
    /// Interface that all objective type trackers must implement.
    /// Used by the dispatcher pattern to route objectives to the appropriate tracker.
    /// </summary>
    public interface IObjectiveTracker
    {
        /// <summary>
        /// Get the objective type this tracker handles (e.g., "craft", "kill", "explore")
        /// </summary>
        string ObjectiveType { get; }

        /// <summary>
        /// Check if the objective is complete
        /// </summary>
        bool IsComplete { get; }

        /// <summary>
        /// Get current total progress for display purposes
        /// </summary>
        int CurrentProgress { get; }

        /// <summary>
        /// Get required total progress for display purposes
        /// </summary>
        int RequiredProgress { get; }

        /// <summary>
        /// Reset the tracker to initial state
        /// </summary>
        void Reset();

        /// <summary>
        /// Get progress data to persist across serialization
        /// </summary>
        List<int> GetProgress();

        /// <summary>
        /// Restore progress from serialized data
        /// </summary>
        void SetProgress(int progress);
    }
    #endregion
}
