// Stand-in of the game's type Vintagestory.API.Util.ObjectCacheUtil: a per-API cache of shared objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Vintagestory.API.Util
{
    public static class ObjectCacheUtil
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ICoreAPI, Dictionary<string, object>> caches = new();
        private static Dictionary<string, object> CacheOf(ICoreAPI api) => caches.GetValue(api, _ => new Dictionary<string, object>());
        public static T GetOrCreate<T>(ICoreAPI api, string key, Func<T> createHandler)
        {
            var cache = CacheOf(api);
            lock (cache)
            {
                // A cached value of another type is replaced by a newly made one here, while the
                // game casts what it finds, so a type mismatch throws there.
                if (cache.TryGetValue(key, out var o) && o is T t) return t;
                T made = createHandler();
                cache[key] = made;
                return made;
            }
        }
        public static T TryGet<T>(ICoreAPI api, string key)
        {
            var cache = CacheOf(api);
            lock (cache) return cache.TryGetValue(key, out var o) && o is T t ? t : default;
        }
        public static void Delete(ICoreAPI api, string key) { var cache = CacheOf(api); lock (cache) cache.Remove(key); }
    }
}
