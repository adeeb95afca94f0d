/*
 * Holds three client settings sections: achievement sound, NPC quest icons and player title tag.
 * Each starts as a new default instance.
 */
namespace VsQuest
{
    /// <summary>Client-side part of <see cref="BrineVanConfig"/> (its "Client" section).</summary>
    public class ClientCoreConfig
    {
        public AchievementSoundCoreConfig AchievementSound { get; set; } = new AchievementSoundCoreConfig();
        public NpcQuestIconConfig NpcQuestIcons { get; set; } = new NpcQuestIconConfig();
        public PlayerTitleTagCoreConfig PlayerTitleTag { get; set; } = new PlayerTitleTagCoreConfig();
    }
}
