// Stand-in of the game's type Vintagestory.API.Util.ObjectCacheUtil: a per-api object cache.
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
        public static T GetOrCreate<T>(ICoreAPI api, string key, Func<T> creator)
        {
            if (api.ObjectCache.TryGetValue(key, out var obj) && obj is T t) return t;
            t = creator();
            api.ObjectCache[key] = t;
            return t;
        }
        public static void Delete(ICoreAPI api, string key) => api.ObjectCache.Remove(key);
    }
}
