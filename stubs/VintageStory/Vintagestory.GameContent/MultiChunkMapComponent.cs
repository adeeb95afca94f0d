// Stand-in of the game's type Vintagestory.GameContent.MultiChunkMapComponent: a map piece of 3x3 chunks that knows which of them are explored.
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

namespace Vintagestory.GameContent
{
    public class MultiChunkMapComponent
    {
        public const int ChunkLen = 3;
        readonly bool[] chunkSet = new bool[ChunkLen * ChunkLen];
        public bool IsChunkSet(int dx, int dz) => dx >= 0 && dz >= 0 && dx < ChunkLen && dz < ChunkLen && chunkSet[dz * ChunkLen + dx];
        public void SetChunk(int dx, int dz) { chunkSet[dz * ChunkLen + dx] = true; }
    }
}
