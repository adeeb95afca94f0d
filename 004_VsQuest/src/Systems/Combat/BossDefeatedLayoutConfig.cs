/*
 * Describes the boss-defeated overlay layout read from JSON. CombatClientSystem deserializes it
 * from a config/combat asset whose path contains "boss-defeated" and stores it in
 * BossDefeatedOverlayGui.LayoutConfig.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using VsQuest.Systems.Combat.Challenges;

namespace VsQuest.Systems.Combat {
    [Serializable]
    public class BossDefeatedLayoutConfig {
        public string? theme;
        public string titleKey = "";
        public bool showDuration = true;
        public bool showDamageTable = true;
        public bool showChallenges = true;
    }
}
