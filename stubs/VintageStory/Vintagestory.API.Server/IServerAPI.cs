// Stand-in of the game's type Vintagestory.API.Server.IServerAPI: the running server.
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

namespace Vintagestory.API.Server
{
    public interface IServerAPI
    {
        /// <summary>
        /// Here pausing does nothing and always returns true, and resuming does nothing; the game
        /// pauses and resumes the named server thread.
        /// </summary>
        bool PauseThread(string name, int waitTimeoutMs = 5000) => true;
        void ResumeThread(string name) { }
        ILogger Logger { get; }
        IServerConfig Config => Vintagestory.Server.ServerConfig.Shared;
        IServerPlayer[] Players { get; }
        bool IsDedicated { get; }
        long TotalWorldPlaytime { get; }
        int ServerUptimeSeconds { get; }
        EnumServerRunPhase CurrentRunPhase { get; }
        void LogNotification(string message, params object[] args) => Logger.Notification(message, args);
        void LogWarning(string message, params object[] args) => Logger.Warning(message, args);
        void LogError(string message, params object[] args) => Logger.Error(message, args);
        void LogEvent(string message, params object[] args) => Logger.Event(message, args);
        void LogDebug(string message, params object[] args) => Logger.Debug(message, args);
    }
}
