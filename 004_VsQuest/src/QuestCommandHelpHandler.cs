/*
 * Builds the fixed help text for the quest admin commands and returns it as a successful command
 * result.
 */
using Vintagestory.API.Common;

namespace VsQuest
{
    public class QuestCommandHelpHandler
    {
        /// <summary>
        /// Static and empty by default. When it is still empty, the example start line shows only a
        /// double space where the quest id would be.
        /// </summary>
        public static string ExampleQuestId = "";

        public TextCommandResult Handle(TextCommandCallingArgs args)
        {
            string message =
                "Quest commands:\n" +
                "/avq quest list - list all quest ids\n" +
                "/avq quest check <playerName> - show active/completed quests\n" +
                "/avq quest start <questId> <playerName> - start quest for player\n" +
                "/avq quest complete <questId> <playerName> - force-complete quest\n" +
                "/avq quest completeactive [playerName] - force-complete active quest\n" +
                "/avq quest forgive <all|notes|active|questId> [playerName] - reset quest(s)\n" +
                "/avq setquality [playerName] <qualityId> - set quality on held item\n" +
                "/avq rerollquality [playerName] - roll random quality on held item\n\n" +
                "Examples:\n" +
                $"/avq quest start {ExampleQuestId} PlayerName\n" +
                "/avq quest forgive notes PlayerName\n" +
                "/avq setquality PlayerName prestigious";

            return TextCommandResult.Success(
                message);
        }
    }
}
