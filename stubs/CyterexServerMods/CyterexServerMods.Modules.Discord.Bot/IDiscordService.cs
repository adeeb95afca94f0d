// Stand-in of the maker's type CyterexServerMods.Modules.Discord.Bot.IDiscordService: the Discord bot the server posts to.
namespace CyterexServerMods.Modules.Discord.Bot
{
    public interface IDiscordService
    {
        void SendVoteEmbed(string text);
    }
}
