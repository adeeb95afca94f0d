// Stand-in of the maker's type CyterexDbLib.CyterexDbModSystem: the database library's mod system and its process-wide table of
// modules by name; its tables are read from ModConfig/cyterexdb.json ("Cities": city name → row, "Profiles": the profile rows).
using System.Collections.Generic;
using CyterexDbLib.Core;
using CyterexDbLib.Modules;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace CyterexDbLib
{
    public class CyterexDbModSystem : ModSystem
    {
        private static readonly Dictionary<string, ICyterexDbModule> modules = new Dictionary<string, ICyterexDbModule>();

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        /// <summary>Registers the cities and profile tables, filled from the config file.</summary>
        public override void StartServerSide(ICoreServerAPI api)
        {
            var data = api.LoadModConfig("cyterexdb.json");
            var cities = new CitiesModule();
            foreach (var city in data?["Cities"].AsObject<Dictionary<string, CityEntry>>() ?? new Dictionary<string, CityEntry>()) cities.Set(city.Key, city.Value);
            var profiles = new ProfileModule();
            foreach (var profile in data?["Profiles"].AsObject<List<PlayerProfileSnapshot>>() ?? new List<PlayerProfileSnapshot>()) profiles.Set(profile);
            RegisterModule(cities);
            RegisterModule(profiles);
        }

        /// <summary>Makes the module known under its name.</summary>
        public static void RegisterModule(ICyterexDbModule module)
        {
            lock (modules) modules[module.Name] = module;
        }

        /// <summary>The module known under the name, else null.</summary>
        public static T GetModule<T>(string name) where T : class
        {
            lock (modules) return modules.TryGetValue(name, out ICyterexDbModule m) ? m as T : null;
        }
    }
}
