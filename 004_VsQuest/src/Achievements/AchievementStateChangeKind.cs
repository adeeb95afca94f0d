/*
 * Labels an achievement state change as a full sync, an unlock or a progress update.
 */
namespace VsQuest.Achievements
{
    public enum AchievementStateChangeKind
    {
        FullSync,
        Unlocked,
        Progress
    }
}
