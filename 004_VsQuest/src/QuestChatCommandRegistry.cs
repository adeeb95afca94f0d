/*
 * Builds the /avq chat command tree on the server. The quest subcommands are answered here, while
 * help, rune, action-item, reload and validation commands go to their own handler objects, and
 * further subtrees are attached by the sub-registries. Register must run once before Root is
 * non-null, and the sub-registries add their children to that Root. Each quest handler resolves
 * its target player through Target, which falls back to the caller when the optional name is
 * empty. It then calls into QuestSystem and turns the result into a success or error reply. The
 * name lookup is static so other command classes can share it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// The /avq command root: the quest subcommands (list, check, start, complete, completeactive,
    /// forgive), help, and the subcommands of the handler classes and *SubRegistry classes.
    /// </summary>
    public class QuestChatCommandRegistry
    {
        private readonly ICoreServerAPI sapi;
        private readonly QuestSystem questSystem;

        /// <summary>
        /// Null until Register has run; the sub-registries hang their subcommands on it.
        /// </summary>
        public IChatCommand Root { get; private set; }

        public QuestChatCommandRegistry(ICoreServerAPI sapi, QuestSystem questSystem)
        {
            this.sapi = sapi;
            this.questSystem = questSystem;
        }

        /// <summary>Online player by name or uid, ignoring case; null if none.</summary>
        public static IServerPlayer ResolvePlayerByName(ICoreServerAPI sapi, string name)
        {
            // A null api or blank name gives null here, because this overload passes no caller and
            // so never falls back to anyone.
            if (sapi == null || string.IsNullOrWhiteSpace(name)) return null;
            return ResolvePlayerByName(sapi.Server.Players, name, null);
        }

        /// <summary>The player of that name or uid among the given ones; the caller when no name is given.</summary>
        public static IServerPlayer ResolvePlayerByName(IEnumerable<IPlayer> players, string name, IPlayer caller)
        {
            // With no name the caller is the target; a caller that is not an IServerPlayer yields
            // null.
            if (string.IsNullOrWhiteSpace(name)) return caller as IServerPlayer;
            // The player name is compared ignoring case, but the uid must match exactly. The first
            // match wins, a null player list counts as empty, and a match that is not an
            // IServerPlayer gives null.
            return (players ?? Enumerable.Empty<IPlayer>()).FirstOrDefault(p =>
                p != null && (string.Equals(p.PlayerName, name, StringComparison.OrdinalIgnoreCase) || p.PlayerUID == name)) as IServerPlayer;
        }

        public void Register()
        {
            var parsers = sapi.ChatCommands.Parsers;
            var help = new QuestCommandHelpHandler();
            var runes = new RuneCommandHandler(sapi);
            // The whole tree needs the give privilege, and both the bare root and "help" show the
            // help text. Argument positions follow the WithArgs order: for "start", questId is
            // index 0 and playerName is index 1, which is why the handlers call Target(args, 1).
            Root = sapi.ChatCommands.GetOrCreate("avq")
                .WithDescription("Quest framework admin commands")
                .RequiresPrivilege(Privilege.give)
                .HandleWith(help.Handle)
                .BeginSubCommand("help").HandleWith(help.Handle).EndSubCommand()
                .BeginSubCommand("quest")
                    .WithDescription("Quest admin")
                    .BeginSubCommand("list").HandleWith(HandleList).EndSubCommand()
                    .BeginSubCommand("check").WithArgs(parsers.OptionalWord("playerName")).HandleWith(HandleCheck).EndSubCommand()
                    .BeginSubCommand("start").WithArgs(parsers.Word("questId"), parsers.OptionalWord("playerName")).HandleWith(HandleStart).EndSubCommand()
                    .BeginSubCommand("complete").WithArgs(parsers.Word("questId"), parsers.OptionalWord("playerName")).HandleWith(HandleComplete).EndSubCommand()
                    .BeginSubCommand("completeactive").WithArgs(parsers.OptionalWord("playerName")).HandleWith(HandleCompleteActive).EndSubCommand()
                    .BeginSubCommand("forgive").WithArgs(parsers.Word("what"), parsers.OptionalWord("playerName")).HandleWith(HandleForgive).EndSubCommand()
                .EndSubCommand()
                .BeginSubCommand("actionitems").HandleWith(new QuestActionItemsCommandHandler(sapi.ModLoader.GetModSystem<ItemSystem>()).Handle).EndSubCommand()
                .BeginSubCommand("rune")
                    .WithDescription("Rune admin")
                    .BeginSubCommand("list").HandleWith(runes.HandleList).EndSubCommand()
                    .BeginSubCommand("unlock").WithArgs(parsers.Word("runeId"), parsers.OptionalWord("playerName")).HandleWith(runes.HandleUnlock).EndSubCommand()
                    .BeginSubCommand("unlockall").WithArgs(parsers.OptionalWord("playerName")).HandleWith(runes.HandleUnlockAll).EndSubCommand()
                    .BeginSubCommand("level").WithArgs(parsers.Word("runeId"), parsers.Int("level"), parsers.OptionalWord("playerName")).HandleWith(runes.HandleLevel).EndSubCommand()
                    .BeginSubCommand("levelall").WithArgs(parsers.Word("level"), parsers.OptionalWord("playerName")).HandleWith(runes.HandleLevelAll).EndSubCommand()
                    .BeginSubCommand("levelequipped").WithArgs(parsers.Word("level"), parsers.OptionalWord("playerName")).HandleWith(runes.HandleLevelEquipped).EndSubCommand()
                    .BeginSubCommand("reset").WithArgs(parsers.OptionalWord("playerName")).HandleWith(runes.HandleReset).EndSubCommand()
                    .BeginSubCommand("nocd").HandleWith(runes.HandleNoCd).EndSubCommand()
                    .BeginSubCommand("currency").WithArgs(parsers.Word("runeIdOrKeyword"), parsers.Int("amount"), parsers.OptionalWord("playerName")).HandleWith(runes.HandleCurrency).EndSubCommand()
                .EndSubCommand();
            // The sub-registries attach to Root only after the fluent chain has assigned it, so
            // these calls must follow that assignment.
            new QuestPlaytimeChatCommandSubRegistry(questSystem).Register(Root, sapi);
            new QuestDataTransferChatCommandSubRegistry(questSystem).Register(Root, sapi);
            new QuestPackWandChatCommandSubRegistry().Register(Root, sapi);
            // This command and validatepack also require controlserver, on top of the give
            // privilege inherited from the root.
            Root.BeginSubCommand("reloadquests").RequiresPrivilege(Privilege.controlserver).HandleWith(new QuestReloadAssetsCommandHandler(sapi, questSystem).Handle).EndSubCommand();
            Root.BeginSubCommand("validatepack").RequiresPrivilege(Privilege.controlserver).HandleWith(new QuestPackValidateCommandHandler(sapi, questSystem).Handle).EndSubCommand();
            var encounterSystem = sapi.ModLoader.GetModSystem<EncounterRunnerSystem>();
            // Encounter commands are added only when the EncounterRunnerSystem mod system is
            // loaded.
            if (encounterSystem != null) new EncounterChatCommandSubRegistry(encounterSystem).Register(Root, sapi);
            Root.BeginSubCommand("reloadquests").WithDescription("Reload quest and encounter assets").HandleWith(new QuestReloadAssetsCommandHandler(sapi, questSystem).Handle).EndSubCommand();

        }

        /// <summary>
        /// The argument at the given index is read only when the command declares that many
        /// parsers, and a non-string value becomes null. Either way, a null name makes
        /// ResolvePlayerByName return the caller.
        /// </summary>
        private IServerPlayer Target(TextCommandCallingArgs args, int index)
            => ResolvePlayerByName(sapi.Server.Players, args.Parsers.Count > index ? args[index] as string : null, args.Caller.Player);

        private TextCommandResult HandleList(TextCommandCallingArgs args)
        {
            // Quest ids are sorted ignoring case, so "b" and "A" list as "A, b".
            var ids = questSystem.QuestRegistry.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
            return TextCommandResult.Success(ids.Count == 0 ? "No quests loaded." : $"{ids.Count} quest(s): " + string.Join(", ", ids));
        }

        private TextCommandResult HandleCheck(TextCommandCallingArgs args)
        {
            var player = Target(args, 0);
            if (player == null) return TextCommandResult.Error("Player not found.");
            var active = questSystem.GetPlayerQuests(player.PlayerUID);
            var lines = new List<string> { $"Quests of {player.PlayerName}:" };
            lines.Add("Active: " + (active.Count == 0 ? "none" : string.Join(", ", active.Select(a =>
            {
                var progress = a.GetProgress(player);
                // Progress values are read as have/need pairs, e.g. [2, 5, 0, 3] gives " [2/5
                // 0/3]". Integer division drops an odd trailing value, and an empty list adds no
                // brackets.
                return a.questId + (progress.Count > 0 ? " [" + string.Join(" ", Enumerable.Range(0, progress.Count / 2).Select(i => progress[2 * i] + "/" + progress[2 * i + 1])) + "]" : "");
            }))));
            var done = questSystem.GetNormalizedCompletedQuestIds(player);
            lines.Add("Completed: " + (done.Length == 0 ? "none" : string.Join(", ", done)));
            return TextCommandResult.Success(string.Join("\n", lines));
        }

        private TextCommandResult HandleStart(TextCommandCallingArgs args)
        {
            string questId = args[0] as string;
            var player = Target(args, 1);
            if (player == null) return TextCommandResult.Error("Player not found.");
            // The quest giver id is the player's own entity id, or 0 without an entity.
            // AcceptQuest returns null on success and a refusal reason otherwise.
            string refused = questSystem.AcceptQuest(player, new QuestAcceptedMessage { questId = questId, questGiverId = player.Entity?.EntityId ?? 0 }, sapi);
            return refused == null
                ? TextCommandResult.Success($"Started {questId} for {player.PlayerName}.")
                : TextCommandResult.Error($"Could not start {questId} for {player.PlayerName}: {refused}.");
        }

        private TextCommandResult HandleComplete(TextCommandCallingArgs args)
        {
            string questId = args[0] as string;
            var player = Target(args, 1);
            if (player == null) return TextCommandResult.Error("Player not found.");
            // A false result from ForceCompleteQuestInternal is reported as the player not having
            // that quest active.
            return questSystem.ForceCompleteQuestInternal(player, new QuestCompletedMessage { questId = questId }, sapi)
                ? TextCommandResult.Success($"Completed {questId} for {player.PlayerName}.")
                : TextCommandResult.Error($"{player.PlayerName} has no active quest {questId}.");
        }

        private TextCommandResult HandleCompleteActive(TextCommandCallingArgs args)
        {
            var player = Target(args, 0);
            if (player == null) return TextCommandResult.Error("Player not found.");
            // The ids are copied into a list first, so the loop below does not enumerate the
            // player's quest collection while completions run.
            var ids = questSystem.GetPlayerQuests(player.PlayerUID).Select(a => a.questId).ToList();
            if (ids.Count == 0) return TextCommandResult.Error($"{player.PlayerName} has no active quest.");
            // Each id is completed in turn; the reply names every id collected above.
            foreach (var id in ids) questSystem.ForceCompleteQuestInternal(player, new QuestCompletedMessage { questId = id }, sapi);
            return TextCommandResult.Success($"Completed {string.Join(", ", ids)} for {player.PlayerName}.");
        }

        /// <summary>all: active and completed; active: active quests; notes: completed list; else one quest id.</summary>
        private TextCommandResult HandleForgive(TextCommandCallingArgs args)
        {
            string what = args[0] as string;
            var player = Target(args, 1);
            if (player == null) return TextCommandResult.Error("Player not found.");
            int active = 0, done = 0;
            // Keywords are compared case-sensitively, so "All" is treated as a quest id rather
            // than the keyword.
            if (what == "all" || what == "active")
                foreach (var id in questSystem.GetPlayerQuests(player.PlayerUID).Select(a => a.questId).ToList()) active += questSystem.AbandonQuest(player, id) ? 1 : 0;
            // ForgetCompleted with "all" clears the whole completed list and returns how many
            // entries it removed.
            if (what == "all" || what == "notes") done = questSystem.ForgetCompleted(player, "all");
            if (what != "all" && what != "active" && what != "notes")
            {
                // Any other word is one quest id: it is abandoned if active (active becomes 0 or
                // 1) and forgotten if completed.
                active = questSystem.AbandonQuest(player, what) ? 1 : 0;
                done = questSystem.ForgetCompleted(player, what);
            }
            return TextCommandResult.Success($"Reset {player.PlayerName}: {active} active, {done} completed quest(s) removed.");
        }
    }
}
