// Stand-in of the maker's political chat system: relays political notices to the Discord bot.
using CyterexServerMods.Core;
using CyterexServerMods.Modules.Discord.Bot;

namespace CyterexServerMods.Modules.Chat.PoliticalChat
{
    public class PoliticalChatSystem
    {
        public void RelayToDiscord(string message) => (ModServices.Get<IDiscordService>() as DiscordBotService)?.Record("political relay", message);
    }
}
