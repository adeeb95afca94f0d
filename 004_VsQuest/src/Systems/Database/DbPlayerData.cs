/*
 * Plain data classes for a player's stored record: boss kill counts, completed and active quest
 * ids and NPC reputation values keyed by player uid, plus achievement and title entries.
 * Collections start empty, so a new record has no null lists until one is assigned.
 */
using System.Collections.Generic;

namespace VsQuest.Systems.Database
{
    public class DbAchievementEntry
    {
        public string AchievementId { get; set; }
        public int Progress { get; set; }
        public bool Unlocked { get; set; }
        public long UnlockedAt { get; set; }
        public int Tier { get; set; }
    }

    public class DbTitleEntry
    {
        public string TitleId { get; set; }
        public bool Equipped { get; set; }
    }

    public class DbBossKillEntry
    {
        public string BossKey { get; set; }
        public int KillCount { get; set; }
    }

    public class DbNpcReputationEntry
    {
        public string NpcId { get; set; }
        public int Reputation { get; set; }
    }

    public class DbPlayerData
    {
        public string PlayerUid { get; set; }
        public List<DbBossKillEntry> BossKills { get; set; } = new List<DbBossKillEntry>();
        public List<string> CompletedQuests { get; set; } = new List<string>();
        public List<string> ActiveQuests { get; set; } = new List<string>();
        public List<DbNpcReputationEntry> NpcReputations { get; set; } = new List<DbNpcReputationEntry>();
    }
}
