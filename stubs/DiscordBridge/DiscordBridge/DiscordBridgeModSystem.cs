// Stand-in of a Discord bridge mod's start (the mod can't be had): it hands 004's Discord pairing its link backend, and
// the line a Discord user sends its bot, "/link code:<code>", is typed on the host as /discordbot <discordname> /link code:<code>.
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest;

namespace DiscordBridge
{
    public class DiscordBridgeModSystem : ModSystem
    {
        DiscordLinkBackend backend;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        /// <summary>Sets the link backend and registers the bot's line as a server command.</summary>
        public override void StartServerSide(ICoreServerAPI api)
        {
            DiscordLinkSystem.Provider = backend = new DiscordLinkBackend(api);
            api.ChatCommands.Create("discordbot").WithDescription("A line a Discord user sends the Discord bot")
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(api.ChatCommands.Parsers.Word("discordname"), api.ChatCommands.Parsers.All("line"))
                .HandleWith(args =>
                {
                    string name = (string)args[0], line = ((string)args[1] ?? "").Trim();
                    if (!line.StartsWith("/link code:")) return TextCommandResult.Error("The bot knows /link code:<code>");
                    string uid = backend.Link(line.Substring("/link code:".Length).Trim(), name);
                    if (uid == null) return TextCommandResult.Error("Unknown or expired code.");
                    DiscordLinkSystem.NotifyLinked(api, uid);
                    return TextCommandResult.Success(name + " is linked to " + (api.World.PlayerByUid(uid)?.PlayerName ?? uid) + ".");
                });
        }

        public override void Dispose()
        {
            if (DiscordLinkSystem.Provider == backend) DiscordLinkSystem.Provider = null;
        }
    }
}
