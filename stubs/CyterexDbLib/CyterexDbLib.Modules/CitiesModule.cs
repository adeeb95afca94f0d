// Stand-in of the maker's type CyterexDbLib.Modules.CitiesModule: the cities table, kept in memory.
using System.Collections.Generic;
using System.Threading.Tasks;
using CyterexDbLib.Core;

namespace CyterexDbLib.Modules
{
    public class CitiesModule : ICyterexDbModule
    {
        private readonly Dictionary<string, CityEntry> cities = new Dictionary<string, CityEntry>();

        public string Name => "cities";

        public void Set(string cityName, CityEntry entry)
        {
            lock (cities) cities[cityName] = entry;
        }

        public Task<Dictionary<string, CityEntry>> GetAllAsync()
        {
            lock (cities) return Task.FromResult(new Dictionary<string, CityEntry>(cities));
        }
    }
}
