/*
 * Sets up the mod's network channels on server and client. Each side registers a channel by name,
 * declares its message types and attaches handlers for the messages it receives. The quest
 * channel's types come from one shared helper, so both sides list them identically; the reroll and
 * combat channels repeat their type lists in each method. Only the quest and combat channels get
 * handlers here, while the reroll and ambient music channels are declared with types only.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Registers the framework's network channels and their message types: "brinevan" (quests and
    /// the dialogs quest actions open), "brinevan-reroll" (the server's side of the reroll window),
    /// "brinevan:reroll" (what the reroll window sends), "brinevan:combat" and the ambient music
    /// channel. The same message types are registered in the same order on both sides.
    /// </summary>
    public static class VsQuestNetworkRegistry
    {
        /// <summary>
        /// Channel names are the keys both sides register under, so renaming a constant changes the
        /// channel for server and client alike.
        /// </summary>
        public const string QuestChannel = "brinevan";
        public const string RerollChannel = "brinevan-reroll";
        public const string RerollGuiChannel = "brinevan:reroll";
        public const string CombatChannel = "brinevan:combat";
        public const string AmbientMusicChannel = "brinevanmusic";

        /// <summary>
        /// Generic over the channel type, so the server and client channel objects come back with
        /// their own type and callers can chain side-specific SetMessageHandler calls. Adding,
        /// removing or reordering a type here changes both sides together.
        /// </summary>
        private static T RegisterQuestTypes<T>(T channel) where T : Vintagestory.API.Common.INetworkChannel
        {
            channel.RegisterMessageType(typeof(QuestAcceptedMessage));
            channel.RegisterMessageType(typeof(QuestCompletedMessage));
            channel.RegisterMessageType(typeof(QuestInfoMessage));
            channel.RegisterMessageType(typeof(ShowDiscoveryMessage));
            channel.RegisterMessageType(typeof(ShowNotificationMessage));
            channel.RegisterMessageType(typeof(ShowPromoCodeGuiMessage));
            channel.RegisterMessageType(typeof(ShowQuestDialogMessage));
            channel.RegisterMessageType(typeof(ShowRerollDialogMessage));
            channel.RegisterMessageType(typeof(ShowServerInfoMessage));
            channel.RegisterMessageType(typeof(QuestGiverIconRequestMessage));
            channel.RegisterMessageType(typeof(QuestGiverIconStateMessage));
            channel.RegisterMessageType(typeof(SubmitQuizAnswerMessage));
            channel.RegisterMessageType(typeof(OpenPrivateShopMessage));
            channel.RegisterMessageType(typeof(RedeemPromoCodeMessage));
            channel.RegisterMessageType(typeof(VanillaBlockInteractMessage));
            channel.RegisterMessageType(typeof(ShowRuneAwakeningGuiMessage));
            channel.RegisterMessageType(typeof(ExecutePlayerCommandMessage));
            return channel;
        }

        public static void RegisterQuestServer(ICoreServerAPI sapi, QuestSystem questSystem)
        {
            // The server handles only the messages a client sends: quest accepted or completed,
            // icon requests and promo code redemption; it sends the other registered types. If
            // PromoCodeSystem is missing, redemption does nothing because of the null-conditional
            // call.
            RegisterQuestTypes(sapi.Network.RegisterChannel(QuestChannel))
                .SetMessageHandler<QuestAcceptedMessage>((player, message) => questSystem.OnQuestAccepted(player, message, sapi))
                .SetMessageHandler<QuestCompletedMessage>((player, message) => questSystem.OnQuestCompleted(player, message, sapi))
                .SetMessageHandler<QuestGiverIconRequestMessage>((player, message) => NpcQuestIconSystem.OnIconRequest(player, message, sapi))
                .SetMessageHandler<RedeemPromoCodeMessage>((player, message) => sapi.ModLoader.GetModSystem<PromoCodeSystem>()?.OnRedeem(player, message));
        }

        public static void RegisterQuestClient(ICoreClientAPI capi, QuestSystem questSystem)
        {
            // Client handlers take no player argument because these messages come from the server.
            // The promo code window is not shown when PromoCodeSystem is absent.
            RegisterQuestTypes(capi.Network.RegisterChannel(QuestChannel))
                .SetMessageHandler<QuestInfoMessage>(message => questSystem.OnQuestInfoMessage(message, capi))
                .SetMessageHandler<QuestGiverIconStateMessage>(message => NpcQuestIconSystem.OnIconStateMessage(message, capi))
                .SetMessageHandler<ShowPromoCodeGuiMessage>(message => capi.ModLoader.GetModSystem<PromoCodeSystem>()?.ShowRedeemGui())
                .SetMessageHandler<ExecutePlayerCommandMessage>(message => ClientCommandExecutor.Execute(message, capi));
        }

        public static void RegisterRerollServer(ICoreServerAPI sapi, QuestSystem questSystem)
        {
            // Both reroll channels are registered with type lists that must match
            // RegisterRerollClient entry for entry; no handlers are attached in this method.
            sapi.Network.RegisterChannel(RerollChannel)
                .RegisterMessageType(typeof(OpenRerollGuiMessage))
                .RegisterMessageType(typeof(OpenRerollGuiPacket))
                .RegisterMessageType(typeof(RerollResultMessage));
            sapi.Network.RegisterChannel(RerollGuiChannel)
                .RegisterMessageType(typeof(RerollCloseMessage))
                .RegisterMessageType(typeof(ExecuteRerollMessage));
        }

        public static void RegisterRerollClient(ICoreClientAPI capi, QuestSystem questSystem)
        {
            capi.Network.RegisterChannel(RerollChannel)
                .RegisterMessageType(typeof(OpenRerollGuiMessage))
                .RegisterMessageType(typeof(OpenRerollGuiPacket))
                .RegisterMessageType(typeof(RerollResultMessage));
            capi.Network.RegisterChannel(RerollGuiChannel)
                .RegisterMessageType(typeof(RerollCloseMessage))
                .RegisterMessageType(typeof(ExecuteRerollMessage));
        }

        public static void RegisterCombatServer(ICoreServerAPI sapi)
        {
            // The server side only declares the combat packet types, in the same order as
            // RegisterCombatClient.
            sapi.Network.RegisterChannel(CombatChannel)
                .RegisterMessageType(typeof(ScreenShakePacket))
                .RegisterMessageType(typeof(VsQuest.Systems.Combat.DeathRecapPacket))
                .RegisterMessageType(typeof(BossDefeatedPacket));
        }

        public static void RegisterCombatClient(ICoreClientAPI capi, VsQuest.Systems.Combat.CombatClientSystem combatClient)
        {
            // The client handles death recaps and boss defeats; ScreenShakePacket is registered
            // but gets no handler in this method.
            capi.Network.RegisterChannel(CombatChannel)
                .RegisterMessageType(typeof(ScreenShakePacket))
                .RegisterMessageType(typeof(VsQuest.Systems.Combat.DeathRecapPacket))
                .RegisterMessageType(typeof(BossDefeatedPacket))
                .SetMessageHandler<VsQuest.Systems.Combat.DeathRecapPacket>(packet => combatClient.OnDeathRecap(packet, capi))
                .SetMessageHandler<BossDefeatedPacket>(packet => combatClient.OnBossDefeated(packet, capi));
        }

        public static void RegisterAmbientMusicServer(ICoreServerAPI sapi)
        {
            // Only the server side of the music channel is registered in this class.
            sapi.Network.RegisterChannel(AmbientMusicChannel)
                .RegisterMessageType(typeof(AmbientMusicControlMessage));
        }
    }
}
