/*
 * Wraps actions so that any exception they throw is caught and written as a warning to the
 * "system/errors" quest log channel instead of propagating. SafeExecute has one overload per API
 * type (client, server, common). Each overload runs the action and hands a caught exception to the
 * matching log method, which puts the context label and the exception into one message.
 */
using System;

namespace VsQuest
{
    /// <summary>
    /// Controlled logging for caught exceptions in quest event/condition handlers.
    /// </summary>
    public static class ExceptionHandlingExtensions
    {
        /// <summary>
        /// The message names a GUI operation; the server and common variants otherwise write
        /// identical text.
        /// </summary>
        public static void LogGuiWarning(this Vintagestory.API.Client.ICoreClientAPI capi, string context, Exception ex)
        {
            QuestLog.Warning("system/errors", "[{0}] non-critical GUI operation failed: {1}", context, ex);
        }

        public static void LogNonCriticalWarning(this Vintagestory.API.Server.ICoreServerAPI sapi, string context, Exception ex)
        {
            QuestLog.Warning("system/errors", "[{0}] non-critical operation failed: {1}", context, ex);
        }

        public static void LogNonCriticalWarning(this Vintagestory.API.Common.ICoreAPI api, string context, Exception ex)
        {
            QuestLog.Warning("system/errors", "[{0}] non-critical operation failed: {1}", context, ex);
        }

        /// <summary>
        /// Logs and then swallows any exception from the action, so the caller gets no sign of
        /// failure, and work done before the throw is not rolled back.
        /// </summary>
        public static void SafeExecute(this Vintagestory.API.Client.ICoreClientAPI capi, string context, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                capi.LogGuiWarning(context, ex);
            }
        }

        public static void SafeExecute(this Vintagestory.API.Server.ICoreServerAPI sapi, string context, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                sapi.LogNonCriticalWarning(context, ex);
            }
        }

        public static void SafeExecute(this Vintagestory.API.Common.ICoreAPI api, string context, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                api.LogNonCriticalWarning(context, ex);
            }
        }
    }
}
