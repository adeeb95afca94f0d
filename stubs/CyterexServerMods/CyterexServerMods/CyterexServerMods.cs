// Stand-in of the maker's type CyterexServerMods.CyterexServerMods: the library's modules by their key ("duel").
using System.Collections.Generic;

namespace CyterexServerMods
{
    public static class CyterexServerMods
    {
        private static readonly Dictionary<string, object> modules = new Dictionary<string, object>();

        /// <summary>The module started under the key, else null.</summary>
        public static object GetModule(string key)
        {
            lock (modules) return modules.TryGetValue(key, out object m) ? m : null;
        }

        internal static void SetModule(string key, object module)
        {
            lock (modules) modules[key] = module;
        }
    }
}
