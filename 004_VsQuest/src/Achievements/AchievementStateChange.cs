/*
 * Immutable value pairing a change kind with an optional achievement id, which stays null when
 * only a kind is given.
 */
using ProtoBuf;
namespace VsQuest.Achievements
{
    public readonly struct AchievementStateChange
    {
        public AchievementStateChangeKind Kind { get; }
        public string AchievementId { get; }
        public AchievementStateChange(AchievementStateChangeKind kind, string achievementId = null)
        {
            Kind = kind;
            AchievementId = achievementId;
        }
    }
}
