/*
 * Payload classes for encounter events, each implementing ArcanumLib's IEvent and holding only
 * auto-properties with no behavior. Every class names its encounter through EncounterId. Several
 * also repeat DifficultyId, BossKey or participant lists, so a handler can correlate related
 * events without looking up other state. The values are whatever the publisher assigns; nothing
 * here computes or checks them.
 */
using System.Collections.Generic;
using ArcanumLib.Events;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Event fired when an encounter starts.
    /// </summary>
    public class EncounterStartedEvent : IEvent
    {
        public string EncounterId { get; set; }
        public string DifficultyId { get; set; }
        /// <summary>
        /// The list is not initialized here, so it stays null unless the publisher assigns it.
        /// </summary>
        public List<string> ParticipantUids { get; set; }
        public int TotalWaves { get; set; }
    }

    /// <summary>
    /// Event fired when an encounter wave starts.
    /// </summary>
    public class EncounterWaveEvent : IEvent
    {
        public string EncounterId { get; set; }
        public string DifficultyId { get; set; }
        public int WaveIndex { get; set; }
        /// <summary>
        /// Carrying TotalWaves with WaveIndex lets a handler show progress from this event alone.
        /// </summary>
        public int TotalWaves { get; set; }
        public string WaveId { get; set; }
    }

    /// <summary>
    /// Event fired when an encounter boss spawns.
    /// </summary>
    public class EncounterBossEvent : IEvent
    {
        public string EncounterId { get; set; }
        public string BossKey { get; set; }
        public string EntityCode { get; set; }
        public long EntityId { get; set; }
    }

    /// <summary>
    /// Event fired when an encounter is completed successfully.
    /// </summary>
    public class EncounterCompletedEvent : IEvent
    {
        public string EncounterId { get; set; }
        public string DifficultyId { get; set; }
        public List<string> ParticipantUids { get; set; }
        /// <summary>
        /// DurationSeconds and TotalDeaths are set by the publisher; this class only carries them.
        /// </summary>
        public double DurationSeconds { get; set; }
        public int TotalDeaths { get; set; }
    }

    /// <summary>
    /// Event fired when an encounter fails.
    /// </summary>
    public class EncounterFailedEvent : IEvent
    {
        public string EncounterId { get; set; }
        public string DifficultyId { get; set; }
        public string FailureReason { get; set; }
        public List<string> ParticipantUids { get; set; }
    }

    /// <summary>
    /// Event fired when difficulty is selected for an encounter.
    /// </summary>
    public class EncounterDifficultyEvent : IEvent
    {
        public string EncounterId { get; set; }
        public string DifficultyId { get; set; }
        public string PlayerUid { get; set; }
    }

    /// <summary>
    /// Event fired when encounter cooldown starts.
    /// </summary>
    public class EncounterCooldownEvent : IEvent
    {
        public string EncounterId { get; set; }
        /// <summary>
        /// CooldownEndTotalHours is a plain double with no conversion or validation here.
        /// </summary>
        public double CooldownEndTotalHours { get; set; }
    }

    /// <summary>
    /// Carries both the previous and the new phase index for the boss named by BossKey, so a
    /// handler can tell which transition happened.
    /// </summary>
    public class EncounterPhaseEvent : IEvent
    {
        public string EncounterId { get; set; }
        public string BossKey { get; set; }
        public int OldPhaseIndex { get; set; }
        public int NewPhaseIndex { get; set; }
    }

    /// <summary>
    /// Pairs an add count with the boss key and the phase index it belongs to.
    /// </summary>
    public class EncounterAddsEvent : IEvent
    {
        public string EncounterId { get; set; }
        public string BossKey { get; set; }
        public int PhaseIndex { get; set; }
        public int AddCount { get; set; }
    }

    /// <summary>
    /// AffixIds is uninitialized, so it is null unless the publisher assigns a list.
    /// </summary>
    public class EncounterAffixEvent : IEvent
    {
        public string EncounterId { get; set; }
        public string BossKey { get; set; }
        public List<string> AffixIds { get; set; }
    }

    /// <summary>
    /// Identifies a checkpoint both by its id and by its stage index.
    /// </summary>
    public class EncounterCheckpointEvent : IEvent
    {
        public string EncounterId { get; set; }
        public string CheckpointId { get; set; }
        public int StageIndex { get; set; }
    }

    /// <summary>
    /// Names the encounter and the single player the spectator event concerns.
    /// </summary>
    public class EncounterSpectatorEvent : IEvent
    {
        public string EncounterId { get; set; }
        public string PlayerUid { get; set; }
    }
}
