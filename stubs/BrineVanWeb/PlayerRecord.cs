// Stand-in of the website backend's player record: everything the game server sent about one player.
using System.Collections.Generic;

namespace BrineVanWeb
{
    public class PlayerRecord
    {
        public string PlayerUid { get; set; }
        public string PlayerName { get; set; }
        public Dictionary<string, AchievementRecord> Achievements { get; set; } = new Dictionary<string, AchievementRecord>();
        public List<string> Titles { get; set; } = new List<string>();
        public string EquippedTitleId { get; set; }
        public List<string> Showcase { get; set; } = new List<string>();
        public Dictionary<string, bool> Seals { get; set; } = new Dictionary<string, bool>();
        public long PlaytimeMs { get; set; }
        public List<EncounterRecord> Encounters { get; set; } = new List<EncounterRecord>();
    }
}
