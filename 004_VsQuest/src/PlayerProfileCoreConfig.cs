/*
 * Profile display settings, grouped by blank lines into tab toggles, overview-section toggles,
 * header details and chips. Every flag defaults to true except ShowPlaytimeInHeader.
 */
using VsQuest;

namespace VsQuest
{
    public class PlayerProfileCoreConfig
    {
        public bool ShowOverviewTab { get; set; } = true;
        public bool ShowBossesTab { get; set; } = true;
        public bool ShowQuestsTab { get; set; } = true;
        public bool ShowSealsTab { get; set; } = true;
        public bool ShowAchievementsTab { get; set; } = true;
        public bool ShowRunesTab { get; set; } = true;
        public bool ShowLeadersTab { get; set; } = true;
        public bool HideEmptyTabs { get; set; } = true;

        public bool ShowBossesInOverview { get; set; } = true;
        public bool ShowQuestsInOverview { get; set; } = true;
        public bool ShowAchievementsInOverview { get; set; } = true;
        public bool ShowPlaytimeInOverview { get; set; } = true;
        public bool ShowDeathsInOverview { get; set; } = true;
        public bool ShowPvPInOverview { get; set; } = true;
        public bool ShowCustomOverviewWidgets { get; set; } = true;

        /// <summary>
        /// This is the only flag in the class that defaults to false.
        /// </summary>
        public bool ShowPlaytimeInHeader { get; set; } = false;
        public bool ShowFirstJoinDate { get; set; } = true;
        public bool ShowLastOnlineDate { get; set; } = true;
        /// <summary>
        /// IconStyle is plain text, not an enum, so any string is accepted here; nothing in this
        /// class limits it to known styles.
        /// </summary>
        public string IconStyle { get; set; } = "silhouette";

        public bool ShowPlayerTitleChip { get; set; } = true;
        public bool ShowOnlineStatusChip { get; set; } = true;
    }
}
