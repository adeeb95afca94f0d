// Stand-in of the game's type Vintagestory.Server.SaveGame: the save game's mod data and entity id counter, kept in a file of the data folder.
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

namespace Vintagestory.Server
{
    public class SaveGame : ISaveGame
    {
        public long LastEntityId;
        readonly string path;
        IDictionary<string, byte[]> data;
        public string FilePath => path;
        public string WorldName => "Host World";
        public string SavegameIdentifier => "host-world";
        public int Seed => 12345;
        public SaveGame(string path)
        {
            this.path = path;
            var saved = File.Exists(path) ? Newtonsoft.Json.JsonConvert.DeserializeObject<Saved>(File.ReadAllText(path)) : new Saved();
            LastEntityId = saved.LastEntityId;
            data = new System.Collections.Concurrent.ConcurrentDictionary<string, byte[]>(saved.ModData ?? new Dictionary<string, byte[]>());
        }
        public void StoreData(string name, byte[] value) { lock (data) { if (value == null) data.Remove(name); else data[name] = value; } }
        public IDictionary<string, byte[]> ModData { get => data; set => data = value; }
        public byte[] GetData(string name) { lock (data) return data.TryGetValue(name, out var d) ? d : null; }
        public void Save() => File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(new Saved { LastEntityId = LastEntityId, ModData = new Dictionary<string, byte[]>(data) }));
        /// <summary>The file's form: the entity id counter and the mod data.</summary>
        class Saved { public long LastEntityId; public Dictionary<string, byte[]> ModData; }
    }
}
