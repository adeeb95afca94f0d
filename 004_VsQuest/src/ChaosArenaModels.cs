using System;
using System.Collections.Generic;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Services;

namespace VsQuest
{
    /// <summary>
    /// A single active hazard inside an arena, with its area, lifetime and damage.
    /// </summary>
    public class ChaosArenaHazard
    {
        public ChaosArenaHazardType Type;
        public Vec3d Center;        // world-space origin the hazard radiates from
        public float Radius;
        public int RemainingMs;
        public float DamagePerSecond;
    }

    /// <summary>
    /// Per-player state within an arena instance.
    /// Kills, deaths, and team assignment.
    /// </summary>
    public class ChaosArenaPlayerStats
    {
        public string PlayerUID;
        public string PlayerName;
        public int Kills;
        public int Deaths;
        public int Assists;
        public int RoundsWon;
        public int DamageDealt;
        public int DamageTaken;
        public int HazardsTriggered;
        public int Score;
        public bool IsSpectator;
        public long LastDeathMs;
        public int RespawnCount;
        public ChaosArenaTeam Team = ChaosArenaTeam.None;
        public bool IsAlive = true;
    }

    /// <summary>
    /// Leaderboard entry. Aggregated across all matches played on this server.
    /// </summary>
    [ProtoContract(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
    public class ChaosArenaLeaderboardEntry
    {
        /// <summary>
        /// ImplicitFields numbers public members alphabetically, so adding or renaming a public
        /// member can shift the numbers and break data that was already serialized.
        /// </summary>
        public string PlayerUID;
        public string PlayerName;
        public int TotalKills;
        public int TotalDeaths;
        public int TotalWins;
        public int TotalLosses;
        public int TotalMatchesPlayed;
        public int HighestKillStreak;
        public int TotalScore;
        /// <summary>
        /// Zero matches gives 0 rather than dividing by zero. For example, 3 wins in 4 matches
        /// gives 0.75.
        /// </summary>
        [ProtoIgnore]
        public double WinRate => TotalMatchesPlayed > 0 ? (double)TotalWins / TotalMatchesPlayed : 0;
    }

    /// <summary>
    /// Hazard pool for weighted random selection. Different arenas can have
    /// different hazard pools.
    /// </summary>
    [ProtoContract(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
    public class ChaosArenaHazardPool
    {
        public ChaosArenaHazardType[] EnabledHazards;
        public Dictionary<ChaosArenaHazardType, float> Weights;
    }

    /// <summary>
    /// Reward definition for match completion.
    /// </summary>
    [ProtoContract(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
    public class ChaosArenaReward
    {
        public string ItemCode;
        [System.ComponentModel.DefaultValue(1)]
        public int Quantity = 1;
        /// <summary>
        /// With the default of 1, only the first-placed player receives this reward. A value of 3
        /// covers places 1 to 3.
        /// </summary>
        [System.ComponentModel.DefaultValue(1)]
        public int MaxPlacement = 1;   // only grant if player placed <= this rank
        [System.ComponentModel.DefaultValue(100)]
        public int ScoreReward = 100;   // bonus leaderboard points
    }

    /// <summary>
    /// Runtime state of one arena: position, players, match progress and
    /// the scheduled hazard callbacks.
    /// </summary>
    public class ChaosArenaInstance
    {
        public Vec3d Center;
        public float Radius;
        public int Dimension;
        public bool IsActive;
        public BlockPos BlockPos;
        public string NextHazardCallbackKey;
        public long HazardTickId;
        public List<ChaosArenaHazard> ActiveHazards = new List<ChaosArenaHazard>();
        /// <summary>
        /// The reference is readonly, so this list is only ever cleared in place and never
        /// replaced.
        /// </summary>
        public readonly List<string> ActiveHazardCallbackKeys = new List<string>();

        public int CurrentRound;
        public ChaosArenaMatchMode Mode = ChaosArenaMatchMode.FreeForAll;
        /// <summary>
        /// Player UIDs are matched case-sensitively here and in PlayerUids.
        /// </summary>
        public Dictionary<string, ChaosArenaPlayerStats> PlayerStats = new Dictionary<string, ChaosArenaPlayerStats>(StringComparer.Ordinal);
        public HashSet<string> PlayerUids = new HashSet<string>(StringComparer.Ordinal);
        public long MatchStartMs;
        public int TotalRounds = 3;
        public ChaosArenaMutator ActiveMutator = ChaosArenaMutator.None;
        public List<ChaosArenaReward> Rewards = new List<ChaosArenaReward>();
        public ChaosArenaHazardPool HazardPool;
        public List<string> KillFeed = new List<string>();
        public Dictionary<string, int> KothPoints = new Dictionary<string, int>(StringComparer.Ordinal);
        public string KothHolderUid;
        /// <summary>
        /// These defaults match ChaosArenaCoreConfig: 0 means no respawn and -1 means unlimited
        /// respawns.
        /// </summary>
        public int RespawnDelayMs = 0;
        public int MaxRespawns = -1;
        public Systems.ArenaBots.ArenaBotConfig BotConfig;

        /// <summary>
        /// Resets only match progress and players; position, radius, mode, rounds, rewards, hazard
        /// pool and bot config stay, so the same instance can host another match. Calling it twice
        /// is harmless because each handle is cleared after it is cancelled.
        /// </summary>
        public void Cleanup(ICoreServerAPI sapi) {
            ActiveHazards.Clear();
            PlayerUids.Clear();
            PlayerStats.Clear();
            KillFeed.Clear();
            KothPoints.Clear();
            IsActive = false;
            CurrentRound = 0;
            ActiveMutator = ChaosArenaMutator.None;
            KothHolderUid = null;
            if (!string.IsNullOrEmpty(NextHazardCallbackKey)) {
                QuestDeferred.Cancel(NextHazardCallbackKey);
                NextHazardCallbackKey = null;
            }
            // With a null sapi the tick id is kept, so a later Cleanup call that has sapi can
            // still unregister the listener.
            if (HazardTickId != 0 && sapi != null) {
                sapi.Event.UnregisterGameTickListener(HazardTickId);
                HazardTickId = 0;
            }
            // Empty or null keys are skipped rather than passed to Cancel.
            foreach (var key in ActiveHazardCallbackKeys) {
                if (!string.IsNullOrEmpty(key)) QuestDeferred.Cancel(key);
            }
            ActiveHazardCallbackKeys.Clear();
        }
    }

    /// <summary>
    /// Server-wide default config.
    /// </summary>
    public class ChaosArenaCoreConfig
    {
        public bool Enabled { get; set; } = false;
        public int HazardIntervalMs { get; set; } = 8000;
        public float ArenaDefaultRadius { get; set; } = 20f;
        public ChaosArenaMatchMode DefaultMode { get; set; } = ChaosArenaMatchMode.FreeForAll;
        public int DefaultRounds { get; set; } = 3;
        public bool MutatorsEnabled { get; set; } = true;
        public int RespawnDelayMs { get; set; } = 0;   // 0 = no respawn; >0 = delay in ms
        public int MaxRespawns { get; set; } = -1;     // -1 = unlimited
        public bool KillFeedEnabled { get; set; } = true;
        public bool LeaderboardEnabled { get; set; } = true;
        public int PointsPerKill { get; set; } = 10;
        public int PointsPerRoundWin { get; set; } = 50;
        public int PointsPerMatchWin { get; set; } = 100;
        public int KothPointsPerSecond { get; set; } = 1;
        public int KothPointsToWin { get; set; } = 60;
        public int MinPlayersToStart { get; set; } = 2;
        public int CountdownSeconds { get; set; } = 10;
        /// <summary>
        /// This starts non-null, so a server with no bot settings still has a config object.
        /// </summary>
        public Systems.ArenaBots.ArenaBotConfig BotConfig { get; set; } = new VsQuest.Systems.ArenaBots.ArenaBotConfig();
    }

    /// <summary>
    /// Per-quest arena configuration. Overrides server defaults for a specific
    /// quest or action item placement. A zero, -1 or null value means "use the
    /// server-wide default from ChaosArenaCoreConfig."
    /// </summary>
    [ProtoContract(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
    public class ChaosArenaQuestPackConfig
    {
        /// <summary>
        /// Implicit field numbering also applies here, so renaming or adding members changes the
        /// wire layout.
        /// </summary>
        public string arenaKey;              // unique identifier for the arena
        public float radius;                 // override radius (0 = use server default)
        public Systems.ArenaBots.ArenaBotConfig botConfig; // override bot config (null = use server default)
        public ChaosArenaHazardPool hazardPool; // override hazard pool (null = use default)
        public int totalRounds;             // override round count (0 = use server default)
        public int minPlayersToStart = 0;   // override min players (0 = use server default)
        public ChaosArenaMatchMode mode = ChaosArenaMatchMode.FreeForAll;
        public List<ChaosArenaReward> rewards = new List<ChaosArenaReward>();
        /// <summary>
        /// -1 is used as the sentinel here because 0 already means "no respawn" in the core config.
        /// </summary>
        [System.ComponentModel.DefaultValue(-1)]
        public int respawnDelayMs = -1;     // override (-1 = use default)
        [System.ComponentModel.DefaultValue(-1)]
        public int maxRespawns = -1;        // override (-1 = use default)

        /// <summary>
        /// Only the key is checked, and a whitespace-only key counts as missing.
        /// </summary>
        public bool IsValid() => !string.IsNullOrWhiteSpace(arenaKey);
    }
}
