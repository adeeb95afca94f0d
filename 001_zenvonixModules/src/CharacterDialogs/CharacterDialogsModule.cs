/*
 * On the client only, installs the karma character title patches through the given Harmony
 * instance, unless the config flag turns them off, in which case it logs a notice instead.
 */
using HarmonyLib;
using zenvonix.Core;
using Vintagestory.API.Common;
using Vintagestory.API.Client;

namespace zenvonix.Modules.CharacterDialogs
{
    public class CharacterDialogsModule : IModule
    {
        public string Name => "CharacterDialogs";

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            // Server-side APIs return here and patch nothing.
            if (!(api is ICoreClientAPI)) return;

            if (!ZenvoNix.Config.EnableKarmaCharacterTitle)
            {
                api.Logger.Notification("[CharacterDialogs] Karma character title patch disabled by config");
                return;
            }

            KarmaCharacterTitlePatch.ApplyManualPatches(harmony);
        }

        public void Dispose(Harmony harmony)
        {
        }
    }
}
