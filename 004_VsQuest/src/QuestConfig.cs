namespace VsQuest
{
    /// <summary>Quest system settings (ModConfig "vsquest-config.json").</summary>
    public class QuestConfig
    {
        /// <summary>How far (blocks) a player may stand from the giver to accept or turn in.</summary>
        public double maxGiverDistance { get; set; } = 10;
        /// <summary>Seconds between autosaves of player quest data.</summary>
        public int saveIntervalSeconds { get; set; } = 300;
    }
}
