// Stand-in of the maker's type CyterexDbLib.Modules.CityEntry: one row of the cities table.
using System.Collections.Generic;

namespace CyterexDbLib.Modules
{
    public class CityEntry
    {
        public bool IsPolitical { get; set; }
        public List<string> Players { get; set; } = new List<string>();
        public int PoliticalPoints { get; set; }
    }
}
