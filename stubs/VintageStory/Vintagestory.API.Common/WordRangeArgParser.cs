// Stand-in of the game's type Vintagestory.API.Common.WordRangeArgParser: a one-word argument from a fixed set of words.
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
    public class WordRangeArgParser : ArgumentParserBase
    {
        readonly string[] words;
        string value;
        public WordRangeArgParser(string argName, bool isMandatoryArg, params string[] words) : base(argName, isMandatoryArg) { this.words = words; }
        public override object GetValue() => value;
        public override void SetValue(object data) { value = (string)data; }
        public override void PreProcess(TextCommandCallingArgs args) { value = null; }
        public string[] GetValidRange(CmdArgs args) => words;
        public override EnumParseResult TryProcess(TextCommandCallingArgs args, Action<AsyncParseResults> onReady = null)
        {
            value = args.RawArgs.PopWord();
            if (value == null) { lastErrorMessage = "Missing argument " + ArgName; return EnumParseResult.Bad; }
            if (!words.Contains(value)) { lastErrorMessage = ArgName + " must be one of: " + string.Join(", ", words); return EnumParseResult.Bad; }
            return EnumParseResult.Good;
        }
    }
}
