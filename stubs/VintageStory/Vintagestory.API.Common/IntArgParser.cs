// Stand-in of the game's type Vintagestory.API.Common.IntArgParser: an integer argument.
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
    public class IntArgParser : ArgumentParserBase
    {
        readonly int defaultValue, min, max;
        int value;
        public IntArgParser(string argName, int min, int max, int defaultValue, bool isMandatoryArg) : base(argName, isMandatoryArg) { this.min = min; this.max = max; this.defaultValue = defaultValue; }
        public IntArgParser(string argName, int defaultValue, bool isMandatoryArg) : this(argName, int.MinValue, int.MaxValue, defaultValue, isMandatoryArg) { }
        public override object GetValue() => value;
        public override void SetValue(object data) { value = (int)data; }
        public override void PreProcess(TextCommandCallingArgs args) { value = defaultValue; }
        public override EnumParseResult TryProcess(TextCommandCallingArgs args, Action<AsyncParseResults> onReady = null)
        {
            var word = args.RawArgs.PopWord();
            if (word == null || !int.TryParse(word, out int v)) { lastErrorMessage = "Not a number: " + ArgName; return EnumParseResult.Bad; }
            if (v < min || v > max) { lastErrorMessage = ArgName + " must be from " + min + " to " + max; return EnumParseResult.Bad; }
            value = v;
            return EnumParseResult.Good;
        }
    }
}
