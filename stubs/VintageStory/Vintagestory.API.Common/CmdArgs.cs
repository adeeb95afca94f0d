// Stand-in of the game's type Vintagestory.API.Common.CmdArgs: the words of a chat command.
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
    public class CmdArgs
    {
        readonly List<string> args;
        public CmdArgs(string joinedargs) { args = (joinedargs ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList(); }
        public CmdArgs(string[] args) { this.args = args.ToList(); }
        public int Length => args.Count;
        public string this[int index] => index < args.Count ? args[index] : null;
        public string PeekWord(string defaultValue = null) => args.Count > 0 ? args[0] : defaultValue;
        public string PopWord(string defaultValue = null) { if (args.Count == 0) return defaultValue; var w = args[0]; args.RemoveAt(0); return w; }
        public string PopAll() { var s = string.Join(" ", args); args.Clear(); return s; }
        public int? PopInt(int? defaultValue = null) { var w = PeekWord(); if (w != null && int.TryParse(w, out int v)) { PopWord(); return v; } return defaultValue; }
        public double? PopDouble(double? defaultValue = null) { var w = PeekWord(); if (w != null && double.TryParse(w, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v)) { PopWord(); return v; } return defaultValue; }
        public CmdArgs Clone() => new CmdArgs(args.ToArray());
        public override string ToString() => string.Join(" ", args);
    }
}
