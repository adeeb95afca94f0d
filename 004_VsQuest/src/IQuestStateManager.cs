using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// Service for managing quest state transitions and validation.
    /// Centralizes logic for checking quest completability, advancing stages, and quest completion.
    /// </summary>
    public interface IQuestStateManager
    {
        /// <summary>
        /// Advance to next stage or complete quest if at last stage
        /// </summary>
        bool AdvanceStage(ActiveQuest activeQuest, Quest quest);

        /// <summary>
        /// Check if current stage is completable
        /// </summary>
        bool IsCurrentStageCompletable(ActiveQuest activeQuest, IPlayer byPlayer, Quest quest);

        /// <summary>
        /// Check if quest is completable (all stages or last stage)
        /// </summary>
        bool IsCompletable(ActiveQuest activeQuest, IPlayer byPlayer);

        /// <summary>
        /// Check if all stages are complete
        /// </summary>
        bool AreAllStagesComplete(ActiveQuest activeQuest, IPlayer byPlayer, Quest quest);

        /// <summary>
        /// Complete the quest
        /// </summary>
        void CompleteQuest(ActiveQuest activeQuest, IPlayer byPlayer);
    }
}
