/*
 * Installs a client-only patch: when the API is not an ICoreClientAPI, Initialize returns without
 * patching anything, and Dispose removes nothing.
 */
using zenvonix.Core;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace zenvonix.Modules.MechRenderSafety
{
    public class MechRenderSafetyModule : IModule
    {
        public string Name => "MechRenderSafety";

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            var capi = api as ICoreClientAPI;
            if (capi == null) return;

            MechRenderSafetyPatch.Apply(harmony, capi);
        }

        public void Dispose(Harmony harmony)
        {
        }
    }
}
