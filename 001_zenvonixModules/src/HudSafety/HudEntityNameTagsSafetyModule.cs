/*
 * Adds a Harmony finalizer to the game's internal HudEntityNameTags.OnRenderGUI, found by name
 * through reflection, so that NullReferenceExceptions thrown while drawing entity name tags are
 * swallowed instead of propagating. The patch is applied only on the client; on a server
 * Initialize returns at once, and if the type or method cannot be found no patch is made and
 * nothing is logged. The finalizer keeps static state shared across every render call, which
 * rate-limits its warnings. Dispose does not remove the patch.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using zenvonix.Core;

namespace zenvonix.Modules.HudSafety
{
    public class HudEntityNameTagsSafetyModule : IModule
    {
        public string Name => "HudSafety";

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            if (api is not ICoreClientAPI capi) return;
            HudEntityNameTagsSafetyPatch.ApplyManualPatches(harmony, capi);
        }

        public void Dispose(Harmony harmony) { }
    }

    internal static class HudEntityNameTagsSafetyPatch
    {
        private static ILogger? logger;
        /// <summary>
        /// Time of the last written warning, in Environment.TickCount64 milliseconds.
        /// </summary>
        private static long lastLogMs;
        /// <summary>
        /// Total suppressed exceptions since startup, never reset, so each warning shows the
        /// running count and not the count since the last warning.
        /// </summary>
        private static int suppressedCount;
        private static string? lastStack;

        internal static void ApplyManualPatches(Harmony harmony, ICoreClientAPI? capi)
        {
            logger = capi?.Logger;
            var type = AccessTools.TypeByName("Vintagestory.Client.NoObf.HudEntityNameTags");
            if (type == null) return;

            var onRenderGui = AccessTools.Method(type, "OnRenderGUI");
            if (onRenderGui == null) return;
            harmony.Patch(
                original: onRenderGui,
                finalizer: new HarmonyMethod(typeof(HudEntityNameTagsSafetyPatch), nameof(Finalizer)));
        }

        // Suppress only the known type (NullReferenceException); every other exception
        // is passed on unchanged.
        private static Exception? Finalizer(Exception? __exception)
        {
            if (__exception is NullReferenceException)
            {
                suppressedCount++;
                string stack = __exception.StackTrace ?? "";
                long now = Environment.TickCount64;
                // A warning is written for a new stack trace, or for a repeated one after more
                // than 10 seconds. For example, with the same stack 3 s and 9 s after the last
                // warning nothing is logged, and at 11 s it is logged.
                if (stack != lastStack || now - lastLogMs > 10_000)
                {
                    lastStack = stack;
                    lastLogMs = now;
                    // A failure while logging is ignored so that the finalizer itself never throws
                    // out of the render call.
                    try
                    {
                        logger?.Warning("[HudSafety] Suppressed NRE in HudEntityNameTags.OnRenderGUI (x{0}): {1}\n{2}",
                            suppressedCount, __exception.Message, stack);
                    }
                    catch { }
                }
                // Returning null tells Harmony the exception is handled and the original call ends
                // normally.
                return null;
            }
            return __exception;
        }
    }
}
