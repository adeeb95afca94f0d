// Stand-in of the maker's type CyterexDbLib.CyterexDbModSystem: the database library's process-wide table of modules by name.
using System.Collections.Generic;
using CyterexDbLib.Core;

namespace CyterexDbLib
{
    public class CyterexDbModSystem
    {
        private static readonly Dictionary<string, ICyterexDbModule> modules = new Dictionary<string, ICyterexDbModule>();

        public static void RegisterModule(ICyterexDbModule module)
        {
            lock (modules) modules[module.Name] = module;
        }

        public static T GetModule<T>(string name) where T : class
        {
            lock (modules) return modules.TryGetValue(name, out ICyterexDbModule m) ? m as T : null;
        }
    }
}
