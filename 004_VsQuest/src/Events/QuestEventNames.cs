/*
 * Names for quest, player, boss, reputation, achievement, title, trial, encounter, world event and
 * playtime events, written as dot-separated lowercase strings whose first segment is the subject.
 */
using VsQuest.Achievements;

namespace VsQuest.Events
{
    public static class QuestEventNames
    {
        public const string QuestAccepted = "quest.accepted";
        public const string QuestCompleted = "quest.completed";
        public const string QuestFailed = "quest.failed";
        public const string QuestRemoved = "quest.removed";
        public const string QuestStageAdvanced = "quest.stage.advanced";
        public const string ObjectiveCompleted = "quest.objective.completed";
        public const string ObjectiveProgress = "quest.objective.progress";
        public const string PlayerJoin = "player.join";
        public const string PlayerDisconnect = "player.disconnect";
        public const string PlayerDeath = "player.death";
        public const string PlayerLevelUp = "player.levelup";
        /// <summary>
        /// "boss.spawned" is a different string from EncounterEventNames.BossSpawned
        /// ("encounter.boss.spawned"), so the two are separate event names; the same is true of
        /// BossDefeated.
        /// </summary>
        public const string BossSpawned = "boss.spawned";
        public const string BossDefeated = "boss.defeated";
        public const string ReputationChanged = "reputation.changed";
        public const string AchievementUnlocked = "achievement.unlocked";
        public const string TitleEquipped = "title.equipped";
        public const string TrialStarted = "trial.started";
        public const string TrialCompleted = "trial.completed";
        public const string EncounterRecorded = "encounter.recorded";
        public const string WorldEventStarted = "worldevent.started";
        public const string WorldEventEnded = "worldevent.ended";
        /// <summary>
        /// Prevented and Failed are two distinct name strings for world events.
        /// </summary>
        public const string WorldEventPrevented = "worldevent.prevented";
        public const string WorldEventFailed = "worldevent.failed";
        public const string WorldEventPhaseChanged = "worldevent.phase.changed";
        public const string WorldEventScheduledFired = "worldevent.scheduled.fired";
        public const string WorldEventPlayerTriggered = "worldevent.player.triggered";

        /// <summary>
        /// PlaytimeUpdated uses "playtime" as a top-level subject of its own.
        /// </summary>
        public const string PlaytimeUpdated = "playtime.updated";

        /// <summary>
        /// LoginStreak's value "player.loginstreak" falls under the player prefix, even though it
        /// is declared apart from the other player names.
        /// </summary>
        public const string LoginStreak = "player.loginstreak";
    }
}
