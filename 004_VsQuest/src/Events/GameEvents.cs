/*
 * Payload types for the ArcanumLib event bus. Each implements IEvent, so it can be used with
 * VsQuestApi's SubscribeEvent and PublishEvent. They are property bags with no behaviour, grouped
 * by subject: players, quests, bosses, reputation, achievements, world events and encounter
 * telemetry. Derived types extend a base: PlayerDeathEvent inherits PlayerUid and PlayerName from
 * PlayerEvent, and QuestStageEvent and QuestObjectiveEvent inherit the quest id and player fields
 * from QuestEvent.
 */
using ArcanumLib.Events;
using Vintagestory.API.Common;

namespace VsQuest.Events
{
    // ─── Player events ───

    public class PlayerEvent : IEvent
    {
        public string PlayerUid { get; set; }
        public string PlayerName { get; set; }
    }

    public class PlayerDeathEvent : PlayerEvent
    {
        public DamageSource DamageSource { get; set; }
    }

    public class PlaytimeEvent : IEvent
    {
        public string PlayerUid { get; set; }
        /// <summary>
        /// This total is in milliseconds, whereas VsQuestApi reports playtime in hours.
        /// </summary>
        public long TotalMs { get; set; }
    }

    // ─── Quest events ───

    public class QuestEvent : IEvent
    {
        public string QuestId { get; set; }
        public string PlayerUid { get; set; }
        public string PlayerName { get; set; }
    }

    public class QuestStageEvent : QuestEvent
    {
        public int StageIndex { get; set; }
    }

    public class QuestObjectiveEvent : QuestEvent
    {
        public string ObjectiveId { get; set; }
        public int CurrentProgress { get; set; }
        public int RequiredProgress { get; set; }
    }

    // ─── Boss events ───

    public class BossEvent : IEvent
    {
        public string BossKey { get; set; }
        public string PlayerUid { get; set; }
        public string PlayerName { get; set; }
    }

    // ─── Reputation events ───

    public class ReputationEvent : IEvent
    {
        public string PlayerUid { get; set; }
        public string Scope { get; set; }
        public string NpcId { get; set; }
        public int Delta { get; set; }
        public int NewValue { get; set; }
    }

    // ─── Achievement events ───

    public class AchievementEvent : IEvent
    {
        public string PlayerUid { get; set; }
        public string AchievementId { get; set; }
    }

    // ─── World events ───

    public class WorldEvent : IEvent
    {
        public string EventId { get; set; }
        /// <summary>
        /// This is in milliseconds, whereas WorldEventDefinition gives durations in minutes.
        /// </summary>
        public long DurationMs { get; set; }
    }

    // ─── Encounter telemetry ───

    public class EncounterRecordedEvent : IEvent
    {
        public string PlayerUid { get; set; }
        public string EncounterKey { get; set; }
        public string Metric { get; set; }
        public double Value { get; set; }
        public int WaveCount { get; set; }
        public double DurationMinutes { get; set; }
        public int Deaths { get; set; }
    }
}
