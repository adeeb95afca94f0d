/*
 * Registers a module named "Caravan" whose Initialize and Dispose bodies are empty.
 */
using ArcanumLib.Helpers;
using ArcanumLib.Common;
using ArcanumLib.Core;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace zenvonix.Modules.Caravan
{
    public class CaravanModule : Core.IModule
    {
        public string Name => "Caravan";

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
        }

        public void Dispose(Harmony harmony)
        {}
    }
}
