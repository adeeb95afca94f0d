// Stand-in of the game's type Vintagestory.API.Common.CommandArgumentParsers: makes the argument parsers of chat commands.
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
    public class CommandArgumentParsers
    {
        public WordArgParser Word(string argName) => new WordArgParser(argName, true);
        public WordArgParser Word(string argName, string[] wordSuggestions) => new WordArgParser(argName, true, wordSuggestions);
        public WordArgParser OptionalWord(string argName) => new WordArgParser(argName, false);
        public WordRangeArgParser WordRange(string argName, params string[] words) => new WordRangeArgParser(argName, true, words);
        public WordRangeArgParser OptionalWordRange(string argName, params string[] words) => new WordRangeArgParser(argName, false, words);
        public IntArgParser Int(string argName) => new IntArgParser(argName, 0, true);
        public IntArgParser OptionalInt(string argName, int defaultValue = 0) => new IntArgParser(argName, defaultValue, false);
        public IntArgParser IntRange(string argName, int min, int max) => new IntArgParser(argName, min, max, 0, true);
        public IntArgParser OptionalIntRange(string argName, int min, int max, int defaultValue = 0) => new IntArgParser(argName, min, max, defaultValue, false);
        public FloatArgParser Float(string argName) => new FloatArgParser(argName, float.MinValue, float.MaxValue, true);
        public FloatArgParser OptionalFloat(string argName, float defaultValue = 0) => new FloatArgParser(argName, float.MinValue, float.MaxValue, false, defaultValue);
        public PlayersArgParser PlayerUids(string argName) => new PlayersArgParser(argName, true);
        public UnparsedArg All(string argName) => new UnparsedArg(argName, true);
        public UnparsedArg OptionalAll(string argName) => new UnparsedArg(argName, false);
    }
}
