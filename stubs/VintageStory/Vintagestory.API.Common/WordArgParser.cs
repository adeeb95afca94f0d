// Stand-in of the game's type Vintagestory.API.Common.WordArgParser: a one-word argument, optionally limited to a set of words.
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
    public class WordArgParser : ArgumentParserBase
    {
        readonly string[] suggestions;
        string value;
        public WordArgParser(string argName, bool isMandatoryArg, string[] suggestions = null) : base(argName, isMandatoryArg) { this.suggestions = suggestions; }
        public override object GetValue() => value;
        public override void SetValue(object data) { value = (string)data; }
        public override void PreProcess(TextCommandCallingArgs args) { value = null; }
        public override EnumParseResult TryProcess(TextCommandCallingArgs args, Action<AsyncParseResults> onReady = null)
        {
            value = args.RawArgs.PopWord();
            if (value == null) { lastErrorMessage = "Missing argument " + ArgName; return EnumParseResult.Bad; }
            // Unlike the game's parser, which takes the suggestions only as hints and accepts any
            // word, this stub rejects a word not among them.
            if (suggestions != null && !suggestions.Contains(value)) { lastErrorMessage = ArgName + " must be one of: " + string.Join(", ", suggestions); return EnumParseResult.Bad; }
            return EnumParseResult.Good;
        }
    }
}
