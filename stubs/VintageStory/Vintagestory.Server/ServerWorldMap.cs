// Stand-in of the game's type Vintagestory.Server.ServerWorldMap: the server's map of loaded chunks: chunk indices and the loaded chunks by index.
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
using Vintagestory.Common.Database;

namespace Vintagestory.Server
{
    /// <summary>
    /// Turns chunk coordinates into packed 64-bit indices and back, and serves chunks by index.
    /// Unlike the game, which gives null for any chunk not loaded, this stub makes an empty chunk
    /// for any column not marked unloaded.
    /// </summary>
    public class ServerWorldMap
    {
        public const int ChunkSize = 32;
        public const int ChunkMapSizeX = 1024 * 1024 / ChunkSize, ChunkMapSizeY = 8, ChunkMapSizeZ = 1024 * 1024 / ChunkSize;
        public static long Index3D(int chunkX, int chunkY, int chunkZ, int dim) => ((long)(chunkY + dim * 1024) * ChunkMapSizeZ + chunkZ) * ChunkMapSizeX + chunkX;
        public readonly Dictionary<long, ServerChunk> LoadedChunks = new Dictionary<long, ServerChunk>();
        public long ChunkIndex3D(int chunkX, int chunkY, int chunkZ, int dim = 0) => Index3D(chunkX, chunkY, chunkZ, dim);
        public long ChunkIndex3D(EntityPos pos) => Index3D((int)pos.X / ChunkSize, (int)pos.Y / ChunkSize, (int)pos.Z / ChunkSize, pos.Dimension);
        public long MapChunkIndex2D(int chunkX, int chunkZ) => (long)chunkZ * ChunkMapSizeX + chunkX;
        public ChunkPos ChunkPosFromChunkIndex3D(long index3d)
        {
            long x = index3d % ChunkMapSizeX, rest = index3d / ChunkMapSizeX;
            long z = rest % ChunkMapSizeZ, y = rest / ChunkMapSizeZ;
            return new ChunkPos { X = (int)x, Y = (int)(y % 1024), Z = (int)z, Dimension = (int)(y / 1024) };
        }
        /// <summary>2D indices of the columns unloaded from the world; every other column is loaded (its chunks come into being when first asked for).</summary>
        public readonly HashSet<long> UnloadedColumns = new HashSet<long>();
        public ServerChunk GetServerChunk(long index3d)
        {
            if (LoadedChunks.TryGetValue(index3d, out var chunk)) return chunk;
            var pos = ChunkPosFromChunkIndex3D(index3d);
            if (UnloadedColumns.Contains(MapChunkIndex2D(pos.X, pos.Z))) return null;
            return LoadedChunks[index3d] = new ServerChunk();
        }
    }
}
