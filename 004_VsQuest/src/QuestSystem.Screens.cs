using Vintagestory.API.Client;
using VsQuest.Gui;

namespace VsQuest
{
    public partial class QuestSystem
    {
        private ServerInfoGui serverInfoGui;

        /// <summary>
        /// The client's quest screens: the info dialog's tabs, the icons of config/customicons.json, the "qhover" tag and the
        /// discovery HUD, and the dialogs the server's quest-channel messages open.
        /// </summary>
        private void StartClientScreens(ICoreClientAPI capi)
        {
            InfoGuiConfigLoader.LoadFromMods(capi);
            CrystalIconTemplate.Register();
            CustomIconLoader.Load(capi, capi.Logger);
            DiscoveryHud = QuestClientUiSetup.Initialize(capi);
            capi.Network.GetChannel(VsQuestNetworkRegistry.QuestChannel)?
                .SetMessageHandler<ShowServerInfoMessage>(msg => (serverInfoGui ??= new ServerInfoGui(capi)).TryOpen())
                .SetMessageHandler<ShowDiscoveryMessage>(msg => DiscoveryHud?.Show(msg.Notification, msg.Args));
        }

        /// <summary>Client side: the HUD line that announces discoveries.</summary>
        public VsQuestDiscoveryHud DiscoveryHud { get; private set; }
    }
}
