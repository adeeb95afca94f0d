// Stand-in of the game's type Vintagestory.Common.ChunkData: a chunk's block ids in a flat array.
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
    public class ChunkData : IChunkBlocks
    {
        readonly int[] blocks;
        public ChunkData(int[] blocks) { this.blocks = blocks; }
        public int this[int index3d] { get => blocks[index3d]; set => blocks[index3d] = value; }
        public int Length => blocks.Length;
    }
}
