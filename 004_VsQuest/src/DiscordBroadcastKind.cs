/*
 * Enumerates the kinds of broadcast sent to Discord, such as quest completions, boss defeats,
 * encounters and rewards; Generic is zero.
 */
namespace VsQuest
{
    public enum DiscordBroadcastKind
    {
        Generic = 0,
        QuestCompleted = 1,
        BossDefeated = 2,
        Reroll = 3,
        TrialRotation = 4,
        BossHuntEvent = 5,
        CaseReward = 6,
        AchievementUnlocked = 7,
        EncounterPreparation = 8,
        EncounterCompleted = 9,
        EncounterFailed = 10,
        SeasonalEvent = 11,
        Case = 12,
    }
}
