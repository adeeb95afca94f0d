using Vintagestory.API.Server;
using VsQuest.Systems.Database;
using VsQuest.Systems.Titles;

namespace VsQuest
{
    public partial class QuestSystem
    {
        private VsQuestSyncService dbSyncService;
        private VsQuestDbClient dbClient;

        /// <summary>The website backend's client (ModConfig "brinevan-db.json"), null on the client side.</summary>
        public VsQuestSyncService GetDbSyncService() => dbSyncService;

        /// <summary>The website backend's direct API client; null when sync is disabled or on the client side.</summary>
        public VsQuestDbClient GetDbClient() => dbSyncService?.IsEnabled == true ? dbClient : null;

        /// <summary>Creates the website backend's client and hands it to the systems that queue changes for it.</summary>
        private void StartDbSync(ICoreServerAPI sapi)
        {
            var config = TryLoadConfig<BrineVanDbConfig>(sapi, "brinevan-db.json") ?? new BrineVanDbConfig();
            dbSyncService = new VsQuestSyncService(sapi, config);
            dbClient = new VsQuestDbClient(config);
            sapi.ModLoader.GetModSystem<TitleSystem>()?.SetDbSyncService(dbSyncService);
            sapi.ModLoader.GetModSystem<VsQuest.Achievements.AchievementSystem>()?.SetDbSyncService(dbSyncService);
        }
    }
}
