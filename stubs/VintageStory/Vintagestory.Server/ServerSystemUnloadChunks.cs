// Stand-in of the game's type Vintagestory.Server.ServerSystemUnloadChunks: the server system that unloads chunks on the chunk thread; the stand-in keeps the dirty list and runs its tick on request.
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
    public class ServerSystemUnloadChunks
    {
        internal ChunkServerThread chunkthread;
        internal readonly object dirtyChunksLock = new object();
        internal readonly List<ServerChunkWithCoord> dirtyUnloadedChunks = new List<ServerChunkWithCoord>();
        public ServerSystemUnloadChunks(ChunkServerThread chunkthread) { this.chunkthread = chunkthread; }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void OnSeparateThreadTick() { lock (dirtyChunksLock) dirtyUnloadedChunks.Clear(); }
    }
}
