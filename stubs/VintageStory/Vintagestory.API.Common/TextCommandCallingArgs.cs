// Stand-in of the game's type Vintagestory.API.Common.TextCommandCallingArgs: the arguments a chat command handler is given.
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
    public class TextCommandCallingArgs
    {
        public Caller Caller;
        public CmdArgs RawArgs;
        public IChatCommand Command;
        public string SubCmdCode;
        public string LanguageCode = "en";
        public List<ICommandArgumentParser> Parsers = new List<ICommandArgumentParser>();
        public int ArgCount => Parsers.Count;
        public object this[int index] => Parsers[index].GetValue();
        public object LastArg => Parsers.Count > 0 ? Parsers[Parsers.Count - 1].GetValue() : null;
    }
}
