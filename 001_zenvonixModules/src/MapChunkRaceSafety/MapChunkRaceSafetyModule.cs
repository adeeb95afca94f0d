/*
 * Applies MapChunkRaceSafetyPatch through the shared Harmony instance on the client only; on the
 * server Initialize returns without patching.
 */
using zenvonix.Core;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace zenvonix.Modules.MapChunkRaceSafety
{
    public class MapChunkRaceSafetyModule : IModule
    {
        public string Name => "MapChunkRaceSafety";

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            if (api is not ICoreClientAPI capi) return;
            MapChunkRaceSafetyPatch.Apply(harmony, capi);
        }

        public void Dispose(Harmony harmony) { }
    }
}
