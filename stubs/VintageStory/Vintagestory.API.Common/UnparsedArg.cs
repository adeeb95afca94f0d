// Stand-in of the game's type Vintagestory.API.Common.UnparsedArg: the rest of the line as one argument.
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
    public class UnparsedArg : ArgumentParserBase
    {
        string value;
        public UnparsedArg(string argName, bool isMandatoryArg = true) : base(argName, isMandatoryArg) { }
        public override object GetValue() => value;
        public override void SetValue(object data) { value = (string)data; }
        public override void PreProcess(TextCommandCallingArgs args) { value = null; }
        public override EnumParseResult TryProcess(TextCommandCallingArgs args, Action<AsyncParseResults> onReady = null)
        {
            value = args.RawArgs.PopAll();
            if (string.IsNullOrEmpty(value)) { value = null; lastErrorMessage = "Missing argument " + ArgName; return EnumParseResult.Bad; }
            return EnumParseResult.Good;
        }
    }
}
