// Stand-in of the maker's type CyterexServerMods.Core.ModServices: a process-wide service table keyed by type.
using System;
using System.Collections.Generic;

namespace CyterexServerMods.Core
{
    public static class ModServices
    {
        private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public static void Register<T>(T service) where T : class
        {
            lock (services) services[typeof(T)] = service;
        }

        public static T Get<T>() where T : class => Get(typeof(T)) as T;

        public static object Get(Type type)
        {
            lock (services) return services.TryGetValue(type, out object s) ? s : null;
        }
    }
}
