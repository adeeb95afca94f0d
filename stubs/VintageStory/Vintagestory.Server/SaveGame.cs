// Stand-in of the game's type Vintagestory.Server.SaveGame: the save game's mod data, calendar, entity id counter, item codes, land claims, placed blocks (with their block
// entities' trees), the server's player data (uid, last known name, role, group memberships), the player groups and the world database's chunks (their entities) and players' world data, kept in a file of the data folder.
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
        /// <summary>The world calendar's total hours as last saved (0 in a new world).</summary>
        public double TotalHours;
        /// <summary>The world's item codes as last saved (the game keeps them as its item id mapping).</summary>
        public List<string> ItemCodes;
        /// <summary>The world's block codes as last saved (its block id mapping).</summary>
        public List<string> BlockCodes;
        /// <summary>The placed blocks as last saved: position, block code, block entity class and tree bytes.</summary>
        public List<SavedBlock> Blocks;
        /// <summary>The server's land claims as last saved.</summary>
        public List<LandClaim> LandClaims;
        /// <summary>The world database's chunks as last saved (each its entities' records).</summary>
        public List<Vintagestory.Common.Database.DbChunk> Chunks;
        /// <summary>The world database's player data as last saved (each player's ServerWorldPlayerData bytes, by uid).</summary>
        public Dictionary<string, byte[]> Players;
        /// <summary>The server's data of every player who has joined (uid, last known name, role...), as last saved.</summary>
        public List<ServerPlayerData> PlayerData;
        /// <summary>The player groups as last saved, and the last group id given (ids are never given again).</summary>
        public List<PlayerGroup> PlayerGroups;
        public int LastPlayerGroupUid;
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
            TotalHours = saved.TotalHours;
            ItemCodes = saved.ItemCodes ?? new List<string>();
            BlockCodes = saved.BlockCodes ?? new List<string>();
            Blocks = saved.Blocks ?? new List<SavedBlock>();
            LandClaims = saved.LandClaims ?? new List<LandClaim>();
            Chunks = saved.Chunks ?? new List<Vintagestory.Common.Database.DbChunk>();
            Players = saved.Players ?? new Dictionary<string, byte[]>();
            PlayerData = saved.PlayerData ?? new List<ServerPlayerData>();
            PlayerGroups = saved.PlayerGroups ?? new List<PlayerGroup>();
            LastPlayerGroupUid = saved.LastPlayerGroupUid;
            data = new System.Collections.Concurrent.ConcurrentDictionary<string, byte[]>(saved.ModData ?? new Dictionary<string, byte[]>());
        }
        public void StoreData(string name, byte[] value) { lock (data) { if (value == null) data.Remove(name); else data[name] = value; } }
        public IDictionary<string, byte[]> ModData { get => data; set => data = value; }
        public byte[] GetData(string name) { lock (data) return data.TryGetValue(name, out var d) ? d : null; }
        public void Save() => File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(new Saved { LastEntityId = LastEntityId, TotalHours = TotalHours, ItemCodes = ItemCodes, BlockCodes = BlockCodes, Blocks = Blocks, LandClaims = LandClaims, Chunks = Chunks, Players = Players, PlayerData = PlayerData, PlayerGroups = PlayerGroups, LastPlayerGroupUid = LastPlayerGroupUid, ModData = new Dictionary<string, byte[]>(data) }));
        /// <summary>The file's form: the entity id counter, the calendar's hours, the item codes, the placed blocks, the claims, the chunks, the players' data, the server's player data, the player groups and the mod data.</summary>
        class Saved { public long LastEntityId; public double TotalHours; public List<string> ItemCodes, BlockCodes; public List<SavedBlock> Blocks; public List<LandClaim> LandClaims; public List<Vintagestory.Common.Database.DbChunk> Chunks; public Dictionary<string, byte[]> Players; public List<ServerPlayerData> PlayerData; public List<PlayerGroup> PlayerGroups; public int LastPlayerGroupUid; public Dictionary<string, byte[]> ModData; }
        /// <summary>One placed block: its position, code, and its block entity's class and tree (in the tree's byte form), if it has one.</summary>
        public class SavedBlock { public int X, Y, Z, Dimension; public string Code, EntityClass; public byte[] Tree; }
    }
}
