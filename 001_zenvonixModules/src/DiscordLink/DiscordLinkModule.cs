/*
 * Registers the `cyterexdiscordlink` channel with DiscordLinkPacket on both sides. On the server
 * it adds a `/discord` command that sends the configured invite URL to the calling player. On the
 * client it hands the channel to DiscordLinkClientHandler, which opens the URL. `_serverChannel`
 * is set only on the server side and stays null on a client instance.
 */
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using zenvonix.Core;

namespace zenvonix.Modules.DiscordLink
{
    /// <summary>Handles /discord command: sends the invite link to the player</summary>
    public class DiscordLinkModule : IModule
    {
        private const string LangPrefix = "zenvonix:";
        /// <summary>
        /// Used when the config is missing or its `DiscordInviteUrl` is null or whitespace.
        /// </summary>
        private const string DefaultDiscordUrl = "https://invite.example/discord";

        /// <summary>
        /// Null on a client instance and before Initialize. OnDiscord sends through `?.`, so with
        /// no channel nothing is sent, yet success is still reported.
        /// </summary>
        private IServerNetworkChannel? _serverChannel;

        public string Name => "DiscordLink";

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            // Server: channel + command
            if (api is ICoreServerAPI sapi)
            {
                _serverChannel = sapi.Network.RegisterChannel("cyterexdiscordlink")
                    .RegisterMessageType<DiscordLinkPacket>();

                // The command needs the chat privilege and a player as caller, which the cast in
                // OnDiscord relies on.
                sapi.ChatCommands.Create("discord")
                    .WithDescription(Lang.Get(LangPrefix + "discord-command-desc"))
                    .RequiresPrivilege(Privilege.chat)
                    .RequiresPlayer()
                    .HandleWith(OnDiscord);

                sapi.Logger.Notification("[DiscordLink] Server channel and /discord command registered");
                // Returning here keeps a server API from also reaching the client branch below.
                return;
            }

            // Client: handler
            if (api is ICoreClientAPI capi)
            {
                var channel = capi.Network.RegisterChannel("cyterexdiscordlink")
                    .RegisterMessageType<DiscordLinkPacket>();

                var clientHandler = new DiscordLinkClientHandler(capi);
                clientHandler.Initialize(channel);
                capi.Logger.Notification("[DiscordLink] Client handler initialized");
            }
        }

        private TextCommandResult OnDiscord(TextCommandCallingArgs args)
        {
            // RequiresPlayer ensures a player caller; the cast gives the IServerPlayer that
            // SendPacket targets.
            var player = (IServerPlayer)args.Caller.Player;

            var url = ZenvoNix.Config?.DiscordInviteUrl;
            if (string.IsNullOrWhiteSpace(url))
                url = DefaultDiscordUrl;

            // The display text is translated on the server before sending.
            var displayText = Lang.Get(LangPrefix + "discord-link-text");

            _serverChannel?.SendPacket(
                new DiscordLinkPacket { Url = url, DisplayText = displayText },
                player);

            // The success reply is returned whether or not a packet actually went out.
            return TextCommandResult.Success(Lang.Get(LangPrefix + "discord-link-sent"));
        }

        public void Dispose(Harmony harmony) { }
    }

    /// <summary>Packet with Discord invite link</summary>
    [ProtoBuf.ProtoContract(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
    public class DiscordLinkPacket
    {
        /// <summary>
        /// Both fields are public, so the implicit ProtoBuf contract serialises them. Server and
        /// client share this one class, which keeps the layout the same on both ends. The
        /// empty-string defaults keep the fields non-null when not assigned.
        /// </summary>
        public string Url = "";
        public string DisplayText = "";
    }
}
