// Stand-in of the game's type Vintagestory.API.Common.LoggerBase: a logger that writes each entry to a text writer (the host's console) and keeps it in memory.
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
    public class LoggerBase : ILogger
    {
        public static TextWriter Output = Console.Out;
        public static readonly List<string> Lines = new List<string>();
        public string Prefix;
        public LoggerBase(string prefix) { Prefix = prefix; }
        public virtual void Log(EnumLogType logType, string format, params object[] args)
        {
            string msg;
            try { msg = args == null || args.Length == 0 ? format : string.Format(format, args); } catch (FormatException) { msg = format; }
            string line = "[" + Prefix + " " + logType + "] " + msg;
            lock (Lines) Lines.Add(line);
            Output?.WriteLine(line);
        }
    }
}
