// Stand-in of the game's type Vintagestory.API.Common.ICommandArgumentParser: one argument of a chat command.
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
    public interface ICommandArgumentParser
    {
        string ArgName { get; }
        bool IsMandatoryArg { get; }
        int ArgCount { get; }
        string LastErrorMessage { get; }
        object GetValue();
        void SetValue(object data);
        void PreProcess(TextCommandCallingArgs args);
        EnumParseResult TryProcess(TextCommandCallingArgs args, Action<AsyncParseResults> onReady = null);
        string[] GetValidRange(CmdArgs args) => null;
    }
}
