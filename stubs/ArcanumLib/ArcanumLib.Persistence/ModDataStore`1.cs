// Stand-in of the maker's library type ArcanumLib.Persistence.ModDataStore: a mod's data as JSON with its version, stored under its name in the save game.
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
    public class ModDataStore<T> : IModDataStore<T> where T : class, new()
    {
        readonly ICoreServerAPI sapi;
        readonly string key;
        public int Version { get; }
        public T Data { get; private set; } = new T();
        public bool IsDirty { get; private set; }
        public ModDataStore(ICoreServerAPI sapi, string key, int version) { this.sapi = sapi; this.key = key; Version = version; }

        class Envelope { public int Version; public Newtonsoft.Json.Linq.JToken Data; }

        public void Load()
        {
            byte[] bytes = sapi.WorldManager.SaveGame?.GetData(key);
            Data = new T();
            IsDirty = false;
            if (bytes == null || bytes.Length == 0) return;
            try
            {
                var env = Newtonsoft.Json.JsonConvert.DeserializeObject<Envelope>(System.Text.Encoding.UTF8.GetString(bytes));
                if (env?.Data != null) Data = env.Data.ToObject<T>() ?? new T();
                if (env != null && env.Version > Version)
                    sapi.Logger.Warning("[arcanumlib] data {0} was saved by a newer version ({1} > {2})", key, env.Version, Version);
            }
            catch (Exception e) { sapi.Logger.Error("[arcanumlib] data {0} could not be read: {1}", key, e.Message); }
        }
        public void MarkDirty() => IsDirty = true;
        public void Save()
        {
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(new Envelope { Version = Version, Data = Newtonsoft.Json.Linq.JToken.FromObject(Data) });
            sapi.WorldManager.SaveGame.StoreData(key, System.Text.Encoding.UTF8.GetBytes(json));
            IsDirty = false;
        }
    }
}
