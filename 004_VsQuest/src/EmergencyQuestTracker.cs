/*
 * Plain data holders for world-event bookkeeping, none of which has behaviour.
 * EmergencyQuestTracker records one emergency quest tied to a cascade: its issue time and deadline
 * in hours, the completions required against those made, failures, the success and failure event
 * ids, and which players were assigned or have completed it. EmergencyQuestStatus and
 * WorldEventStats are summary shapes for reporting that state.
 */
using System.Collections.Generic;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using ArcanumLib.Logging;
using VsQuest;

namespace VsQuest
{
    /// <summary>
    /// Player-driven emergency quest issued when a world event cascades.
    /// </summary>
    public class EmergencyQuestTracker
    {
        public string QuestId;
        public string CascadeTargetEventId;
        public double IssuedAtHours;
        public double DeadlineHours;
        public int RequiredCompletions;
        public int Completions;
        public int Failures;
        public string FailureEventId;
        public string SuccessEventId;
        public List<string> AssignedPlayerUIDs;
        public List<string> CompletedPlayerUIDs;
        public bool IsResolved;
    }

    public class EmergencyQuestStatus
    {
        public string QuestId;
        public bool IsActive;
        public int Completions;
        public int RequiredCompletions;
        public double MinutesRemaining;
        public int AssignedCount;
        public int FailureCount;
    }

    public class WorldEventStats
    {
        public int TotalEventsOccurred;
        public int TotalPrevented;
        public int TotalUnprevented;
        public int ActiveConsequences;
        public int PendingCascades;
        public string MostFrequentEvent;
        public int LongestCascadeChain;
    }
}
