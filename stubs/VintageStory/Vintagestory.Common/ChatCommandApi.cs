// Stand-in of the game's type Vintagestory.Common.ChatCommandApi: the engine's chat command registry of one side.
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
    public class ChatCommandApi : IChatCommandApi
    {
        readonly Dictionary<string, IChatCommand> commands = new Dictionary<string, IChatCommand>(StringComparer.OrdinalIgnoreCase);
        public CommandArgumentParsers Parsers { get; } = new CommandArgumentParsers();
        public IChatCommand Create(string commandName)
        {
            var cmd = new ChatCommand(this, commandName);
            if (commandName != null) commands[commandName] = cmd;
            return cmd;
        }
        public IChatCommand Create() => Create(null);
        internal void Rename(IChatCommand cmd, string oldName, string newName) { if (oldName != null) commands.Remove(oldName); commands[newName] = cmd; }
        internal void AddAlias(string name, IChatCommand cmd) => commands[name] = cmd;
        public IChatCommand Get(string name) => name != null && commands.TryGetValue(name, out var c) ? c : null;
        public void Execute(string commandName, TextCommandCallingArgs args, Action<TextCommandResult> onCommandComplete = null)
        {
            var cmd = Get(commandName);
            if (cmd == null) { onCommandComplete?.Invoke(new TextCommandResult { Status = EnumCommandStatus.NoSuchCommand, StatusMessage = "No such command: " + commandName }); return; }
            cmd.Execute(args, onCommandComplete);
        }
        public void ExecuteUnparsed(string message, TextCommandCallingArgs args, Action<TextCommandResult> onCommandComplete = null)
        {
            var rest = new CmdArgs(message);
            string name = rest.PopWord()?.TrimStart('/', '.'); // the game takes the message with its leading slash
            args.RawArgs = rest;
            Execute(name, args, onCommandComplete);
        }
        public IEnumerator<KeyValuePair<string, IChatCommand>> GetEnumerator() => commands.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
