// Stand-in of the game's type Vintagestory.Common.WorldChunk: a chunk view over a block accessor.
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
    public class WorldChunk : IWorldChunk
    {
        readonly Dictionary<string, byte[]> moddata = new Dictionary<string, byte[]>();
        public bool Modified;
        public byte[] GetModdata(string key) => moddata.TryGetValue(key, out var data) ? data : null;
        public void SetModdata(string key, byte[] data) { if (data == null) moddata.Remove(key); else moddata[key] = data; }
        public void RemoveModdata(string key) => moddata.Remove(key);
        public void MarkModified() => Modified = true;
        readonly IBlockAccessor blockAccessor;
        public WorldChunk(IBlockAccessor blockAccessor) { this.blockAccessor = blockAccessor; }

        // A chunk of a stand-in world: a view of the blocks and block entities inside its cube.
        GameWorld world;
        int cx, cy, cz;
        public WorldChunk(GameWorld world, int cx, int cy, int cz) : this(world) => Place(world, cx, cy, cz);
        /// <summary>Puts the chunk at its place in the world (a loaded chunk learns it when first asked for).</summary>
        public void Place(GameWorld world, int cx, int cy, int cz) { this.world = world; this.cx = cx; this.cy = cy; this.cz = cz; }
        bool Inside(BlockPos p) => p.X >> 5 == cx && p.Y >> 5 == cy && p.Z >> 5 == cz && p.dimension == 0;
        public IChunkBlocks Data { get; private set; }
        public Dictionary<BlockPos, BlockEntity> BlockEntities => world == null ? new Dictionary<BlockPos, BlockEntity>() : world.BlockEntities.Where(kv => Inside(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
        /// <summary>Reads the chunk's block ids into Data.</summary>
        public void Unpack()
        {
            var ids = new int[32 * 32 * 32];
            foreach (var kv in world.BlockIds)
                if (Inside(kv.Key)) ids[((kv.Key.Y & 31) * 32 + (kv.Key.Z & 31)) * 32 + (kv.Key.X & 31)] = kv.Value;
            Data = new ChunkData(ids);
        }
        public BlockEntity GetLocalBlockEntityAtBlockPos(BlockPos pos) => (blockAccessor ?? world).GetBlockEntity(pos);
    }
}
