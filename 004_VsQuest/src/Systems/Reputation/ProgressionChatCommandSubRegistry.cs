/*
 * Registers server chat subcommands that change or read a player's reputation and currency values.
 * Each subcommand is routed to one method of a single shared ProgressionCommandHandler.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest.Systems.Reputation
{
    /// <summary>
    /// Adds /avq rep add|set|get and /avq cur add|set|get, handled by <see cref="ProgressionCommandHandler"/>.
    /// </summary>
    public static class ProgressionChatCommandSubRegistry
    {
        public static void Register(ICoreServerAPI sapi)
        {
            var parsers = sapi.ChatCommands.Parsers;
            // One handler instance serves all six subcommands, so any state it keeps is shared
            // between them.
            var handler = new ProgressionCommandHandler(sapi);
            // GetOrCreate lets other registries hang their own groups under the same root command.
            // The controlserver privilege is set on each group, so both rep and cur require it.
            // Every argument, amounts and values included, is parsed as a single word string,
            // which leaves number parsing to the handler.
            sapi.ChatCommands.GetOrCreate("avq")
                .BeginSubCommand("rep")
                    .WithDescription("Player reputation")
                    .RequiresPrivilege(Privilege.controlserver)
                    .BeginSubCommand("add").WithArgs(parsers.Word("player"), parsers.Word("key"), parsers.Word("amount")).HandleWith(handler.HandleRepAdd).EndSubCommand()
                    .BeginSubCommand("set").WithArgs(parsers.Word("player"), parsers.Word("key"), parsers.Word("value")).HandleWith(handler.HandleRepSet).EndSubCommand()
                    .BeginSubCommand("get").WithArgs(parsers.Word("player"), parsers.Word("key")).HandleWith(handler.HandleRepGet).EndSubCommand()
                .EndSubCommand()
                .BeginSubCommand("cur")
                    .WithDescription("Player currency")
                    .RequiresPrivilege(Privilege.controlserver)
                    .BeginSubCommand("add").WithArgs(parsers.Word("player"), parsers.Word("key"), parsers.Word("amount")).HandleWith(handler.HandleCurAdd).EndSubCommand()
                    .BeginSubCommand("set").WithArgs(parsers.Word("player"), parsers.Word("key"), parsers.Word("value")).HandleWith(handler.HandleCurSet).EndSubCommand()
                    .BeginSubCommand("get").WithArgs(parsers.Word("player"), parsers.Word("key")).HandleWith(handler.HandleCurGet).EndSubCommand()
                .EndSubCommand();
        }
    }
}
