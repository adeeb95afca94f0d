/*
 * Wires the economy subsystems into the quest system's start-up on each side. The server path maps
 * reroll groups, loads the private shop from its assets, creates the reroll, transmog and
 * disenchant network handlers and the quiz system, and registers their quest actions under fixed
 * ids. It also adds admin subcommands to the command root. The client path maps the same reroll
 * groups, attaches client handlers to the reroll and quest channels, and starts the client half of
 * transmog, disenchant and the quiz. Both start methods run late in QuestSystem's start-up, after
 * the network channels are registered and, on the server, after ChatCommands.Register.
 */
using System.Linq;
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
        /// <summary>
        /// These properties are assigned in StartEconomyServer.
        /// </summary>
        public PrivateShopSystem PrivateShopSystem { get; private set; }
        public PrivateShopNetworkHandler PrivateShopNetworkHandler { get; private set; }
        public RerollGuiNetworkHandler RerollGuiNetworkHandler { get; private set; }
        public TransmogNetworkHandler TransmogNetworkHandler { get; private set; }
        public DisenchantNetworkHandler DisenchantNetworkHandler { get; private set; }
        /// <summary>
        /// QuizSystem is created on both sides, and each side calls its own start method.
        /// </summary>
        public QuizSystem QuizSystem { get; private set; }

        /// <summary>The loot chest and the near-player trigger blocks and their block entities.</summary>
        private static void RegisterEconomyClasses(ICoreAPI api)
        {
            // Registering by class name lets block json assets refer to these types. The method is
            // called from Start, so both sides know them.
            api.RegisterBlockClass("BlockLootChest", typeof(VsQuest.Systems.LootChest.BlockLootChest));
            api.RegisterBlockEntityClass("BlockEntityLootChest", typeof(VsQuest.Systems.LootChest.BlockEntityLootChest));
            api.RegisterBlockClass("BlockNearPlayer", typeof(VsQuest.Systems.NearPlayer.BlockNearPlayer));
            api.RegisterBlockEntityClass("BlockEntityNearPlayer", typeof(VsQuest.Systems.NearPlayer.BlockEntityNearPlayer));
        }

        /// <summary>Action items name their reroll group in their "rerollGroup" attribute; the reroll slots look the group up by action item id.</summary>
        private static void MapRerollGroups(ICoreAPI api)
        {
            // With no ItemSystem loaded, the loop sees an empty sequence. ActionItemToGroup is a
            // static map that is written but never cleared here, and both start paths call this
            // method.
            foreach (var item in api.ModLoader.GetModSystem<ItemSystem>()?.ActionItemRegistry.Values ?? Enumerable.Empty<ActionItem>())
            {
                // Items whose rerollGroup attribute is missing, null or blank are skipped. The
                // stored group is the attribute's text form.
                if (item.attributes != null && item.attributes.TryGetValue("rerollGroup", out var group) && !string.IsNullOrWhiteSpace(group?.ToString()))
                    VsQuest.Gui.Reroll.RerollSlotResolver.ActionItemToGroup[item.id] = group.ToString();
            }
        }

        private void StartEconomyServer(ICoreServerAPI sapi)
        {
            MapRerollGroups(sapi);
            PrivateShopSystem = new PrivateShopSystem(sapi);
            // Shop definitions are loaded before the network handler is given the system.
            PrivateShopSystem.LoadFromAssets();
            PrivateShopNetworkHandler = new PrivateShopNetworkHandler();
            PrivateShopNetworkHandler.RegisterServer(sapi, PrivateShopSystem);
            RerollGuiNetworkHandler = new RerollGuiNetworkHandler(sapi);
            TransmogNetworkHandler = new TransmogNetworkHandler(sapi);
            DisenchantNetworkHandler = new DisenchantNetworkHandler(sapi);
            QuizSystem = new QuizSystem(this);
            QuizSystem.StartServer(sapi);

            // These ids are the names quests use in their action lists. RunActions looks them up
            // in ActionRegistry.
            RegistryService.RegisterAction("openshop", new OpenShopAction());
            RegistryService.RegisterAction("openprivateshop", new OpenPrivateShopAction());
            RegistryService.RegisterAction("openrerolldialog", new OpenRerollDialogAction());
            RegistryService.RegisterAction("opentransmoggui", new OpenTransmogGuiAction());
            RegistryService.RegisterAction("importprofile", new ImportProfileAction());
            RegistryService.RegisterAction("unlockachievement", new UnlockAchievementAction());
            RegistryService.RegisterAction("fireachievementevent", new FireAchievementEventAction());
            RegistryService.RegisterAction("showquiz", new ShowQuizAction());
            RegistryService.RegisterAction("encounterchallengebonuses", new EncounterChallengeBonusesAction());

            // These are the argument parsers for the subcommands below.
            var parsers = sapi.ChatCommands.Parsers;
            // The private shop adds its own subcommands to the same root before the ones below.
            new PrivateShopChatCommandSubRegistry(PrivateShopSystem, PrivateShopNetworkHandler).Register(ChatCommands.Root, sapi);
            // ChatCommands is created and registered in StartServerSide just before this method is
            // called.
            ChatCommands.Root
                .BeginSubCommand("resetshopcooldown")
                    .WithDescription("Reset a player's purchase/cooldown of one shop item: /avq resetshopcooldown <player> <shopId> <itemCode>")
                    .WithArgs(parsers.Word("playerName"), parsers.Word("shopId"), parsers.Word("itemCode"))
                    .HandleWith(new ShopCooldownResetCommandHandler(sapi).HandleReset)
                .EndSubCommand()
                .BeginSubCommand("backfill")
                    .WithDescription("Import a player's profile from the website backend, then backfill achievements: /avq backfill [player|all]")
                    .WithArgs(parsers.OptionalWord("playerName"))
                    .HandleWith(new AchievementCommandHandler(sapi).HandleBackfill)
                .EndSubCommand()
                .BeginSubCommand("recalc")
                    .WithDescription("Recalculate achievement points: /avq recalc [player|all]")
                    .WithArgs(parsers.OptionalWord("playerName"))
                    .HandleWith(new AchievementCommandHandler(sapi).HandleRecalc)
                .EndSubCommand()
                .BeginSubCommand("importcompletions")
                    .WithDescription("Import completed quest ids from ModData/imports/<file> (default quests_import.json)")
                    .WithArgs(parsers.OptionalWord("file"))
                    .HandleWith(new QuestCompletionImportCommandHandler(sapi).HandleImport)
                .EndSubCommand()
                .BeginSubCommand("importbosskills")
                    .WithDescription("Import boss kill counts from ModData/imports/<file> (default bosskills_import.json)")
                    .WithArgs(parsers.OptionalWord("file"))
                    .HandleWith(new QuestBossKillImportCommandHandler(sapi).HandleImport)
                .EndSubCommand();
        }

        private void StartEconomyClient(ICoreClientAPI capi)
        {
            // This runs the same item scan as the server, so the client's reroll slots can resolve
            // groups too.
            MapRerollGroups(capi);
            // A fresh handler registers the client side only. The PrivateShopNetworkHandler
            // property is left unset on the client.
            new PrivateShopNetworkHandler().RegisterClient(capi);
            // Reroll results go to whichever reroll dialog is currently active. With none open,
            // the result is dropped.
            capi.Network.GetChannel(VsQuestNetworkRegistry.RerollChannel)
                .SetMessageHandler<OpenRerollGuiPacket>(p => RerollGuiNetworkHandler.OpenClientGui(capi, p))
                .SetMessageHandler<RerollResultMessage>(p => RerollGui.ActiveGui?.OnRerollFinished(p.Success));
            // Each request from the server opens a new QuestFinalDialogGui.
            capi.Network.GetChannel(VsQuestNetworkRegistry.QuestChannel)
                .SetMessageHandler<ShowQuestDialogMessage>(m => new QuestFinalDialogGui(capi, m).TryOpen());
            TransmogClientNetwork.Init(capi);
            TransmogRenderWatchdog.Init(capi);
            DisenchantNetworkHandler.DisenchantClientNetwork.Init(capi);
            // The client gets its own QuizSystem instance, separate from the server's.
            QuizSystem = new QuizSystem(this);
            QuizSystem.StartClient(capi);
        }
    }
}
