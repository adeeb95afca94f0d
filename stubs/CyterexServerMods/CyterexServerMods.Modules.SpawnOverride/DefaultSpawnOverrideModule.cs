// Stand-in of the maker's type CyterexServerMods.Modules.SpawnOverride.DefaultSpawnOverrideModule: an optional fixed spawn point.
using Vintagestory.API.Common.Entities;

namespace CyterexServerMods.Modules.SpawnOverride
{
    public class DefaultSpawnOverrideModule
    {
        public static DefaultSpawnOverrideModule Instance { get; set; }
        public EntityPos SpawnPos;

        public bool IsEnabled() => SpawnPos != null;
        public EntityPos ConfiguredEntityPos() => SpawnPos?.Copy();
    }
}
