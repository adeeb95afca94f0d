/*
 * Returns the progress text for one active quest by handing the same server API, player and quest
 * directly to QuestProgressTextUtil.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest.Systems.Management
{
    /// <summary>Formats active-quest progress lines.</summary>
    public static class ProgressTextFormatter
    {
        public static string GetActiveQuestText(ICoreServerAPI sapi, IPlayer player, ActiveQuest activeQuest)
            => QuestProgressTextUtil.GetActiveQuestText(sapi, player, activeQuest);
    }
}
