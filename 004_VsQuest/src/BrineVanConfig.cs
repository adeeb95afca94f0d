namespace VsQuest
{
    /// <summary>Core settings of the framework (ModConfig "brinevan-config.json"); compare BrineVanDbConfig.</summary>
    public class BrineVanConfig
    {
        /// <summary>Announce each completed quest to all players when the quest asks for it.</summary>
        public bool broadcastQuestCompletion { get; set; } = true;
        public string chatPrefix { get; set; } = "[Quests]";
        public ClientCoreConfig Client { get; set; } = new ClientCoreConfig();
        /// <summary>Announce each achievement unlock to all players.</summary>
        public bool BroadcastAchievementUnlock { get; set; } = true;
        public BossCombatCoreConfig BossCombat { get; set; } = new BossCombatCoreConfig();
        /// <summary>Extra log lines of the arena and the world events.</summary>
        public bool Debug { get; set; }
        public ChaosArenaCoreConfig ChaosArena { get; set; } = new ChaosArenaCoreConfig();
        public WorldEventCoreConfig WorldEvents { get; set; } = new WorldEventCoreConfig();
        public PlayerProfileCoreConfig PlayerProfile { get; set; } = new PlayerProfileCoreConfig();
        /// <summary>Entity code of the musician the quest wand places and resets.</summary>
        public string QuestWandMusicianCode { get; set; } = "melnevio:musician";
        /// <summary>Mod domain whose musician activity collection the wand writes.</summary>
        public string QuestWandMusicianDomain { get; set; } = "melnevio";
        public SeasonPassCoreConfig SeasonPass { get; set; } = new SeasonPassCoreConfig();
        /// <summary>Boss themes by URL: an entity code in UrlMap plays that URL when its music starts.</summary>
        public BossMusicCoreConfig BossMusic { get; set; } = new BossMusicCoreConfig();
    }

    /// <summary>Boss combat settings of the core config.</summary>
    public class BossCombatCoreConfig
    {
        /// <summary>Clear boss debuffs a player still carries when joining.</summary>
        public bool ClearStuckDebuffsOnJoin { get; set; } = true;
        /// <summary>Share of the boss kill a single attacker needs for credit; it drops by 0.05 per further attacker.</summary>
        public double BossKillCreditMinShareCeil { get; set; } = 0.50;
        /// <summary>The lowest share needed for credit, however many attackers.</summary>
        public double BossKillCreditMinShareFloor { get; set; } = 0.08;
    }
}
