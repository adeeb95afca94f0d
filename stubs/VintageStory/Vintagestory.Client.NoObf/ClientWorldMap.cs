// Stand-in of the game's type Vintagestory.Client.NoObf.ClientWorldMap: the client's world map: the light hue and saturation levels.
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

namespace Vintagestory.Client.NoObf
{
    public class ClientWorldMap
    {
        public byte[] hueLevels = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        public byte[] satLevels = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        /// <summary>The loaded columns' map data by column index.</summary>
        public Dictionary<long, Vintagestory.Common.MapChunk> MapChunks = new Dictionary<long, Vintagestory.Common.MapChunk>();
        public static long ColumnIndex(int chunkX, int chunkZ) => ((long)chunkZ << 32) | (uint)chunkX;
    }
}
