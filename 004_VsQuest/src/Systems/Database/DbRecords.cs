/*
 * Three plain record types hold per-player values as public auto-properties with no validation or
 * behavior. Unset strings and the list start as null, and numbers start at zero.
 */
using System.Collections.Generic;
using VsQuest;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace VsQuest.Systems.Database
{
    public class DbLeaderboardEntry
    {
        public string PlayerUID { get; set; }
        public string PlayerName { get; set; }
        /// <summary>
        /// A double, so fractional scores are kept.
        /// </summary>
        public double Score { get; set; }
    }

    public class DbEncounterRecord
    {
        public string PlayerUID { get; set; }
        public string PlayerName { get; set; }
        public string EncounterId { get; set; }
        public string DifficultyId { get; set; }
        public string Metric { get; set; }
        /// <summary>
        /// Seconds in a double, unlike PlaytimeMs, which is whole milliseconds in a long.
        /// </summary>
        public double DurationSeconds { get; set; }
        public int WaveCount { get; set; }
        public int Deaths { get; set; }
        public int ChallengeCount { get; set; }
        /// <summary>
        /// A string, so no date format is enforced.
        /// </summary>
        public string RecordedAt { get; set; }
    }

    public class DbProfileSnapshot
    {
        public string PlayerUID { get; set; }
        public string PlayerName { get; set; }
        public string EquippedTitleId { get; set; }
        public int AchievementPoints { get; set; }
        public int AchievementsUnlocked { get; set; }
        public int SealsCompleted { get; set; }
        public int TrialReputation { get; set; }
        public int TotalBossKills { get; set; }
        public int CompletedQuests { get; set; }
        public int TotalDeaths { get; set; }
        public int PvPKills { get; set; }
        public int PvPDeaths { get; set; }
        public long PlaytimeMs { get; set; }
        /// <summary>
        /// Starts null, not empty, so check it before iterating.
        /// </summary>
        public List<string> ShowcaseIds { get; set; }
    }
}
