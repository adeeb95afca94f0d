using System;
using HarmonyLib;
using zenvonix.Core;
using Vintagestory.API.Common;
using Vintagestory.API.Client;

namespace zenvonix.Modules.WorldMap
{
    /// <summary>
    /// WorldMapSafetyModule - Swallows ArgumentOutOfRangeException thrown while
    /// composing the vanilla world map dialog so the game doesn't crash.
    /// </summary>
    public class WorldMapSafetyModule : IModule
    {
        public string Name => "WorldMapSafety";

        /// <summary>
        /// Only a client API gets the patch; the server never composes the map dialog.
        /// </summary>
        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            // Client-only module: skip entirely on dedicated server
            if (!(api is ICoreClientAPI)) return;

            // Manually patch the finalizer onto the vanilla world map dialog
            WorldMapSafetyPatch.ApplyManualPatches(harmony);
        }

        public void Dispose(Harmony harmony)
        {
            //nothing to dispose as we didnt give a patchId to the patch, we dont want it removed until the mod is disposed
        }
    }

    internal static class WorldMapSafetyPatch
    {
        internal static void ApplyManualPatches(Harmony harmony)
        {
            // The dialog type is resolved by name, so if it or ComposeDialog is absent the patch
            // is quietly skipped.
            var type = AccessTools.TypeByName("Vintagestory.GameContent.GuiDialogWorldMap");
            if (type == null) return;

            var method = AccessTools.Method(type, "ComposeDialog");
            if (method == null) return;

            harmony.Patch(method,
                finalizer: new HarmonyMethod(typeof(WorldMapSafetyPatch), nameof(Finalizer)));
        }

        /// <summary>
        /// A finalizer runs even when ComposeDialog throws; returning null suppresses the
        /// exception. Only ArgumentOutOfRangeException is swallowed, so any other exception still
        /// propagates.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception is ArgumentOutOfRangeException)
            {
                // Swallow the exception so the game doesn't crash.
                return null;
            }
            return __exception;
        }
    }
}
