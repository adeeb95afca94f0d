/*
 * Builds a short message from an inbox or outbox emoji shortcode, the player's name in bold and a
 * localized joined or left phrase, then passes it to the chat system's RelayToDiscord. Nothing is
 * sent while PoliticalApi is uninitialized or returns no chat system.
 */
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using CyterexServerMods.Modules.Chat.PoliticalChat;

namespace zenvonix.Modules.Political;

public class PoliticalDiscordNotifier
{
    private const string LangPrefix = "zenvonix:";
    private readonly ICoreServerAPI _sapi;

    public PoliticalDiscordNotifier(ICoreServerAPI sapi)
    {
        _sapi = sapi;
    }

    public void SendStatusChangeNotification(string playerName, bool joined)
    {
        if (!PoliticalApi.IsInitialized) return;

        var action = joined
            ? Lang.Get($"{LangPrefix}political-discord-joined-action")
            : Lang.Get($"{LangPrefix}political-discord-left-action");

        var chatSystem = PoliticalApi.GetChatSystem();
        if (chatSystem == null) return;

        var emoji = joined ? ":inbox_tray:" : ":outbox_tray:";
        // For example, PlayerOne with joined true gives ":inbox_tray: **PlayerOne** " followed by
        // the joined phrase.
        chatSystem.RelayToDiscord($"{emoji} **{playerName}** {action}");
    }

    /// <summary>
    /// Produces the same text as SendStatusChangeNotification with joined set to false.
    /// </summary>
    public void SendAdminRemovalNotification(string playerName)
    {
        if (!PoliticalApi.IsInitialized) return;

        var chatSystem = PoliticalApi.GetChatSystem();
        if (chatSystem == null) return;

        var action = Lang.Get($"{LangPrefix}political-discord-left-action");
        chatSystem.RelayToDiscord($":outbox_tray: **{playerName}** {action}");
    }
}
