// Stand-in of the maker's type ArcanumLib.Core.ArcanumServices: a process-wide service table keyed by type and scope.
using System;
using System.Collections.Generic;

namespace ArcanumLib.Core
{
    public static class ArcanumServices
    {
        private static readonly Dictionary<(Type, ArcanumServiceScope), object> services = new Dictionary<(Type, ArcanumServiceScope), object>();

        public static void Register<T>(T service, ArcanumServiceScope scope = ArcanumServiceScope.Shared) where T : class
        {
            lock (services) services[(typeof(T), scope)] = service;
        }

        public static void Unregister<T>(ArcanumServiceScope scope = ArcanumServiceScope.Shared) where T : class
        {
            lock (services) services.Remove((typeof(T), scope));
        }

        /// <summary>Drops every service of the scope (the server's end with the server that registered them).</summary>
        public static void Clear(ArcanumServiceScope scope)
        {
            lock (services) foreach (var key in new List<(Type, ArcanumServiceScope)>(services.Keys)) if (key.Item2 == scope) services.Remove(key);
        }

        public static T Get<T>(ArcanumServiceScope scope = ArcanumServiceScope.Shared) where T : class
        {
            lock (services) return services.TryGetValue((typeof(T), scope), out object s) ? s as T : null;
        }
    }
}
