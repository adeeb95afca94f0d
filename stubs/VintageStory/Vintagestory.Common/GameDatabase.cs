// Stand-in of the game's type Vintagestory.Common.GameDatabase: the world's save database; the stand-in keeps chunks and player data in memory
// and reads the save game from its file, a fresh copy each time.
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
        public void Open(Vintagestory.Server.SaveGame savegame) => saveGame = savegame;
        public Vintagestory.Server.SaveGame GetSaveGame() => saveGame == null ? null : new Vintagestory.Server.SaveGame(saveGame.FilePath);
        public void StoreSaveGame(Vintagestory.Server.SaveGame savegame) { saveGame = savegame; savegame?.Save(); }
    }
}
