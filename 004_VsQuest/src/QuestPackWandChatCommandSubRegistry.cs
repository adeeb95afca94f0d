/*
 * Registers the questwand subcommand tree under the given avq command, requiring the give
 * privilege, with eight leaf commands that edit a wand session. Every leaf hands its parsed
 * arguments to the matching method on QuestPackWandSystem through Handle. Handle resolves the
 * system's static instance at call time, so registration does not depend on that system already
 * existing. The count argument is parsed as a word, not an int, which leaves validating the number
 * to CmdSetCount.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class QuestPackWandChatCommandSubRegistry : IChatCommandSubRegistry
    {
        public void Register(IChatCommand avq, ICoreServerAPI sapi)
        {
            // Each BeginSubCommand is paired with an EndSubCommand; the last EndSubCommand closes
            // questwand itself and returns the builder to avq.
            avq
                .BeginSubCommand("questwand")
                    .WithDescription("Quest pack wand editing commands")
                    .RequiresPrivilege(Privilege.give)

                    .BeginSubCommand("quest")
                        .WithDescription("Set target quest: /avq questwand quest <questId> [stageIndex (1-based)]")
                        .WithArgs(
                            sapi.ChatCommands.Parsers.Word("questId"),
                            sapi.ChatCommands.Parsers.OptionalInt("stageIndex", 0)
                        )
                        .HandleWith(args => Handle(args, (sys, a) => sys.CmdSetQuest(a)))
                    .EndSubCommand()

                    .BeginSubCommand("base")
                        .WithDescription("Set objective base name: /avq questwand base <name>")
                        .WithArgs(sapi.ChatCommands.Parsers.Word("baseName"))
                        .HandleWith(args => Handle(args, (sys, a) => sys.CmdSetBase(a)))
                    .EndSubCommand()

                    .BeginSubCommand("item")
                        .WithDescription("Set required item for new interactat objectives: /avq questwand item <itemCode>")
                        .WithArgs(sapi.ChatCommands.Parsers.Word("itemCode"))
                        .HandleWith(args => Handle(args, (sys, a) => sys.CmdSetItem(a)))
                    .EndSubCommand()

                    .BeginSubCommand("count")
                        .WithDescription("Set the count/range arg for new interactat objectives: /avq questwand count <n>")
                        .WithArgs(sapi.ChatCommands.Parsers.Word("count"))
                        .HandleWith(args => Handle(args, (sys, a) => sys.CmdSetCount(a)))
                    .EndSubCommand()

                    .BeginSubCommand("next")
                        .WithDescription("Finish current cluster and start the next objective")
                        .HandleWith(args => Handle(args, (sys, a) => sys.CmdNextCluster(a)))
                    .EndSubCommand()

                    .BeginSubCommand("save")
                        .WithDescription("Write the collected coordinates to the quest config")
                        .HandleWith(args => Handle(args, (sys, a) => sys.CmdSave(a)))
                    .EndSubCommand()

                    .BeginSubCommand("reset")
                        .WithDescription("Clear the current edit session")
                        .HandleWith(args => Handle(args, (sys, a) => sys.CmdReset(a)))
                    .EndSubCommand()

                    .BeginSubCommand("status")
                        .WithDescription("Show the current edit session")
                        .HandleWith(args => Handle(args, (sys, a) => sys.CmdStatus(a)))
                    .EndSubCommand()

                .EndSubCommand();
        }

        /// <summary>
        /// Shared guard for every questwand leaf. It returns a localized not-ready error when no
        /// wand system instance exists; otherwise it returns whatever the callback produces.
        /// </summary>
        private TextCommandResult Handle(
            TextCommandCallingArgs args,
            System.Func<QuestPackWandSystem, TextCommandCallingArgs, TextCommandResult> callback)
        {
            // The instance is read on each call rather than cached, so the commands pick up the
            // system once it has been created.
            var sys = QuestPackWandSystem.Instance;
            if (sys == null)
            {
                return TextCommandResult.Error(
                    Lang.Get("brinevan:questwand-system-not-ready"));
            }
            return callback(sys, args);
        }
    }
}
