// Stand-in of the game's type Vintagestory.API.Common.ILogger: a plain stand-in written from the parts' calls.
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
    public interface ILogger
    {
        void Log(EnumLogType logType, string format, params object[] args);
        void Notification(string format, params object[] args) => Log(EnumLogType.Notification, format, args);
        void Warning(string format, params object[] args) => Log(EnumLogType.Warning, format, args);
        void Warning(Exception e) => Log(EnumLogType.Warning, "{0}", e);
        void Error(string format, params object[] args) => Log(EnumLogType.Error, format, args);
        void Error(Exception e) => Log(EnumLogType.Error, "{0}", e);
        void Debug(string format, params object[] args) => Log(EnumLogType.Debug, format, args);
        void VerboseDebug(string format, params object[] args) => Log(EnumLogType.VerboseDebug, format, args);
        void Event(string format, params object[] args) => Log(EnumLogType.Event, format, args);
        void Audit(string format, params object[] args) => Log(EnumLogType.Audit, format, args);
        void Fatal(string format, params object[] args) => Log(EnumLogType.Fatal, format, args);
        void Fatal(Exception e) => Log(EnumLogType.Fatal, "{0}", e);
        void Chat(string format, params object[] args) => Log(EnumLogType.Chat, format, args);
        void StoryEvent(string format, params object[] args) => Log(EnumLogType.StoryEvent, format, args);
        void Build(string format, params object[] args) => Log(EnumLogType.Build, format, args);
        void Worldgen(string format, params object[] args) => Log(EnumLogType.Worldgen, format, args);
    }
}
