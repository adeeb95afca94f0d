namespace VsQuest
{
    /// <summary>Core settings of the framework (ModConfig "brinevan-config.json"); compare BrineVanDbConfig.</summary>
    public class BrineVanConfig
    {
        /// <summary>Announce each completed quest to all players when the quest asks for it.</summary>
        public bool broadcastQuestCompletion { get; set; } = true;
        public string chatPrefix { get; set; } = "[Quests]";
        public ClientCoreConfig Client { get; set; } = new ClientCoreConfig();
    }
}
