/*
 * Adds the encounter and ambient administration command trees under an existing /avq command.
 * Register builds one EncounterCommandHandler around the runner system and wires its methods to
 * the start, stop, status, list and resetcooldown subcommands. Backfill and the ambient
 * subcommands go to their own handlers, which are built from the server API alone. Registration
 * only binds delegates; the handlers do the work when players or the console run the commands.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest.Systems.EncounterEngine;

namespace VsQuest
{
    /// <summary>
    /// Concrete <see cref="IChatCommandSubRegistry"/> for the Encounter Engine.
    /// Registers <c>/avq encounter &lt;start|stop|status|list|resetcooldown|backfill&gt;</c>.
    /// </summary>
    public class EncounterChatCommandSubRegistry : IChatCommandSubRegistry
    {
        /// <summary>
        /// The runner system handed to the command handler; it is stored as given and read only
        /// when Register runs.
        /// </summary>
        private readonly EncounterRunnerSystem encounterSystem;

        public EncounterChatCommandSubRegistry(EncounterRunnerSystem encounterSystem)
        {
            this.encounterSystem = encounterSystem;
        }

        /// <summary>
        /// Must be called with the parent /avq command. Each BeginSubCommand is paired with an
        /// EndSubCommand so that the fluent chain returns to the right level before the next
        /// subcommand is declared.
        /// </summary>
        public void Register(IChatCommand avq, ICoreServerAPI sapi)
        {
            // One handler instance serves all five of its subcommands, so any state it holds is
            // shared between them.
            var encounterCmds = new EncounterCommandHandler(encounterSystem, sapi);

            // Privilege.give is required on the group and again on each subcommand, so the check
            // is declared at every level.
            avq.BeginSubCommand("encounter")
                .WithDescription("Encounter engine administration commands")
                .RequiresPrivilege(Privilege.give)

                .BeginSubCommand("start")
                    .WithDescription("Start an encounter. Usage: /avq encounter start <encounterId> [difficultyId]")
                    .RequiresPrivilege(Privilege.give)
                    .WithArgs(
                        sapi.ChatCommands.Parsers.Word("encounterId"),
                        sapi.ChatCommands.Parsers.OptionalWord("difficultyId"))
                    .HandleWith(encounterCmds.HandleStart)
                .EndSubCommand()

                .BeginSubCommand("stop")
                    .WithDescription("Force-stop an active encounter. Usage: /avq encounter stop <encounterId>")
                    .RequiresPrivilege(Privilege.give)
                    .WithArgs(
                        sapi.ChatCommands.Parsers.Word("encounterId"))
                    .HandleWith(encounterCmds.HandleStop)
                .EndSubCommand()

                .BeginSubCommand("status")
                    .WithDescription("Show status of an encounter. Usage: /avq encounter status <encounterId>")
                    .RequiresPrivilege(Privilege.give)
                    .WithArgs(
                        sapi.ChatCommands.Parsers.Word("encounterId"))
                    .HandleWith(encounterCmds.HandleStatus)
                .EndSubCommand()

                .BeginSubCommand("list")
                    .WithDescription("List all loaded encounter definitions")
                    .RequiresPrivilege(Privilege.give)
                    .HandleWith(encounterCmds.HandleList)
                .EndSubCommand()

                .BeginSubCommand("resetcooldown")
                    .WithDescription("Reset the cooldown of the targeted encounter altar or a specific encounter. Usage: /avq encounter resetcooldown [encounterId]")
                    .RequiresPrivilege(Privilege.give)
                    .WithArgs(
                        sapi.ChatCommands.Parsers.OptionalWord("encounterId"))
                    .HandleWith(encounterCmds.HandleResetCooldown)
                .EndSubCommand()

                .BeginSubCommand("backfill")
                    .WithDescription("Grant an encounter's completion rewards to players who finished it before tracking. Usage: /avq encounter backfill <encounterId> [playerName|all]")
                    .RequiresPrivilege(Privilege.give)
                    .WithArgs(
                        sapi.ChatCommands.Parsers.Word("encounterId"),
                        sapi.ChatCommands.Parsers.OptionalWord("playerName"))
                    .HandleWith(new EncounterBackfillCommandHandler(sapi).Handle)
                .EndSubCommand()

            .EndSubCommand();

            // The ambient handler is created from the server API alone and receives no reference
            // to the encounter runner system.
            var ambientCmds = new AmbientEncounterCommandHandler(sapi);
            // The ambient subcommands declare no description or privilege of their own and rely on
            // the group's Privilege.give. Reload takes an optional integer radius after the
            // encounter id.
            avq.BeginSubCommand("ambient")
                .WithDescription("Ambient encounter rotation. Usage: /avq ambient status|skip|reload <encounterId> [radius]")
                .RequiresPrivilege(Privilege.give)
                .BeginSubCommand("status").WithArgs(sapi.ChatCommands.Parsers.Word("encounterId")).HandleWith(ambientCmds.HandleStatus).EndSubCommand()
                .BeginSubCommand("skip").WithArgs(sapi.ChatCommands.Parsers.Word("encounterId")).HandleWith(ambientCmds.HandleSkip).EndSubCommand()
                .BeginSubCommand("reload").WithArgs(sapi.ChatCommands.Parsers.Word("encounterId"), sapi.ChatCommands.Parsers.OptionalInt("radius")).HandleWith(ambientCmds.HandleReload).EndSubCommand()
            .EndSubCommand();
        }
    }
}
