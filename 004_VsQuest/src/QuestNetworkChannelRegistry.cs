/*
 * Passes one quest system into the client and server channel registrations; only the quest and
 * reroll channels receive it, while the server also registers combat and ambient music channels.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Registers the quest network channels on the client and the server.
    /// </summary>
    public class QuestNetworkChannelRegistry
    {
        /// <summary>
        /// Kept from construction and handed to every quest and reroll registration.
        /// </summary>
        private readonly QuestSystem questSystem;

        public QuestNetworkChannelRegistry(QuestSystem questSystem)
        {
            this.questSystem = questSystem;
        }

        public void RegisterClient(ICoreClientAPI capi)
        {
            VsQuestNetworkRegistry.RegisterQuestClient(capi, questSystem);
            VsQuestNetworkRegistry.RegisterRerollClient(capi, questSystem);
        }

        public void RegisterServer(ICoreServerAPI sapi)
        {
            VsQuestNetworkRegistry.RegisterQuestServer(sapi, questSystem);
            VsQuestNetworkRegistry.RegisterRerollServer(sapi, questSystem);
            // These two channels are registered on the server side only.
            VsQuestNetworkRegistry.RegisterCombatServer(sapi);
            VsQuestNetworkRegistry.RegisterAmbientMusicServer(sapi);
        }
    }
}
