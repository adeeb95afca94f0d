// Stand-in of the game's type Vintagestory.Common.ChatCommand: the engine's chat command: parses its arguments with its parsers and runs its handler or a sub-command.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Vintagestory.Common
{
    public class ChatCommand : IChatCommand
    {
        readonly ChatCommandApi api;
        readonly ChatCommand parent;
        OnCommandDelegate handler;
        bool requiresPlayer, ignoreAdditionalArgs;
        ICommandArgumentParser[] parsers = Array.Empty<ICommandArgumentParser>();
        public string Name { get; private set; }
        public string Description { get; private set; }
        public string Privilege { get; private set; }
        public List<string> Aliases { get; } = new List<string>();
        public Dictionary<string, IChatCommand> AllSubcommands { get; } = new Dictionary<string, IChatCommand>();
        public bool Incomplete => Privilege == null || (handler == null && AllSubcommands.Count == 0);
        public ChatCommand(ChatCommandApi api, string name, ChatCommand parent = null) { this.api = api; Name = name; this.parent = parent; }
        public IChatCommand WithName(string name) { if (parent == null) api.Rename(this, Name, name); Name = name; return this; }
        public IChatCommand WithDescription(string description) { Description = description; return this; }
        /// <summary>
        /// Additional information and examples are dropped here, while the game keeps both for the
        /// command's help text.
        /// </summary>
        public IChatCommand WithAdditionalInformation(string detail) => this;
        public IChatCommand WithExamples(params string[] examaples) => this;
        public IChatCommand RequiresPrivilege(string privilege) { Privilege = privilege; return this; }
        public IChatCommand RequiresPlayer() { requiresPlayer = true; return this; }
        public IChatCommand WithArgs(params ICommandArgumentParser[] args) { parsers = args; return this; }
        public IChatCommand HandleWith(OnCommandDelegate handler) { this.handler = handler; return this; }
        public IChatCommand IgnoreAdditionalArgs() { ignoreAdditionalArgs = true; return this; }
        public IChatCommand BeginSubCommand(string name)
        {
            if (!AllSubcommands.TryGetValue(name, out var sub)) AllSubcommands[name] = sub = new ChatCommand(api, name, this) { Privilege = Privilege };
            return sub;
        }
        public IChatCommand BeginSubCommands(params string[] names)
        {
            var sub = (ChatCommand)BeginSubCommand(names[0]);
            foreach (var n in names.Skip(1)) { sub.Aliases.Add(n); AllSubcommands[n] = sub; }
            return sub;
        }
        public IChatCommand EndSubCommand() => parent ?? this;
        public IChatCommand WithAlias(params string[] names)
        {
            foreach (var n in names) { Aliases.Add(n); if (parent == null) api.AddAlias(n, this); else parent.AllSubcommands[n] = this; }
            return this;
        }
        public IChatCommand WithRootAlias(string name) { api.AddAlias(name, this); return this; }

        public void Execute(TextCommandCallingArgs callargs, Action<TextCommandResult> onCommandComplete = null)
        {
            onCommandComplete ??= _ => { };
            callargs.Command = this;
            string priv = Privilege ?? parent?.Privilege;
            if (priv != null && callargs.Caller != null && !callargs.Caller.HasPrivilege(priv)) { onCommandComplete(TextCommandResult.Error("No privilege to run this command", "noprivilege")); return; }
            if (requiresPlayer && callargs.Caller?.Player == null) { onCommandComplete(TextCommandResult.Error("This command must be run by a player", "requiresplayer")); return; }
            foreach (var p in parsers)
            {
                p.PreProcess(callargs);
                callargs.Parsers.Add(p);
                if (callargs.RawArgs.Length == 0 && !p.IsMandatoryArg) continue;
                if (p.TryProcess(callargs) != EnumParseResult.Good) { onCommandComplete(TextCommandResult.Error(p.LastErrorMessage ?? ("Bad argument " + p.ArgName), "badargs")); return; }
            }
            string word = callargs.RawArgs.PeekWord();
            if (word != null && AllSubcommands.TryGetValue(word, out var sub))
            {
                callargs.RawArgs.PopWord(); callargs.SubCmdCode = word;
                var subArgs = new TextCommandCallingArgs { Caller = callargs.Caller, RawArgs = callargs.RawArgs, LanguageCode = callargs.LanguageCode, SubCmdCode = word };
                subArgs.Parsers.AddRange(callargs.Parsers);
                sub.Execute(subArgs, onCommandComplete);
                return;
            }
            if (handler == null)
            {
                onCommandComplete(TextCommandResult.Error(AllSubcommands.Count > 0 ? "Choose a subcommand: " + string.Join(", ", AllSubcommands.Keys.Distinct()) : "Command has no handler", "nohandler"));
                return;
            }
            onCommandComplete(handler(callargs) ?? TextCommandResult.Success());
        }

    }
}
