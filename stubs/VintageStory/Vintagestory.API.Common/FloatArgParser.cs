// Stand-in of the game's type Vintagestory.API.Common.FloatArgParser: a decimal argument.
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
    public class FloatArgParser : ArgumentParserBase
    {
        readonly float defaultValue, min, max;
        float value;
        public FloatArgParser(string argName, float min, float max, bool isMandatoryArg, float defaultValue = 0) : base(argName, isMandatoryArg) { this.min = min; this.max = max; this.defaultValue = defaultValue; }
        public override object GetValue() => value;
        public override void SetValue(object data) { value = (float)data; }
        public override void PreProcess(TextCommandCallingArgs args) { value = defaultValue; }
        public override EnumParseResult TryProcess(TextCommandCallingArgs args, Action<AsyncParseResults> onReady = null)
        {
            var word = args.RawArgs.PopWord();
            if (word == null || !float.TryParse(word, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v)) { lastErrorMessage = "Not a number: " + ArgName; return EnumParseResult.Bad; }
            if (v < min || v > max) { lastErrorMessage = ArgName + " must be from " + min + " to " + max; return EnumParseResult.Bad; }
            value = v;
            return EnumParseResult.Good;
        }
    }
}
