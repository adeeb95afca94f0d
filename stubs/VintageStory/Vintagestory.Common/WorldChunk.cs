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
        public BlockEntity GetLocalBlockEntityAtBlockPos(BlockPos pos) => blockAccessor.GetBlockEntity(pos);
    }
}
