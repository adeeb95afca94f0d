/*
 * Registers server chat subcommands for listing, unlocking, equipping and refreshing player
 * titles, all sent to one TitleCommandHandler instance.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest.Systems.Titles
{
    /// <summary>
    /// Adds /avq title list|unlock|equip|refresh, handled by <see cref="TitleCommandHandler"/>.
    /// </summary>
    public static class TitleChatCommandSubRegistry
    {
        public static void Register(ICoreServerAPI sapi)
        {
            var parsers = sapi.ChatCommands.Parsers;
            var handler = new TitleCommandHandler(sapi);
            // Joins the shared root command through GetOrCreate and requires the controlserver
            // privilege. The player name is optional on unlock, equip and refresh, so the handler
            // decides whom to target when it is left out; list takes no arguments.
            sapi.ChatCommands.GetOrCreate("avq")
                .BeginSubCommand("title")
                    .WithDescription("Player titles")
                    .RequiresPrivilege(Privilege.controlserver)
                    .BeginSubCommand("list").HandleWith(handler.HandleList).EndSubCommand()
                    .BeginSubCommand("unlock").WithArgs(parsers.Word("id"), parsers.OptionalWord("playerName")).HandleWith(handler.HandleUnlock).EndSubCommand()
                    .BeginSubCommand("equip").WithArgs(parsers.Word("id"), parsers.OptionalWord("playerName")).HandleWith(handler.HandleEquip).EndSubCommand()
                    .BeginSubCommand("refresh").WithArgs(parsers.OptionalWord("playerName")).HandleWith(handler.HandleRefresh).EndSubCommand()
                .EndSubCommand();
        }
    }
}
