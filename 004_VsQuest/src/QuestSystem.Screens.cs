using Vintagestory.API.Client;
using VsQuest.Gui;

namespace VsQuest
{
    public partial class QuestSystem
    {
        /// <summary>The quiz runner (its own mod system).</summary>
        public QuizSystem QuizSystem => api?.ModLoader.GetModSystem<QuizSystem>();

        private ServerInfoGui serverInfoGui;

        /// <summary>
        /// The client's quest screens: the info dialog's tabs, the "qhover" tag and the
        /// discovery HUD, and the dialogs the server's quest-channel messages open.
        /// </summary>
        private void StartClientScreens(ICoreClientAPI capi)
        {
            InfoGuiConfigLoader.LoadFromMods(capi);
            DiscoveryHud = QuestClientUiSetup.Initialize(capi);
            capi.Network.GetChannel(VsQuestNetworkRegistry.QuestChannel)?
                .SetMessageHandler<ShowServerInfoMessage>(msg => (serverInfoGui ??= new ServerInfoGui(capi)).TryOpen())
                .SetMessageHandler<ShowDiscoveryMessage>(msg => DiscoveryHud?.Show(msg.Notification, msg.Args));
        }

        /// <summary>Client side: the HUD line that announces discoveries.</summary>
        public VsQuestDiscoveryHud DiscoveryHud { get; private set; }
    }
}
