// Stand-in of the game's type Vintagestory.API.Common.IWorldChunk: a chunk of the world.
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

namespace Vintagestory.API.Common
{
    public interface IWorldChunk
    {
        /// <summary>
        /// GetModdata gives null and SetModdata stores nothing here, unlike the game, which keeps
        /// them.
        /// </summary>
        byte[] GetModdata(string key) => null;
        void SetModdata(string key, byte[] data) { }
        void RemoveModdata(string key) { }
        void MarkModified() { }
        BlockEntity GetLocalBlockEntityAtBlockPos(BlockPos pos);
        IChunkBlocks Data => null;
        Dictionary<BlockPos, BlockEntity> BlockEntities => new Dictionary<BlockPos, BlockEntity>();
        void Unpack() { }
        bool Disposed => false;
    }
}
