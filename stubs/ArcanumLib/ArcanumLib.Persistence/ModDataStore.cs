// Stand-in of the maker's library type ArcanumLib.Persistence.ModDataStore: gives out the save-game data stores of mods, one per mod and name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ArcanumLib.Persistence
{
    public static class ModDataStore
    {
        public static IModDataStore<T> GetOrCreate<T>(ICoreServerAPI sapi, string modId, string name, int version = 1) where T : class, new()
        {
            string key = "arcanumlib-datastore:" + modId + ":" + name;
            if (sapi.ObjectCache.TryGetValue(key, out var o) && o is IModDataStore<T> existing) return existing;
            var store = new ModDataStore<T>(sapi, modId + ":" + name, version);
            sapi.ObjectCache[key] = store;
            // Dirty data is written when the world is saved.
            sapi.Event.GameWorldSave += () => { if (store.IsDirty) store.Save(); };
            return store;
        }
    }
}
