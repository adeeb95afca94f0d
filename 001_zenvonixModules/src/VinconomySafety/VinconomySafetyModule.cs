/*
 * Registers a module named VinconomySafety. Initialize passes the Harmony instance and API to
 * VinconomySafetyPatch.ApplyManualPatches, and Dispose does nothing.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using zenvonix.Core;

namespace zenvonix.Modules.VinconomySafety
{
    public class VinconomySafetyModule : IModule
    {
        public string Name => "VinconomySafety";

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            VinconomySafetyPatch.ApplyManualPatches(harmony, api);
        }

        public void Dispose(Harmony harmony)
        {
        }
    }
}
