// Stand-in of the game's type Vintagestory.Common.GameDatabase: the world's save database; the stand-in keeps chunks and player data in memory
// (they come from the save game it is opened on and go back into it when the world is saved) and reads the save game from its file, a fresh copy each time.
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

namespace Vintagestory.Common
{
    public class GameDatabase
    {
        readonly Dictionary<(int, int, int, int), byte[]> chunks = new Dictionary<(int, int, int, int), byte[]>();
        readonly Dictionary<string, byte[]> players = new Dictionary<string, byte[]>();
        Vintagestory.Server.SaveGame saveGame;
        public byte[] GetChunk(int x, int y, int z, int dimension) { lock (chunks) return chunks.TryGetValue((x, y, z, dimension), out var data) ? data : null; }
        public void SetChunks(IEnumerable<Vintagestory.Common.Database.DbChunk> dbchunks)
        {
            lock (chunks) foreach (var c in dbchunks) chunks[(c.Position.X, c.Position.Y, c.Position.Z, c.Position.Dimension)] = c.Data;
        }
        public byte[] GetPlayerData(string playeruid) { lock (players) return players.TryGetValue(playeruid, out var data) ? data : null; }
        public void SetPlayerData(string playeruid, byte[] data) { lock (players) { if (data == null) players.Remove(playeruid); else players[playeruid] = data; } }
        /// <summary>The stored chunks of one chunk column (all heights and dimensions).</summary>
        internal List<Vintagestory.Common.Database.DbChunk> ColumnChunks(int chunkX, int chunkZ)
            => AllChunks().Where(c => c.Position.X == chunkX && c.Position.Z == chunkZ).ToList();
        /// <summary>Drops the stored chunks of one chunk column.</summary>
        internal void RemoveColumn(int chunkX, int chunkZ)
        {
            lock (chunks) foreach (var key in chunks.Keys.Where(k => k.Item1 == chunkX && k.Item3 == chunkZ).ToList()) chunks.Remove(key);
        }
        /// <summary>Every stored chunk, as the save game keeps them.</summary>
        internal List<Vintagestory.Common.Database.DbChunk> AllChunks()
        {
            lock (chunks) return chunks.Select(c => new Vintagestory.Common.Database.DbChunk { Position = new Vintagestory.Common.Database.ChunkPos { X = c.Key.Item1, Y = c.Key.Item2, Z = c.Key.Item3, Dimension = c.Key.Item4 }, Data = c.Value }).ToList();
        }
        /// <summary>Every stored player's data by uid, as the save game keeps them.</summary>
        internal Dictionary<string, byte[]> AllPlayers() { lock (players) return new Dictionary<string, byte[]>(players); }
        /// <summary>Opens the database on the save game: its saved chunks and players' data are the stored ones.</summary>
        public void Open(Vintagestory.Server.SaveGame savegame)
        {
            saveGame = savegame;
            lock (chunks) { chunks.Clear(); foreach (var c in savegame?.Chunks ?? new List<Vintagestory.Common.Database.DbChunk>()) chunks[(c.Position.X, c.Position.Y, c.Position.Z, c.Position.Dimension)] = c.Data; }
            lock (players) { players.Clear(); foreach (var p in savegame?.Players ?? new Dictionary<string, byte[]>()) players[p.Key] = p.Value; }
        }
        public Vintagestory.Server.SaveGame GetSaveGame() => saveGame == null ? null : new Vintagestory.Server.SaveGame(saveGame.FilePath);
        public void StoreSaveGame(Vintagestory.Server.SaveGame savegame) { saveGame = savegame; savegame?.Save(); }
    }
}
