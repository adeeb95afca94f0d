// Stand-in of the game's type Vintagestory.GameContent.ChunkMapLayer: the terrain layer of the world map; it keeps the explored map pieces.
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
    public class ChunkMapLayer : MapLayer
    {
        private readonly System.Collections.Concurrent.ConcurrentDictionary<FastVec2i, MultiChunkMapComponent> loadedMapData = new();
        public ChunkMapLayer(ICoreAPI api, IWorldMapManager mapSink) : base(api, mapSink) { }
        public override string Title => "Terrain";
        public override EnumMapAppSide DataSide => EnumMapAppSide.Client;
        /// <summary>Marks a chunk as explored, as the client does when it sees the chunk.</summary>
        public void OnChunkExplored(int cx, int cz)
        {
            int rx = (int)Math.Floor(cx / 3.0), rz = (int)Math.Floor(cz / 3.0);
            loadedMapData.GetOrAdd(new FastVec2i(rx, rz), _ => new MultiChunkMapComponent()).SetChunk(cx - rx * 3, cz - rz * 3);
        }
    }
}
