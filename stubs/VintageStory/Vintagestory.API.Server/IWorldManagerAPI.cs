// Stand-in of the game's type Vintagestory.API.Server.IWorldManagerAPI: the server's world manager.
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

namespace Vintagestory.API.Server
{
    public interface IWorldManagerAPI
    {
        long ChunkIndex3D(int chunkX, int chunkY, int chunkZ) => Vintagestory.Server.ServerWorldMap.Index3D(chunkX, chunkY, chunkZ, 0);
        void LoadChunkColumnPriority(int chunkX, int chunkZ, ChunkLoadOptions options = null) => options?.OnLoaded?.Invoke();
        /// <summary>The world's default spawn block as x, y, z.</summary>
        int[] DefaultSpawnPosition { get; }
        int MapSizeX { get; }
        int MapSizeY { get; }
        int MapSizeZ { get; }
        int ChunkSize => 32;
        /// <summary>Side length in blocks of a weather/map region.</summary>
        int RegionSize => 512;
        ISaveGame SaveGame { get; }
        Dictionary<long, IMapChunk> AllLoadedMapchunks { get; }
        IMapChunk GetMapChunk(int chunkX, int chunkZ);
        string CurrentWorldName => SaveGame?.WorldName;
    }
}
