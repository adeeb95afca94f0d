using System;
using System.Collections.Generic;
using ProtoBuf;

namespace VsQuest.Systems.Reputation
{
    /// <summary>
    /// Persisted progression snapshot for a single player.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllFields)]
    public class PlayerProgressData
    {
        /// <summary>
        /// Keys in every map of this record compare case-insensitively, so ids differing only in
        /// case share one entry.
        /// </summary>
        public Dictionary<string, int> reputations = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> currencies = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> firstClears = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> killCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One best-result entry per ladder id; a new entry starts with no waves and the MaxValue
        /// time sentinel.
        /// </summary>
        public Dictionary<string, BestResult> bestResults = new Dictionary<string, BestResult>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> purchaseCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Kept beside purchaseCounts under the same case-insensitive keys.
        /// </summary>
        public Dictionary<string, long> purchaseTimestamps = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Snapshot of a player's best run for one ladder entry.</summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllFields)]
    public class BestResult
    {
        /// <summary>Highest wave reached or 0 if not set.</summary>
        public int bestWaves;
        /// <summary>Fastest clear time in minutes or double.MaxValue sentinel if not set.</summary>
        public double bestTimeMinutes = double.MaxValue;
        public int totalKills;
        public int deathlessKills;
        public int bestChallengesCount;
        public int totalDeaths;
    }

    /// <summary>
    /// One entry for a shared leaderboard; all fields are serialized implicitly by protobuf-net.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllFields)]
    public class GlobalRecord
    {
        public string playerUid;
        public string playerName;
        /// <summary>
        /// Defaults to ranking by time when no metric is given.
        /// </summary>
        public string metric = "time";
        public double bestTimeMinutes;
        public int waveCount;
        public int deaths;
        public long timestamp;
    }
}
