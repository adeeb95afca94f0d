using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest.Achievements;
using VsQuest.Systems.Disenchant;
using VsQuest.Systems.PrivateShop;
using VsQuest.Systems.Transmog;

namespace VsQuest
{
    /// <summary>
    /// The economy pieces the quest system holds: the private shop, reroll, transmog, disenchant
    /// and quiz handlers, their quest actions (named after the class, less "Action", in lower
    /// case) and their /avq subcommands.
    /// </summary>
    public partial class QuestSystem
    {
        public PrivateShopSystem PrivateShopSystem { get; private set; }
        public PrivateShopNetworkHandler PrivateShopNetworkHandler { get; private set; }
        public RerollGuiNetworkHandler RerollGuiNetworkHandler { get; private set; }
        public TransmogNetworkHandler TransmogNetworkHandler { get; private set; }
        public DisenchantNetworkHandler DisenchantNetworkHandler { get; private set; }
        public QuizSystem QuizSystem { get; private set; }

        private void StartEconomyServer(ICoreServerAPI sapi)
        {
            PrivateShopSystem = new PrivateShopSystem(sapi);
            PrivateShopSystem.LoadFromAssets();
            PrivateShopNetworkHandler = new PrivateShopNetworkHandler();
            PrivateShopNetworkHandler.RegisterServer(sapi, PrivateShopSystem);
            RerollGuiNetworkHandler = new RerollGuiNetworkHandler(sapi);
            TransmogNetworkHandler = new TransmogNetworkHandler(sapi);
            DisenchantNetworkHandler = new DisenchantNetworkHandler(sapi);
            QuizSystem = new QuizSystem(this);
            QuizSystem.StartServer(sapi);

            RegistryService.RegisterAction("openshop", new OpenShopAction());
            RegistryService.RegisterAction("openprivateshop", new OpenPrivateShopAction());
            RegistryService.RegisterAction("openrerolldialog", new OpenRerollDialogAction());
            RegistryService.RegisterAction("opentransmoggui", new OpenTransmogGuiAction());
            RegistryService.RegisterAction("importprofile", new ImportProfileAction());
            RegistryService.RegisterAction("unlockachievement", new UnlockAchievementAction());
            RegistryService.RegisterAction("fireachievementevent", new FireAchievementEventAction());
            RegistryService.RegisterAction("showquiz", new ShowQuizAction());

            var parsers = sapi.ChatCommands.Parsers;
            new PrivateShopChatCommandSubRegistry(PrivateShopSystem, PrivateShopNetworkHandler).Register(ChatCommands.Root, sapi);
            ChatCommands.Root
                .BeginSubCommand("resetshopcooldown")
                    .WithDescription("Reset a player's purchase/cooldown of one shop item: /avq resetshopcooldown <player> <shopId> <itemCode>")
                    .WithArgs(parsers.Word("playerName"), parsers.Word("shopId"), parsers.Word("itemCode"))
                    .HandleWith(new ShopCooldownResetCommandHandler(sapi).HandleReset)
                .EndSubCommand()
                .BeginSubCommand("importcompletions")
                    .WithDescription("Import completed quest ids from ModData/imports/<file> (default quests_import.json)")
                    .WithArgs(parsers.OptionalWord("file"))
                    .HandleWith(new QuestCompletionImportCommandHandler(sapi).HandleImport)
                .EndSubCommand();
        }

        private void StartEconomyClient(ICoreClientAPI capi)
        {
            new PrivateShopNetworkHandler().RegisterClient(capi);
            capi.Network.GetChannel(VsQuestNetworkRegistry.RerollChannel)
                .SetMessageHandler<OpenRerollGuiPacket>(p => RerollGuiNetworkHandler.OpenClientGui(capi, p))
                .SetMessageHandler<RerollResultMessage>(p => RerollGui.ActiveGui?.OnRerollFinished(p.Success));
            capi.Network.GetChannel(VsQuestNetworkRegistry.QuestChannel)
                .SetMessageHandler<ShowQuestDialogMessage>(m => new QuestFinalDialogGui(capi, m).TryOpen());
            TransmogClientNetwork.Init(capi);
            TransmogRenderWatchdog.Init(capi);
            DisenchantNetworkHandler.DisenchantClientNetwork.Init(capi);
            QuizSystem = new QuizSystem(this);
            QuizSystem.StartClient(capi);
        }
    }
}
