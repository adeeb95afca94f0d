using System;
using ArcanumLib.Events.Payloads;
using VsQuest.Events;

using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Event names published by the EncounterEngine on the universal IEventBus.
    /// Listeners subscribe with: <c>eventBus.Subscribe(EncounterEventNames.X, handler)</c>.
    /// </summary>
    public static class EncounterEventNames
    {
        /// <summary>
        /// The payload type noted beside each name must match between publisher and subscriber.
        /// Change the name and the payload together.
        /// </summary>
        public const string Started = "encounter.started";           // payload: EncounterStartedPayload
        public const string WaveStarted = "encounter.wave.started";       // payload: EncounterWaveStartedPayload
        public const string WaveCleared = "encounter.wave.cleared";       // payload: EncounterWaveClearedPayload
        /// <summary>
        /// Distinct from QuestEventNames.BossSpawned ("boss.spawned") and BossDefeated
        /// ("boss.defeated").
        /// </summary>
        public const string BossSpawned = "encounter.boss.spawned";       // payload: EncounterBossSpawnedPayload
        public const string BossDefeated = "encounter.boss.defeated";      // payload: EncounterBossDefeatedPayload
        public const string Completed = "encounter.completed";         // payload: EncounterCompletedPayload
        public const string Failed = "encounter.failed";            // payload: EncounterFailedPayload
        public const string DifficultySelected = "encounter.difficulty.selected"; // payload: EncounterDifficultySelectedPayload
        /// <summary>
        /// CooldownStarted and CooldownEnded share one payload type.
        /// </summary>
        public const string CooldownStarted = "encounter.cooldown.started"; // payload: EncounterCooldownPayload
        public const string CooldownEnded = "encounter.cooldown.ended";   // payload: EncounterCooldownPayload

        // Advanced encounter events
        public const string BossPhaseChanged = "encounter.boss.phasechanged";     // payload: BossPhaseChangedPayload
        public const string BossEnraged = "encounter.boss.enraged";          // payload: BossEnragedPayload
        public const string BossAddsSpawned = "encounter.boss.adds.spawned";      // payload: BossAddsSpawnedPayload
        public const string BossAddsAllDead = "encounter.boss.adds.alldead";      // payload: BossAddsAllDeadPayload
        public const string AffixesRolled = "encounter.boss.affixes.rolled";    // payload: AffixesRolledPayload
        public const string CheckpointReached = "encounter.checkpoint.reached";  // payload: CheckpointReachedPayload
        public const string SpectatorStarted = "encounter.spectator.started";   // payload: SpectatorStartedPayload
        public const string SpectatorStopped = "encounter.spectator.stopped";   // payload: SpectatorStoppedPayload
    }
}
