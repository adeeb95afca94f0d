using zenvonix.Core;
using HarmonyLib;
using Vintagestory.API.Common;

namespace zenvonix.Modules.Alchemy
{
    public class AlchemyModule : IModule
    {
        private Harmony harmony;

        public string Name => "Alchemy";

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            this.harmony = harmony;
            // Apply config overrides immediately (in case mod.StartPre already executed)
            AlchemyConfigPatch.ApplyOverrides(api);
        }

        public void Dispose(Harmony harmony)
        {
            // Alchemy patches are permanent — no unpatching
        }
    }
}
