// Stand-in of the website backend's stored achievement progress of one player.
namespace BrineVanWeb
{
    public class AchievementRecord
    {
        public string AchievementId { get; set; }
        public int Progress { get; set; }
        public bool Unlocked { get; set; }
        public long UnlockedAt { get; set; }
    }
}
