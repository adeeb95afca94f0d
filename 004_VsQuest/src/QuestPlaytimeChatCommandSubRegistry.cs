/*
 * Registers five playtime-related avq subcommands, each requiring the give privilege. Four
 * delegate to two handler objects that are built once per Register call and share the server API
 * and quest system. The setfirstjoin command is handled inline: it parses a dd.MM.yyyy date,
 * resolves the player by name, converts the date to Unix milliseconds and stores it through
 * SetFirstJoinMs.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class QuestPlaytimeChatCommandSubRegistry : IChatCommandSubRegistry
    {
        private readonly QuestSystem questSystem;
        public QuestPlaytimeChatCommandSubRegistry(QuestSystem questSystem) => this.questSystem = questSystem;
        public void Register(IChatCommand avq, ICoreServerAPI sapi)
        {
            // Both handlers are created once here, and their methods are bound directly as command
            // callbacks.
            QuestPlaytimeCommandHandler handler = new QuestPlaytimeCommandHandler(sapi, questSystem);
            QuestPlaytimeImportCommandHandler importHandler = new QuestPlaytimeImportCommandHandler(sapi, questSystem);
            avq.BeginSubCommand("playtime").WithDescription("Shows total playtime for a player (debug).").RequiresPrivilege(Privilege.give).WithArgs(sapi.ChatCommands.Parsers.OptionalWord("playerName")).HandleWith(handler.Handle).EndSubCommand();
            avq.BeginSubCommand("playtimeweek").WithDescription("Lists players with hours played this week (or last N days).").RequiresPrivilege(Privilege.give).WithArgs(sapi.ChatCommands.Parsers.OptionalInt("days")).HandleWith(handler.HandleWeek).EndSubCommand();
            avq.BeginSubCommand("setplaytime").WithDescription("Sets total playtime hours for a player (online or offline).").RequiresPrivilege(Privilege.give).WithArgs(sapi.ChatCommands.Parsers.Word("playerName"), sapi.ChatCommands.Parsers.Word("hours")).HandleWith(importHandler.HandleSetPlaytime).EndSubCommand();
            avq.BeginSubCommand("importplaytime").WithDescription("Bulk import playtime from a JSON file in ModData/imports.").RequiresPrivilege(Privilege.give).WithArgs(sapi.ChatCommands.Parsers.OptionalWord("filename")).HandleWith(importHandler.HandleImport).EndSubCommand();
            avq.BeginSubCommand("setfirstjoin").WithDescription("Sets the first join date for a player. Format: dd.MM.yyyy").RequiresPrivilege(Privilege.give).WithArgs(sapi.ChatCommands.Parsers.Word("playerName"), sapi.ChatCommands.Parsers.Word("date")).HandleWith(args =>
            {
                // The as casts give null for a missing argument, which the usage check below turns
                // into an error.
                string playerName = args[0] as string;
                string dateStr = args[1] as string;
                if (string.IsNullOrWhiteSpace(playerName) || string.IsNullOrWhiteSpace(dateStr)) return TextCommandResult.Error("Usage: /avq setfirstjoin <playerName> <dd.MM.yyyy>");
                // The exact format accepts only two-digit day and month with dots, so 15.06.2024
                // parses while 5.6.2024 or 15/06/2024 fail.
                if (!System.DateTime.TryParseExact(dateStr, "dd.MM.yyyy", null, System.Globalization.DateTimeStyles.None, out var parsedDate)) return TextCommandResult.Error("Invalid date format. Use dd.MM.yyyy (e.g. 15.06.2024)");
                // The target must be resolvable by name; the error message assumes the player is
                // online.
                IServerPlayer targetPlayer = QuestChatCommandRegistry.ResolvePlayerByName(sapi, playerName);
                if (targetPlayer == null) return TextCommandResult.Error($"Player '{playerName}' not found online.");
                // The parsed date has no time zone, and this DateTimeOffset constructor treats it
                // as local time, so midnight server time is stored; with a UTC+2 offset it becomes
                // 22:00 UTC of the previous day.
                long unixMs = new System.DateTimeOffset(parsedDate).ToUnixTimeMilliseconds();
                questSystem.SetFirstJoinMs(targetPlayer.PlayerUID, unixMs);
                return TextCommandResult.Success($"First join date for {targetPlayer.PlayerName} set to {parsedDate:dd.MM.yyyy}.");
            }).EndSubCommand();
        }
    }
}
