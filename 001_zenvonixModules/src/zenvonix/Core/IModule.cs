/*
 * Contract for a feature module that ModuleLoader creates, initializes and later disposes.
 */
using HarmonyLib;
using Vintagestory.API.Common;

namespace zenvonix.Core
{
    public interface IModule
    {
        string Name { get; }

        void Initialize(Harmony harmony, ICoreAPI api);

        void Dispose(Harmony harmony);
    }
}
