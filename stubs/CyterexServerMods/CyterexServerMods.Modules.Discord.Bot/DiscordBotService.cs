// Stand-in of the maker's Discord bot: Discord is an outside service, so what would be sent is recorded and logged.
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace CyterexServerMods.Modules.Discord.Bot
{
    public class DiscordBotService : IDiscordService
    {
        readonly ILogger logger;
        public readonly List<string> Sent = new List<string>();
        public DiscordBotService(ILogger logger) { this.logger = logger; }

        public void SendVoteEmbed(string text) => Record("vote embed", text);

        public void Record(string kind, string text)
        {
            lock (Sent) Sent.Add(text);
            logger?.Notification("[Discord] {0}: {1}", kind, text);
        }
    }
}
