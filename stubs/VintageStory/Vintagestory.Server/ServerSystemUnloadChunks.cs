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

        // Each of the three unload steps checks the server's force-loaded column set exactly once
        // (ldfld forceLoadedChunkColumns + HashSet<long>.Contains), as the game's methods do.

        /// <summary>Column indices (2D) from the given ones that are not force-loaded.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual List<long> FindUnloadableChunkColumnCandidates(ServerMain server, IEnumerable<long> columnIndices)
        {
            var result = new List<long>();
            foreach (long index in columnIndices)
            {
                if (!server.forceLoadedChunkColumns.Contains(index)) result.Add(index);
            }
            return result;
        }

        /// <summary>Unloads the candidate columns that are not force-loaded (their entities stored, their chunks gone); returns the number of chunks unloaded.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual int UnloadChunkColumns(ServerMain server, List<long> candidates)
        {
            int unloaded = 0;
            foreach (long column in candidates)
            {
                if (server.forceLoadedChunkColumns.Contains(column)) continue;
                unloaded += server.UnloadColumn(column);
            }
            return unloaded;
        }

        /// <summary>Drops generating columns that are not force-loaded from the list; returns how many were dropped.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual int UnloadGeneratingChunkColumns(ServerMain server, List<long> generatingColumns)
        {
            int before = generatingColumns.Count;
            for (int i = generatingColumns.Count - 1; i >= 0; i--)
            {
                if (!server.forceLoadedChunkColumns.Contains(generatingColumns[i])) generatingColumns.RemoveAt(i);
            }
            return before - generatingColumns.Count;
        }
    }
}
