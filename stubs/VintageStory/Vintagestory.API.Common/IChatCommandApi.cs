// Stand-in of the game's type Vintagestory.API.Common.IChatCommandApi: the chat command registry.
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

namespace Vintagestory.API.Common
{
    public interface IChatCommandApi : IEnumerable<KeyValuePair<string, IChatCommand>>
    {
        CommandArgumentParsers Parsers { get; }
        IChatCommand Create(string commandName);
        IChatCommand Create();
        IChatCommand Get(string name);
        IChatCommand this[string name] => Get(name);
        IChatCommand GetOrCreate(string name) => Get(name) ?? Create(name);
        void Execute(string commandName, TextCommandCallingArgs args, Action<TextCommandResult> onCommandComplete = null);
        void ExecuteUnparsed(string message, TextCommandCallingArgs args, Action<TextCommandResult> onCommandComplete = null);
    }
}
