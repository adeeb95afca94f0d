// Stand-in of the game's type Vintagestory.Server.ChunkServerThread: the server's chunk thread: its database, save system and unload system.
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

namespace Vintagestory.Server
{
    public class ChunkServerThread
    {
        internal readonly Vintagestory.Common.GameDatabase gameDatabase = new Vintagestory.Common.GameDatabase();
        internal readonly ServerSystemLoadAndSaveGame loadsavegame = new ServerSystemLoadAndSaveGame();
        internal readonly ServerSystemUnloadChunks unloadChunks;
        public ChunkServerThread() { unloadChunks = new ServerSystemUnloadChunks(this); }
    }
}
