/*
 * On the server only, installs a Harmony prefix on the three-argument OnServerGameTick of the soil
 * and soil-deposit block classes, which are found by type name at runtime. The prefix lets the
 * original tick run only when its extra argument is a GrassTick whose Grass field is non-null. In
 * every other case it returns false, so the original is skipped, and it logs a warning at most
 * once every five seconds. ApplyManualPatches stores the API and resolves the GrassTick type and
 * field that the prefix reads when it is called.
 */
using zenvonix.Core;
using HarmonyLib;
using System;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace zenvonix.Modules.SoilTickSafety
{
    /// <summary>
    /// Dispose removes nothing, so this module never unpatches the prefix.
    /// </summary>
    public class SoilTickSafetyModule : IModule
    {
        public string Name => "SoilTickSafety";

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            if (!(api is ICoreServerAPI))
            {
                // Tick handlers are server-only; skip on client
                return;
            }

            // Apply manual patches to the soil tick handlers
            SoilTickSafetyPatch.ApplyManualPatches(harmony, api);
        }

        public void Dispose(Harmony harmony)
        {
        }
    }

    internal static class SoilTickSafetyPatch
    {
        /// <summary>
        /// Set by ApplyManualPatches. Every use is null-conditional, so logging is dropped if it
        /// was never set.
        /// </summary>
        private static ICoreAPI api;
        // Reflection handles are resolved once in ApplyManualPatches.
        private static Type grassTickType;
        /// <summary>
        /// Stays null when GrassTick or its Grass field cannot be found. Prefix then skips every
        /// tick that passes the type check.
        /// </summary>
        private static FieldInfo grassField;
        /// <summary>
        /// Holds the Environment.TickCount64 value before which warnings are suppressed. All call
        /// sites share it, so at most one warning is logged per five seconds in total, whatever the
        /// reason or position.
        /// </summary>
        private static long nextWarnMs;

        internal static void ApplyManualPatches(Harmony harmony, ICoreAPI coreApi)
        {
            api = coreApi;

            // Each class is patched only if it exists in the loaded assemblies. A missing class is
            // passed over without a log entry.
            var soilType = AccessTools.TypeByName("Vintagestory.GameContent.BlockSoil");
            if (soilType != null)
            {
                TryPatchSoilType(harmony, soilType, "BlockSoil");
            }

            var depositType = AccessTools.TypeByName("Vintagestory.GameContent.BlockSoilDeposit");
            if (depositType != null)
            {
                TryPatchSoilType(harmony, depositType, "BlockSoilDeposit");
            }

            grassTickType = AccessTools.TypeByName("Vintagestory.GameContent.GrassTick");
            if (grassTickType != null)
            {
                grassField = AccessTools.Field(grassTickType, "Grass");
            }
        }

        private static void TryPatchSoilType(Harmony harmony, Type soilType, string typeName)
        {
            // Only the overload taking IWorldAccessor, BlockPos and object matches. If it is
            // absent, the type is left unpatched and nothing is logged.
            var onServerGameTick = AccessTools.Method(soilType, "OnServerGameTick", new[] { typeof(IWorldAccessor), typeof(BlockPos), typeof(object) });
            if (onServerGameTick == null)
            {
                return;
            }

            harmony.Patch(
                original: onServerGameTick,
                prefix: new HarmonyMethod(typeof(SoilTickSafetyPatch), nameof(Prefix))
            );

            api?.Logger?.Notification("[SoilTickSafety] Patched {0}.OnServerGameTick for null safety", typeName);
        }

        /// <summary>
        /// Harmony binds these parameters to the original's by name. Returning false skips
        /// OnServerGameTick, and returning true lets it run.
        /// </summary>
        private static bool Prefix(IWorldAccessor world, BlockPos pos, object extra)
        {
            // Extra data might be missing -- skip the soil tick handler defensively (spam throttled to 1/5s)
            if (extra == null)
            {
                WarnThrottled(pos, "extra payload is null");
                return false;
            }

            // If this handler isn't for GrassTick, we still want to skip any attempt to dereference extra
            if (grassTickType == null || !grassTickType.IsInstanceOfType(extra))
            {
                WarnThrottled(pos, "extra payload is not GrassTick");
                return false;
            }

            if (grassField == null)
            {
                WarnThrottled(pos, "GrassTick.Grass field not found");
                return false;
            }

            // Read through reflection because GrassTick is only known by name at runtime.
            var grassValue = grassField.GetValue(extra);
            if (grassValue == null)
            {
                WarnThrottled(pos, "GrassTick.Grass is null");
                return false;
            }

            return true;
        }

        private static void WarnThrottled(BlockPos pos, string reason, string typeName = "BlockSoil")
        {
            long now = Environment.TickCount64;
            // Example: a warning at 10000 ms sets nextWarnMs to 15000. A call at 12000 logs
            // nothing, and the next call at 15000 or later logs again.
            if (now < nextWarnMs) { return; }
            nextWarnMs = now + 5000;
            api?.Logger?.Warning("[SoilTickSafety] Skipped {0}.OnServerGameTick at {1}: {2}", typeName, pos, reason);
        }
    }
}
