/*
 * Protobuf-net message contracts for a player profile screen: requests and responses for one
 * profile, the online player list and a leaderboard, plus a title-equip request and a packet that
 * opens the screen at a tab and target. PlayerProfilePacket is the large payload, nesting boss
 * entries with per-tier rows, title entries, a rune state and active quest rows. Members are
 * matched on the wire by their ProtoMember tag, not by name or declaration order, so a tag once
 * used must keep its meaning. ProfileEventLog stands apart from the packets and keeps a short text
 * log of profile events inside the server-side player data.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VsQuest.Gui.PlayerProfile {
    [ProtoContract]
    public class PlayerProfileRequest
    {
        [ProtoMember(1)]
        public string TargetPlayerUID { get; set; }
    }

    /// <summary>
    /// Carries no fields; sending this message type is itself the whole request.
    /// </summary>
    [ProtoContract]
    public class OnlinePlayerListRequest
    {
    }

    [ProtoContract]
    public class OnlinePlayerListResponse
    {
        /// <summary>
        /// Starts as an empty list rather than null, so code can add entries without a null check;
        /// the other collection members in this file follow the same pattern.
        /// </summary>
        [ProtoMember(1)]
        public List<OnlinePlayerEntry> Players { get; set; } = new List<OnlinePlayerEntry>();
    }

    [ProtoContract]
    public class OnlinePlayerEntry
    {
        [ProtoMember(1)]
        public string PlayerUID { get; set; }
        [ProtoMember(2)]
        public string PlayerName { get; set; }
    }

    [ProtoContract]
    public class LeaderboardRequest
    {
        [ProtoMember(1)]
        public string Category { get; set; }
        [ProtoMember(2)]
        public bool OnlineOnly { get; set; }
    }

    [ProtoContract]
    public class LeaderboardResponse
    {
        /// <summary>
        /// Repeats the Category and OnlineOnly values that LeaderboardRequest carries, so a
        /// response holds the parameters it was built for alongside the entries.
        /// </summary>
        [ProtoMember(1)]
        public string Category { get; set; }
        [ProtoMember(2)]
        public bool OnlineOnly { get; set; }
        [ProtoMember(3)]
        public List<LeaderboardEntry> Entries { get; set; } = new List<LeaderboardEntry>();
    }

    [ProtoContract]
    public class LeaderboardEntry
    {
        [ProtoMember(1)]
        public int Rank { get; set; }
        [ProtoMember(2)]
        public string PlayerUID { get; set; }
        [ProtoMember(3)]
        public string PlayerName { get; set; }
        [ProtoMember(4)]
        public double Score { get; set; }
        [ProtoMember(5)]
        public bool IsOnline { get; set; }

        [ProtoMember(6)]
        public double SecondaryScore { get; set; }
    }

    /// <summary>
    /// Tags here are not in declaration order: 25 and 26 sit after 5, and 34 sits between 28 and
    /// 29. Tags 1 through 38 are all taken, so a new member needs 39 or above, and renumbering an
    /// existing member would make packets written under the old tag decode into the wrong field.
    /// </summary>
    [ProtoContract]
    public class PlayerProfilePacket
    {
        [ProtoMember(1)]
        public int DefeatedBossHuntCount { get; set; }

        [ProtoMember(2)]
        public int DefeatedTrialCount { get; set; }

        [ProtoMember(3)]
        public int TotalBossKills { get; set; }

        [ProtoMember(4)]
        public int ActiveQuests { get; set; }

        [ProtoMember(5)]
        public int CompletedQuests { get; set; }

        [ProtoMember(25)]
        public int TotalQuestCompletions { get; set; }

        [ProtoMember(26)]
        public List<string> CompletedQuestIds { get; set; } = new List<string>();

        [ProtoMember(6)]
        public int AchievementPoints { get; set; }

        [ProtoMember(7)]
        public int UnlockedAchievements { get; set; }

        [ProtoMember(8)]
        public int TotalAchievements { get; set; }

        [ProtoMember(9)]
        public List<PlayerProfileBossEntry> BossEntries { get; set; } = new List<PlayerProfileBossEntry>();

        /// <summary>
        /// Initialized to an empty string, like the other string members of this class, so an
        /// unassigned value reads as "" rather than null.
        /// </summary>
        [ProtoMember(10)]
        public string Title { get; set; } = "";

        [ProtoMember(11)]
        public string TrialRankName { get; set; } = "";

        [ProtoMember(12)]
        public int TrialReputation { get; set; }

        [ProtoMember(13)]
        public int VoidShards { get; set; }

        [ProtoMember(14)]
        public int TotalQuests { get; set; }

        [ProtoMember(15)]
        public int TotalDeaths { get; set; }

        [ProtoMember(16)]
        public int PvPDeaths { get; set; }

        [ProtoMember(17)]
        public int PvPKills { get; set; }

        [ProtoMember(18)]
        public string EquippedTitleId { get; set; } = "";

        [ProtoMember(19)]
        public string EquippedTitleText { get; set; } = "";

        [ProtoMember(20)]
        public List<PlayerProfileTitleEntry> Titles { get; set; } = new List<PlayerProfileTitleEntry>();

        [ProtoMember(21)]
        public string PlayerName { get; set; } = "";

        [ProtoMember(22)]
        public float PlaytimeHours { get; set; }

        [ProtoMember(23)]
        public bool IsOnline { get; set; }

        /// <summary>
        /// Defaults to true; marked required so protobuf-net always writes it, false included,
        /// and a receiver relies on this initializer only when the sender leaves the field unset.
        /// </summary>
        [ProtoMember(24, IsRequired = true)]
        public bool IsOwnProfile { get; set; } = true;

        [ProtoMember(27)]
        public long FirstJoinMs { get; set; }

        [ProtoMember(28)]
        public long LastOnlineMs { get; set; }

        [ProtoMember(34)]
        public int LoginStreak { get; set; }

        [ProtoMember(29)]
        public string EquippedTitleColor { get; set; } = "";

        /// <summary>
        /// The only nested-object member of this class without an initializer, so it stays null
        /// unless assigned, and code reading it has to check for null.
        /// </summary>
        [ProtoMember(30)]
        public PlayerProfileRuneState RuneState { get; set; }

        [ProtoMember(31)]
        public List<string> UnlockedAchievementIds { get; set; } = new List<string>();

        [ProtoMember(32)]
        public List<string> ShowcaseAchievementIds { get; set; } = new List<string>();

        [ProtoMember(33)]
        public List<PlayerProfileActiveQuest> ActiveQuestsList { get; set; } = new List<PlayerProfileActiveQuest>();

        /// <summary>
        /// ProfileTabRegistry passes this whole packet to each provider's populate delegate, and
        /// those delegates can write into this map or into any other member.
        /// </summary>
        [ProtoMember(35)]
        public Dictionary<string, string> CustomData { get; set; } = new Dictionary<string, string>();

        [ProtoMember(36)]
        public Dictionary<string, int> AchievementProgress { get; set; } = new Dictionary<string, int>();

        [ProtoMember(37)]
        public Dictionary<string, int> AchievementTiers { get; set; } = new Dictionary<string, int>();

        [ProtoMember(38)]
        public Dictionary<string, long> AchievementUnlockedAt { get; set; } = new Dictionary<string, long>();
    }

    /// <summary>
    /// EquippedCore is a single id and EquippedShards a list of ids; Unlocked pairs each id with a
    /// level through PlayerProfileRuneEntry.
    /// </summary>
    [ProtoContract]
    public class PlayerProfileRuneState
    {
        [ProtoMember(1)]
        public string EquippedCore { get; set; }

        [ProtoMember(2)]
        public List<string> EquippedShards { get; set; } = new List<string>();

        [ProtoMember(3)]
        public List<PlayerProfileRuneEntry> Unlocked { get; set; } = new List<PlayerProfileRuneEntry>();
    }

    [ProtoContract]
    public class PlayerProfileRuneEntry
    {
        [ProtoMember(1)]
        public string Id { get; set; }

        [ProtoMember(2)]
        public int Level { get; set; }
    }

    [ProtoContract]
    public class PlayerProfileActiveQuest
    {
        [ProtoMember(1)]
        public string QuestId { get; set; }

        [ProtoMember(2)]
        public string Title { get; set; }

        [ProtoMember(3)]
        public string ProgressText { get; set; }
    }

    // Per-profile event log: a small, rolling, append-only record kept on the player's
    // ServerData.CustomPlayerData.
    //
    // Entry format is "unixSeconds|type|arg1|arg2" (arg2 optional), entries joined by '\n'.
    public static class ProfileEventLog
    {
        /// <summary>
        /// Key of the CustomPlayerData entry that holds the entire log as one newline-joined
        /// string.
        /// </summary>
        public const string DataKey = "brinevan:profileevents";
        public const string PacketKey = "profileEvents";
        /// <summary>
        /// Cap enforced by Add: once 20 entries are stored, each further Add drops the oldest one.
        /// </summary>
        public const int MaxEntries = 20;

        /// <summary>
        /// Type names for an entry's second field; Add accepts any non-blank type, not only these
        /// three.
        /// </summary>
        public const string FirstClear = "firstclear";
        public const string Record     = "record";
        public const string Title      = "title";

        /// <summary>Append one event and trim the log to MaxEntries (oldest dropped first).</summary>
        public static void Add(Vintagestory.API.Server.IServerPlayer player, string type, string arg1, string arg2 = "")
        {
            // A null player, ServerData or data map makes Add return without doing anything, and
            // so does a blank type.
            var cd = player?.ServerData?.CustomPlayerData;
            if (cd == null || string.IsNullOrWhiteSpace(type)) return;

            // The stored string is parsed, extended and written back in full on every call, so
            // after any Add the log holds at most MaxEntries lines.
            var events = Parse(cd.TryGetValue(DataKey, out var raw) ? raw : null);
            // Only arg1 and arg2 go through Clean; type is inserted unchanged. With arg2 omitted
            // the entry ends in an empty last field, as in "<seconds>|title|someId|".
            events.Add($"{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}|{type}|{Clean(arg1)}|{Clean(arg2)}");
            // Example: 20 stored entries plus this one make 21, so RemoveRange(0, 1) removes index
            // 0, the oldest.
            if (events.Count > MaxEntries) events.RemoveRange(0, events.Count - MaxEntries);

            cd[DataKey] = string.Join("\n", events);
        }

        /// <summary>
        /// Online lookup: returns the raw stored string, or "" when the player, ServerData or data
        /// map is null or the key is absent.
        /// </summary>
        public static string Get(Vintagestory.API.Server.IServerPlayer player)
            => player?.ServerData?.CustomPlayerData is { } cd && cd.TryGetValue(DataKey, out var raw) ? raw ?? "" : "";

        /// <summary>
        /// Offline lookup by uid through the server's player data store, with the same "" fallback;
        /// a blank uid or a null sapi also returns "".
        /// </summary>
        public static string Get(string playerUid, Vintagestory.API.Server.ICoreServerAPI sapi)
        {
            if (string.IsNullOrWhiteSpace(playerUid) || sapi == null) return "";
            var data = sapi.PlayerData?.GetPlayerDataByUid(playerUid);
            return data?.CustomPlayerData is { } cd && cd.TryGetValue(DataKey, out var raw) ? raw ?? "" : "";
        }

        /// <summary>
        /// Splits only into whole entry strings, without separating their fields. Blank input
        /// yields an empty list, and empty segments are dropped, so "a\n\nb" gives two entries.
        /// </summary>
        public static List<string> Parse(string raw)
            => string.IsNullOrWhiteSpace(raw)
                ? new List<string>()
                : raw.Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();

        // '|' and '\n' are the delimiters, so a value containing either would corrupt the record.
        private static string Clean(string s) => (s ?? "").Replace("|", "/").Replace("\n", " ");
    }

    /// <summary>
    /// KillCount, BestTier and BestTimeSeconds summarize the boss as a whole, while Tiers carries
    /// the per-tier breakdown.
    /// </summary>
    [ProtoContract]
    public class PlayerProfileBossEntry
    {
        [ProtoMember(1)]
        public string BossName { get; set; }

        [ProtoMember(2)]
        public int KillCount { get; set; }

        [ProtoMember(3)]
        public int BestTier { get; set; }

        [ProtoMember(4)]
        public double BestTimeSeconds { get; set; }

        [ProtoMember(5)]
        public bool IsTrial { get; set; }

        [ProtoMember(6)]
        public string BossNameKey { get; set; }

        [ProtoMember(7)]
        public string BossEntityCode { get; set; }

        [ProtoMember(8)]
        public List<PlayerProfileBossTierEntry> Tiers { get; set; } = new List<PlayerProfileBossTierEntry>();

        [ProtoMember(9)]
        public string CategoryKey { get; set; }

        [ProtoMember(10)]
        public string BossKey { get; set; }
    }

    /// <summary>
    /// Combines the player's own clears and best time for the tier with server-wide values: a rank,
    /// a record holder and a record time.
    /// </summary>
    [ProtoContract]
    public class PlayerProfileBossTierEntry
    {
        [ProtoMember(1)]
        public int Tier { get; set; }

        [ProtoMember(2)]
        public int Clears { get; set; }

        [ProtoMember(3)]
        public int DeathlessClears { get; set; }

        [ProtoMember(4)]
        public double BestTimeSeconds { get; set; }

        [ProtoMember(5)]
        public int ServerRank { get; set; }

        [ProtoMember(6)]
        public string RecordHolder { get; set; }

        [ProtoMember(7)]
        public double RecordSeconds { get; set; }
    }

    [ProtoContract]
    public class PlayerProfileTitleEntry
    {
        [ProtoMember(1)]
        public string Id { get; set; }

        [ProtoMember(2)]
        public string TitleText { get; set; }

        [ProtoMember(3)]
        public string DescriptionText { get; set; }

        [ProtoMember(4)]
        public string Category { get; set; }

        [ProtoMember(5)]
        public string Icon { get; set; }

        [ProtoMember(6)]
        public int SortOrder { get; set; }

        [ProtoMember(7)]
        public bool Unlocked { get; set; }

        [ProtoMember(8)]
        public bool Equipped { get; set; }
    }

    /// <summary>
    /// Carries only the title id; no other title data travels with the request.
    /// </summary>
    [ProtoContract]
    public class TitleEquipRequest
    {
        [ProtoMember(1)]
        public string TitleId { get; set; }
    }

    /// <summary>
    /// ProfileTabRegistry has a GetReplacement(int) overload that reads such an index against its
    /// BuiltInTabIds array.
    /// </summary>
    [ProtoContract]
    public class OpenProfileGuiPacket
    {
        [ProtoMember(1)]
        public int TabIndex { get; set; }

        [ProtoMember(2)]
        public string TargetPlayerUID { get; set; }
    }
}
